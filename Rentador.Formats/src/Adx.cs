using System.Buffers.Binary;
using System.Text;

namespace Rentador.Formats;

/// <summary>Reads and writes standard CRI ADX: 4-bit ADPCM in 18-byte frames.</summary>
/// <remarks>
/// A frame is a big-endian 16-bit scale and 32 four-bit samples, high nibble first; the channels'
/// frames take turns. Each sample is its nibble times the scale plus a prediction from the two
/// before it, whose coefficients follow from the header's highpass cutoff and the rate.
/// </remarks>
public static class Adx
{
    private const int FrameSize = 18;
    private const int FrameSamples = 32;
    private const int Highpass = 500;

    /// <summary>Where Encode starts the frames: the version 3 header, its loop fields and
    /// "(c)CRI" fit before it.</summary>
    private const int DataStart = 0x40;

    /// <summary>The channels' samples and the rate.</summary>
    public static (short[][] Channels, int Rate) Decode(byte[] adx)
    {
        ReadOnlySpan<byte> data = adx;
        // The copyright offset at 2 points 4 bytes short of the first frame.
        int start = BinaryPrimitives.ReadUInt16BigEndian(data[2..]) + 4;
        int channelCount = data[7];
        int rate = (int)BinaryPrimitives.ReadUInt32BigEndian(data[8..]);
        int samples = (int)BinaryPrimitives.ReadUInt32BigEndian(data[12..]);
        var (coef1, coef2) = Coefficients(BinaryPrimitives.ReadUInt16BigEndian(data[16..]), rate);

        var channels = new short[channelCount][];
        for (int c = 0; c < channelCount; c++)
        {
            channels[c] = new short[samples];
            int h1 = 0, h2 = 0;
            for (int i = 0; i < samples; i++)
            {
                int frame = start + (i / FrameSamples * channelCount + c) * FrameSize;
                int scale = BinaryPrimitives.ReadUInt16BigEndian(data[frame..]);
                byte pair = data[frame + 2 + i % FrameSamples / 2];
                // The nibble is sign-extended: 0xF is -1.
                int nibble = (i % 2 == 0 ? pair >> 4 : pair & 0xF) << 28 >> 28;
                int sample = Math.Clamp(nibble * scale + ((coef1 * h1 + coef2 * h2) >> 12), short.MinValue, short.MaxValue);
                channels[c][i] = (short)sample;
                h2 = h1;
                h1 = sample;
            }
        }

        return (channels, rate);
    }

    /// <summary>Encodes one or more channels of equal length as a version 3 ADX.</summary>
    /// <param name="loop">Whether the header tells the track to loop, from its first sample to its
    /// last.</param>
    public static byte[] Encode(IReadOnlyList<short[]> channels, int rate, bool loop = false)
    {
        int samples = channels[0].Length;
        int frames = (samples + FrameSamples - 1) / FrameSamples;
        int dataEnd = DataStart + frames * channels.Count * FrameSize;
        // One end frame follows the data: scale 0x8001, then the count of bytes left in it.
        var adx = new byte[dataEnd + FrameSize];
        var data = adx.AsSpan();

        data[0] = 0x80;
        BinaryPrimitives.WriteUInt16BigEndian(data[2..], DataStart - 4);
        data[4] = 3;
        data[5] = FrameSize;
        data[6] = 4;
        data[7] = (byte)channels.Count;
        BinaryPrimitives.WriteUInt32BigEndian(data[8..], (uint)rate);
        BinaryPrimitives.WriteUInt32BigEndian(data[12..], (uint)samples);
        BinaryPrimitives.WriteUInt16BigEndian(data[16..], Highpass);
        data[18] = 3;
        if (loop)
        {
            // Version 3 keeps the loop at 0x14: alignment, flag (twice), start sample and byte,
            // end sample and byte.
            BinaryPrimitives.WriteUInt16BigEndian(data[0x16..], 1);
            BinaryPrimitives.WriteUInt32BigEndian(data[0x18..], 1);
            BinaryPrimitives.WriteUInt32BigEndian(data[0x20..], DataStart);
            BinaryPrimitives.WriteUInt32BigEndian(data[0x24..], (uint)samples);
            BinaryPrimitives.WriteUInt32BigEndian(data[0x28..], (uint)dataEnd);
        }
        Encoding.ASCII.GetBytes("(c)CRI").CopyTo(data[(DataStart - 6)..]);
        BinaryPrimitives.WriteUInt16BigEndian(data[dataEnd..], 0x8001);
        BinaryPrimitives.WriteUInt16BigEndian(data[(dataEnd + 2)..], FrameSize - 4);

        var (coef1, coef2) = Coefficients(Highpass, rate);
        for (int c = 0; c < channels.Count; c++)
        {
            short[] pcm = channels[c];
            int h1 = 0, h2 = 0;
            for (int f = 0; f < frames; f++)
            {
                var frame = data.Slice(DataStart + (f * channels.Count + c) * FrameSize, FrameSize);
                int first = f * FrameSamples;
                int Sample(int i) => first + i < pcm.Length ? pcm[first + i] : 0;

                // The scale covers the largest step the prediction misses, predicting from the
                // input itself; the nibbles are then chosen against the decoded history.
                int largest = 0, p1 = h1, p2 = h2;
                for (int i = 0; i < FrameSamples; i++)
                {
                    largest = Math.Max(largest, Math.Abs(Sample(i) - ((coef1 * p1 + coef2 * p2) >> 12)));
                    p2 = p1;
                    p1 = Sample(i);
                }
                int scale = Math.Clamp((largest + 6) / 7, 1, 0x1FFF);
                BinaryPrimitives.WriteUInt16BigEndian(frame, (ushort)scale);

                for (int i = 0; i < FrameSamples; i++)
                {
                    int prediction = (coef1 * h1 + coef2 * h2) >> 12;
                    int nibble = Math.Clamp((int)Math.Round((Sample(i) - prediction) / (double)scale), -8, 7);
                    frame[2 + i / 2] |= (byte)(i % 2 == 0 ? (nibble & 0xF) << 4 : nibble & 0xF);
                    h2 = h1;
                    h1 = Math.Clamp(nibble * scale + prediction, short.MinValue, short.MaxValue);
                }
            }
        }

        return adx;
    }

    /// <summary>The two prediction coefficients, in 1/4096ths, for a highpass cutoff and rate.</summary>
    private static (int, int) Coefficients(int cutoff, int rate)
    {
        double a = Math.Sqrt(2) - Math.Cos(2 * Math.PI * cutoff / rate);
        double b = Math.Sqrt(2) - 1;
        double c = (a - Math.Sqrt((a + b) * (a - b))) / b;
        return ((int)Math.Floor(c * 8192), (int)Math.Floor(c * c * -4096));
    }
}
