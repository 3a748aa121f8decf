using System.Buffers.Binary;

namespace Rentador.Formats;

/// <summary>The CRI ADX sound that a music track plays as.</summary>
/// <remarks>
/// A Rentador music track names an AFS entry by index; that entry is one of these files, and its
/// length is what gives the track its playing time.
/// </remarks>
/// <param name="Channels">The number of audio channels, 1 for mono or 2 for stereo.</param>
/// <param name="SampleRate">The playback rate in Hertz.</param>
/// <param name="Samples">The total number of audio samples, which is not the size in bytes.</param>
/// <param name="Loops">Whether the track is told to loop from a loop point in its header.</param>
public readonly record struct AdxInfo(int Channels, int SampleRate, int Samples, bool Loops)
{
    /// <summary>The length of the track in seconds.</summary>
    public double Seconds => SampleRate == 0 ? 0 : (double)Samples / SampleRate;

    /// <summary>Reads an ADX's header.</summary>
    /// <remarks>Returns null for anything that is not an ADX.</remarks>
    public static AdxInfo? Read(ReadOnlySpan<byte> data)
    {
        // An ADX begins with the bytes 0x80 0x00. The 48-byte minimum covers every field read
        // below, including the loop word at offset 36.
        if (data.Length < 48 || data[0] != 0x80 || data[1] != 0x00)
        {
            return null;
        }

        var sampleRate = (int)BinaryPrimitives.ReadUInt32BigEndian(data[8..]);
        var channels = data[7];
        var samples = (int)BinaryPrimitives.ReadUInt32BigEndian(data[12..]);

        // Version 4 headers keep the loop flag further in than version 3 headers do.
        var afterCount = data[18] == 4 ? 36 : 24;
        // With at least 48 bytes this bound always holds, because the loop word ends at offset 40
        // at most.
        var loops = data.Length >= afterCount + 4 && BinaryPrimitives.ReadUInt32BigEndian(data[afterCount..]) != 0;

        return new AdxInfo(channels, sampleRate, samples, loops);
    }
}
