/*
 * Implements PRS, an LZ77 format in which control bits, packed into bytes interleaved with the
 * data, tell literals from copies; decompression is handed to Expand.Decompress. Compress makes
 * one pass over the input, finding matches through hash chains on three-byte prefixes plus a
 * linear scan of the last 256 bytes for short copies. It can defer a match by one byte, and it
 * emits every token through BitWriter, ending with a zero-offset long copy.
 */
namespace Rentador.Formats;

/// <summary>Sega's PRS compression.</summary>
public static class Prs
{
    /// <summary>
    /// A long copy has 13 bits for the negated distance, a short copy has one offset byte, and the
    /// extra length byte allows lengths up to 256.
    /// </summary>
    private const int MaxOffset = 8191;
    private const int ShortMaxOffset = 256;
    private const int MaxLength = 256;
    private const int HashBits = 15;

    /// <summary>Decompresses a PRS stream.</summary>
    public static byte[] Decompress(ReadOnlySpan<byte> source) => Expand.Decompress(source, 0);

    /// <summary>Compresses to a PRS stream.</summary>
    public static byte[] Compress(ReadOnlySpan<byte> source) => Compress(source, lazy: false, maxChain: MaxChain);

    private const int MaxChain = 512;

    internal static byte[] Compress(ReadOnlySpan<byte> source, bool lazy, int maxChain)
    {
        // Sized for all-literal output, an extra control byte per eight literals, plus slack;
        // BitWriter doubles the buffer if this runs out.
        var writer = new BitWriter(source.Length + source.Length / 8 + 16);
        var head = new int[1 << HashBits];
        Array.Fill(head, -1);
        var prev = new int[source.Length];

        // Estimates the bits saved against 9-bit literals, given that short, long and extended
        // copies cost 12, 18 and 26 bits. A 4-byte copy at distance 100 saves 36 - 12 = 24; a
        // result of zero means the copy is not worth taking.
        int Saving(int length, int distance)
        {
            if (length >= 2 && length <= 5 && distance <= ShortMaxOffset)
            {
                return length * 9 - 12;
            }
            if (length >= 3 && length <= 9)
            {
                return length * 9 - 18;
            }
            if (length >= 10)
            {
                return length * 9 - 26;
            }
            return 0;
        }

        static int Hash(ReadOnlySpan<byte> s, int pos) => ((s[pos] << 16 | s[pos + 1] << 8 | s[pos + 2]) * unchecked((int)0x9E3779B1)) >>> (32 - HashBits);

        // head keeps the newest position in each bucket and prev links it to the previous one. The
        // last two positions have no three-byte prefix and are skipped.
        static void Insert(ReadOnlySpan<byte> s, int pos, int[] head, int[] prev)
        {
            if (pos + 2 >= s.Length)
            {
                return;
            }
            var h = Hash(s, pos);
            prev[pos] = head[h];
            head[h] = pos;
        }

        static (int Length, int Distance) FindMatch(ReadOnlySpan<byte> s, int pos, int[] head, int[] prev, int maxChain)
        {
            var best = 0;
            var bestDist = 0;
            var maxLen = Math.Min(MaxLength, s.Length - pos);

            if (pos + 2 < s.Length)
            {
                var candidate = head[Hash(s, pos)];
                var chain = 0;
                // Chains run newest first, so the walk stops at the first candidate beyond
                // MaxOffset or after maxChain steps.
                while (candidate >= 0 && pos - candidate <= MaxOffset && chain++ < maxChain)
                {
                    if (s[candidate + best] == s[pos + best])
                    {
                        var len = 0;
                        while (len < maxLen && s[candidate + len] == s[pos + len])
                        {
                            len++;
                        }

                        if (len > best)
                        {
                            best = len;
                            bestDist = pos - candidate;
                            if (len == maxLen)
                            {
                                break;
                            }
                        }
                    }

                    candidate = prev[candidate];
                }
            }

            // Chains are keyed on three bytes, so this scan finds two-byte matches. It also finds
            // a short-form copy where the chain only found one beyond 256 bytes, taking an equal
            // length only in that case.
            if (best <= 5 && maxLen >= 2)
            {
                var want = Math.Min(Math.Min(5, maxLen), Math.Max(best, 2));
                var start = Math.Max(0, pos - ShortMaxOffset);

                for (var d = pos - 1; d >= start; d--)
                {
                    var len = 0;
                    while (len < want && s[d + len] == s[pos + len])
                    {
                        len++;
                    }

                    if (len >= 2 && len >= best && (len > best || bestDist > ShortMaxOffset))
                    {
                        best = len;
                        bestDist = pos - d;
                        if (len == want)
                        {
                            break;
                        }
                    }
                }
            }

            return (best, bestDist);
        }

        var index = 0;
        var inserted = 0;
        (int Length, int Distance)? held = null;

        while (index < source.Length)
        {
            // Positions are added lazily, so FindMatch sees only positions before index.
            while (inserted < index)
            {
                Insert(source, inserted++, head, prev);
            }

            var (length, distance) = held ?? FindMatch(source, index, head, prev, maxChain);
            held = null;

            // Position index is inserted so a match at index + 1 can start from it. If that match
            // saves more, one literal is emitted and the match is held instead of being searched
            // again.
            if (lazy && Saving(length, distance) > 0 && length < MaxLength && index + 1 < source.Length)
            {
                Insert(source, inserted++, head, prev);
                var next = FindMatch(source, index + 1, head, prev, maxChain);
                if (Saving(next.Length, next.Distance) > Saving(length, distance))
                {
                    writer.Bit(1);
                    writer.Byte(source[index]);
                    index++;
                    held = next;
                    continue;
                }
            }

            // Control bits 0 0, then length - 2 in two bits (lengths 2 to 5), then the negated
            // distance as one byte, so distance 1 is stored as 0xFF.
            if (length >= 2 && length <= 5 && distance <= ShortMaxOffset)
            {
                writer.Bit(0);
                writer.Bit(0);
                var n = length - 2;
                writer.Bit((n >> 1) & 1);
                writer.Bit(n & 1);
                writer.Byte((byte)((-distance) & 0xFF));
            }
            else if (length >= 3)
            {
                writer.Bit(0);
                writer.Bit(1);
                // The negated distance fills the top 13 bits of a little-endian word. Distance 1
                // with length 5 gives 0xFFF8 | 3, written as FB FF. Lengths of 10 or more leave
                // the low bits zero and add a byte of length - 1.
                var hi = (-distance << 3) & 0xFFF8;
                if (length <= 9)
                {
                    var low = hi | (length - 2);
                    writer.Byte((byte)(low & 0xFF));
                    writer.Byte((byte)(low >> 8));
                }
                else
                {
                    writer.Byte((byte)(hi & 0xFF));
                    writer.Byte((byte)(hi >> 8));
                    writer.Byte((byte)(length - 1));
                }
            }
            else
            {
                // Covers a two-byte match beyond 256 bytes as well as no match at all.
                length = 1;
                writer.Bit(1);
                writer.Byte(source[index]);
            }

            index += length;
        }

        writer.Bit(0);
        writer.Bit(1);
        writer.Byte(0);
        writer.Byte(0);
        return writer.ToArray();
    }

    /// <summary>
    /// Packs control bits eight to a byte, lowest bit first. Each control byte is reserved when its
    /// first bit is written, so it comes before the data bytes of the tokens it describes.
    /// </summary>
    private sealed class BitWriter
    {
        private byte[] _buffer;
        private int _length;
        private int _controlIndex = -1;
        /// <summary>
        /// Starting at 8 makes the first Bit call reserve a control byte.
        /// </summary>
        private int _bit = 8;

        public BitWriter(int capacity) => _buffer = new byte[Math.Max(capacity, 16)];

        public void Bit(int value)
        {
            if (_bit == 8)
            {
                _controlIndex = _length;
                Byte(0);
                _bit = 0;
            }

            _buffer[_controlIndex] |= (byte)(value << _bit);
            _bit++;
        }

        public void Byte(byte value)
        {
            if (_length == _buffer.Length)
            {
                Array.Resize(ref _buffer, _buffer.Length * 2);
            }

            _buffer[_length++] = value;
        }

        public byte[] ToArray() => _buffer.AsSpan(0, _length).ToArray();
    }
}
