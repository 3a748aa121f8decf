namespace Rentador.Formats;

/// <summary>Reads and writes the PlayStation's ADPCM (VAG) samples.</summary>
/// <remarks>
/// A sample is a run of 16-byte blocks, each 28 samples: byte 0 holds the shift (low nibble) and
/// the filter (high nibble), byte 1 the flags, and bytes 2-15 the four-bit steps, low nibble
/// first. The block whose flag byte has bit 0 set is the sample's last.
/// </remarks>
public static class Vag
{
    private const int BlockSize = 16;
    private const int BlockSamples = 28;

    /// <summary>The filters' two coefficients, in 1/64ths.</summary>
    private static readonly (int, int)[] Filters = [(0, 0), (60, 0), (115, -52), (98, -55), (122, -60)];

    /// <summary>Decodes the sample that starts at <paramref name="start"/>, up to and including its
    /// end block, or to the end of <paramref name="pcm"/>.</summary>
    public static short[] Decode(ReadOnlySpan<byte> pcm, int start)
    {
        var samples = new List<short>();
        int h1 = 0, h2 = 0;
        for (int at = start; at + BlockSize <= pcm.Length; at += BlockSize)
        {
            int shift = pcm[at] & 0xF;
            var (f0, f1) = Filters[pcm[at] >> 4];
            for (int i = 0; i < BlockSamples; i++)
            {
                byte pair = pcm[at + 2 + i / 2];
                int nibble = i % 2 == 0 ? pair & 0xF : pair >> 4;
                int sample = Step(nibble, shift, f0, f1, h1, h2);
                samples.Add((short)sample);
                h2 = h1;
                h1 = sample;
            }
            if ((pcm[at + 1] & 1) != 0)
            {
                break;
            }
        }
        return [.. samples];
    }

    /// <summary>Encodes samples as blocks, the last one flagged as the end. The last block is
    /// filled out with silence.</summary>
    public static byte[] Encode(short[] samples)
    {
        int blocks = Math.Max(1, (samples.Length + BlockSamples - 1) / BlockSamples);
        var output = new byte[blocks * BlockSize];
        int h1 = 0, h2 = 0;
        var input = new int[BlockSamples];
        var nibbles = new int[BlockSamples];
        for (int b = 0; b < blocks; b++)
        {
            for (int i = 0; i < BlockSamples; i++)
            {
                int s = b * BlockSamples + i;
                input[i] = s < samples.Length ? samples[s] : 0;
            }

            // Every filter and shift is tried against the decoded history; the one that strays
            // least from the input wins.
            long best = long.MaxValue;
            int bestFilter = 0, bestShift = 0;
            for (int filter = 0; filter < Filters.Length; filter++)
            {
                var (f0, f1) = Filters[filter];
                for (int shift = 0; shift <= 12; shift++)
                {
                    long error = 0;
                    int t1 = h1, t2 = h2;
                    for (int i = 0; i < BlockSamples && error < best; i++)
                    {
                        int prediction = (t1 * f0 + t2 * f1 + 32) >> 6;
                        int nibble = Math.Clamp((int)Math.Round((input[i] - prediction) * (1 << shift) / 4096d), -8, 7);
                        int decoded = Step(nibble & 0xF, shift, f0, f1, t1, t2);
                        error += (long)(decoded - input[i]) * (decoded - input[i]);
                        t2 = t1;
                        t1 = decoded;
                    }
                    if (error < best)
                    {
                        (best, bestFilter, bestShift) = (error, filter, shift);
                    }
                }
            }

            // The winner is run once more to keep its nibbles.
            var (g0, g1) = Filters[bestFilter];
            for (int i = 0; i < BlockSamples; i++)
            {
                int prediction = (h1 * g0 + h2 * g1 + 32) >> 6;
                nibbles[i] = Math.Clamp((int)Math.Round((input[i] - prediction) * (1 << bestShift) / 4096d), -8, 7) & 0xF;
                int decoded = Step(nibbles[i], bestShift, g0, g1, h1, h2);
                h2 = h1;
                h1 = decoded;
            }

            var block = output.AsSpan(b * BlockSize, BlockSize);
            block[0] = (byte)(bestFilter << 4 | bestShift);
            block[1] = (byte)(b == blocks - 1 ? 1 : 0);
            for (int i = 0; i < BlockSamples; i += 2)
            {
                block[2 + i / 2] = (byte)(nibbles[i] | nibbles[i + 1] << 4);
            }
        }
        return output;
    }

    /// <summary>One decoded sample: the sign-extended nibble scaled up by 12 - shift, plus the
    /// filter's prediction.</summary>
    private static int Step(int nibble, int shift, int f0, int f1, int h1, int h2) =>
        Math.Clamp((nibble << 28 >> 16 >> shift) + ((h1 * f0 + h2 * f1 + 32) >> 6), short.MinValue, short.MaxValue);
}
