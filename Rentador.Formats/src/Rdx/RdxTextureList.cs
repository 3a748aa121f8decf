using System.Buffers.Binary;

namespace Rentador.Formats.Rdx;

/// <summary>
/// The texture groups of a room (each a TextureEntry), at file offset BaseOffset: an int count,
/// the header's size, an (int offset, int size) pair per group, zeros up to HeaderSize, then the
/// groups. Offsets are file offsets, as in <see cref="RdxPageList"/>.
/// </summary>
public readonly struct RdxTextureList
{
    private const int TableAt = 8;

    public RdxTextureList(int baseOffset, ReadOnlyMemory<byte> data) { BaseOffset = baseOffset; Data = data; }

    public int BaseOffset { get; }
    public ReadOnlyMemory<byte> Data { get; }

    /// <summary>Views over Data, one per group; empty groups are empty.</summary>
    public ReadOnlyMemory<byte>[] Groups => RdxOffsetTable.Read(BaseOffset, Data, TableAt);

    /// <summary>Bytes before the first group's place: the table and its spare room.</summary>
    public int HeaderSize => Data.Length >= TableAt ? BinaryPrimitives.ReadInt32LittleEndian(Data.Span[4..]) : 0;

    /// <summary>The same list placed at another offset: only the group offsets change.</summary>
    public RdxTextureList WithNewBaseOffset(int baseOffset) => new(baseOffset, RdxOffsetTable.Rebase(Data, TableAt, baseOffset - BaseOffset));

    /// <summary>
    /// The header keeps <paramref name="headerSize"/> bytes unless the table needs more, and then
    /// grows to fit it. Each group starts on a multiple of <paramref name="alignment"/> from the
    /// list's start.
    /// </summary>
    public static RdxTextureList FromGroups(int baseOffset, IReadOnlyList<ReadOnlyMemory<byte>> groups, int headerSize, int alignment)
    {
        var size = Math.Max(headerSize, TableAt + groups.Count * RdxOffsetTable.EntrySize);
        var data = RdxOffsetTable.Build(baseOffset, groups, TableAt, size, alignment);
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(4), size);
        return new(baseOffset, data);
    }
}
