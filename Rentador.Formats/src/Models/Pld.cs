using System.Buffers.Binary;

namespace Rentador.Formats.Models;

/// <summary>A RE2 player model: an EMR armature, an MD1 mesh and a TIM texture.</summary>
public sealed class Pld
{
    public required Emr Armature { get; init; }
    public required Md1 Mesh { get; init; }
    public required PsxTim Texture { get; init; }

    /// <summary>A directory of four little-endian chunk offsets at the end of the file; chunks 1 to 3 are EMR, MD1 and TIM.</summary>
    public static Pld Read(ReadOnlySpan<byte> data)
    {
        var dir = BinaryPrimitives.ReadInt32LittleEndian(data);
        var count = BinaryPrimitives.ReadInt32LittleEndian(data[4..]);
        // The directory is exactly four offsets ending the file. Example: a directory at 0x1000
        // requires a length of 0x1010.
        if (count != 4 || dir + count * 4 != data.Length)
            throw new FormatException($"Not an RE2 PLD (directory at 0x{dir:X}, {count} chunks).");
        var offsets = new int[count + 1];
        for (int i = 0; i < count; i++) offsets[i] = BinaryPrimitives.ReadInt32LittleEndian(data[(dir + i * 4)..]);
        // This sentinel makes chunk 3 end where the directory begins. Chunk 0 is never read.
        offsets[count] = dir;
        return new Pld
        {
            Armature = Emr.Read(data[offsets[1]..offsets[2]]),
            Mesh = Md1.Read(data[offsets[2]..offsets[3]]),
            Texture = PsxTim.Read(data[offsets[3]..offsets[4]]),
        };
    }
}
