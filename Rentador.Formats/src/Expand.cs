namespace Rentador.Formats;

/// <summary>The PRS decoder: the stream <see cref="Prs.Compress(ReadOnlySpan{byte})"/> writes.</summary>
/// <remarks>
/// Control bits are read LSB first from a flag byte fetched when the last one runs out. 1 is a
/// literal byte. 0 0 is the short form: two bits of length - 2, then a byte holding the negated
/// distance (1 to 256). 0 1 is the long form: a little-endian word whose top 13 bits are the negated
/// distance and whose low 3 bits are length - 2, or 0 for an extra byte holding length - 1. A zero
/// word ends the stream.
/// </remarks>
public static class Expand
{
    /// <summary>Decodes the stream that starts at <paramref name="offset"/>.</summary>
    public static byte[] Decompress(ReadOnlySpan<byte> source, int offset)
    {
        var output = new byte[Math.Max(64, (source.Length - offset) * 4)];
        var length = 0;
        var pos = offset;
        var control = 0;
        var bits = 0;

        while (true)
        {
            if (Bit(source, ref pos, ref control, ref bits) == 1)
            {
                Grow(ref output, length + 1);
                output[length++] = source[pos++];
                continue;
            }

            int count, distance;
            if (Bit(source, ref pos, ref control, ref bits) == 0)
            {
                count = (Bit(source, ref pos, ref control, ref bits) << 1 | Bit(source, ref pos, ref control, ref bits)) + 2;
                distance = 256 - source[pos++];
            }
            else
            {
                var word = source[pos] | source[pos + 1] << 8;
                pos += 2;
                if (word == 0)
                {
                    break;
                }

                distance = 8192 - (word >> 3);
                count = (word & 7) == 0 ? source[pos++] + 1 : (word & 7) + 2;
            }

            // Byte by byte, because a match may overlap the bytes it produces.
            Grow(ref output, length + count);
            for (var i = 0; i < count; i++, length++)
            {
                output[length] = output[length - distance];
            }
        }

        return output.AsSpan(0, length).ToArray();
    }

    private static int Bit(ReadOnlySpan<byte> source, ref int pos, ref int control, ref int bits)
    {
        if (bits == 0)
        {
            control = source[pos++];
            bits = 8;
        }

        var bit = control & 1;
        control >>= 1;
        bits--;
        return bit;
    }

    private static void Grow(ref byte[] output, int needed)
    {
        if (needed > output.Length)
        {
            Array.Resize(ref output, Math.Max(needed, output.Length * 2));
        }
    }
}
