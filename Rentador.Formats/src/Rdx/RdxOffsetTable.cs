using System.Buffers.Binary;

namespace Rentador.Formats.Rdx;

/// <summary>
/// The layout page and texture lists share: an int count at +0, then at <c>tableAt</c> one
/// (int offset, int size) pair per entry, the header zero-filled up to its size, then the
/// entries. Offsets are file offsets; an empty entry has offset 0 and size 0.
/// </summary>
internal static class RdxOffsetTable
{
    public const int EntrySize = 8;

    public static int Count(ReadOnlySpan<byte> data) => data.Length >= 4 ? BinaryPrimitives.ReadInt32LittleEndian(data) : 0;

    public static ReadOnlyMemory<byte>[] Read(int baseOffset, ReadOnlyMemory<byte> data, int tableAt)
    {
        var span = data.Span;
        var entries = new ReadOnlyMemory<byte>[Count(span)];
        for (var i = 0; i < entries.Length; i++)
        {
            var at = tableAt + i * EntrySize;
            var offset = BinaryPrimitives.ReadInt32LittleEndian(span[at..]);
            var size = BinaryPrimitives.ReadInt32LittleEndian(span[(at + 4)..]);
            entries[i] = offset == 0 ? ReadOnlyMemory<byte>.Empty : data.Slice(offset - baseOffset, size);
        }
        return entries;
    }

    /// <summary>
    /// Entries start on multiples of <paramref name="alignment"/> counted from the list's start,
    /// so they stay aligned wherever an aligned list is moved.
    /// </summary>
    public static byte[] Build(int baseOffset, IReadOnlyList<ReadOnlyMemory<byte>> entries, int tableAt, int headerSize, int alignment)
    {
        using var ms = new MemoryStream();
        using var writer = new BinaryWriter(ms);
        ms.SetLength(headerSize);
        writer.Write(entries.Count);
        var table = new (int Offset, int Size)[entries.Count];
        ms.Position = headerSize;
        for (var i = 0; i < entries.Count; i++)
        {
            if (entries[i].Length == 0) { continue; }
            writer.Align(alignment);
            table[i] = (baseOffset + (int)ms.Position, entries[i].Length);
            writer.Write(entries[i].Span);
        }
        writer.Flush();
        ms.Position = tableAt;
        foreach (var (offset, size) in table) { writer.Write(offset); writer.Write(size); }
        writer.Flush();
        return ms.ToArray();
    }

    /// <summary>Moves every non-zero offset by <paramref name="delta"/>; the entries stay where they are.</summary>
    public static ReadOnlyMemory<byte> Rebase(ReadOnlyMemory<byte> data, int tableAt, int delta)
    {
        if (delta == 0) { return data; }
        var copy = data.ToArray();
        for (var i = 0; i < Count(copy); i++)
        {
            var at = copy.AsSpan(tableAt + i * EntrySize);
            var offset = BinaryPrimitives.ReadInt32LittleEndian(at);
            if (offset != 0) { BinaryPrimitives.WriteInt32LittleEndian(at, offset + delta); }
        }
        return copy;
    }
}
