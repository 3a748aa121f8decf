using System.Runtime.InteropServices;

namespace Rentador.Formats;

public static class Extensions
{
    /// <summary>Writes the struct's bytes as they lie in memory, <c>Marshal.SizeOf</c> of them.</summary>
    public static void WriteStruct<T>(this BinaryWriter writer, T value) where T : unmanaged =>
        writer.Write(MemoryMarshal.AsBytes(new ReadOnlySpan<T>(in value)));

    /// <summary>Writes each struct in turn, with nothing between them.</summary>
    public static void WriteStructs<T>(this BinaryWriter writer, IEnumerable<T> values) where T : unmanaged
    {
        foreach (var value in values) { WriteStruct(writer, value); }
    }

    /// <summary>
    /// Moves the position up to the next multiple of <paramref name="alignment"/> (it stays put on
    /// one). Nothing is written: a gap past the end is zero-filled once the next write lands.
    /// </summary>
    public static void Align(this BinaryWriter writer, int alignment)
    {
        writer.Flush();
        var stream = writer.BaseStream;
        stream.Position = (stream.Position + alignment - 1) / alignment * alignment;
    }
}
