namespace Rentador.Formats.Rdx;

/// <summary>
/// The model or motion pages of a room, at file offset BaseOffset: an int count, then an
/// (int offset, int size) pair per page, then the pages. Offsets are file offsets, so a list
/// moved elsewhere in the file must be rebased; an empty page has offset 0 and size 0.
/// </summary>
public readonly struct RdxPageList
{
    private const int TableAt = 4;

    public RdxPageList(int baseOffset, ReadOnlyMemory<byte> data) { BaseOffset = baseOffset; Data = data; }

    public int BaseOffset { get; }
    public ReadOnlyMemory<byte> Data { get; }

    /// <summary>Views over Data, one per page; empty pages are empty.</summary>
    public ReadOnlyMemory<byte>[] Pages => RdxOffsetTable.Read(BaseOffset, Data, TableAt);

    /// <summary>The same list placed at another offset: only the page offsets change.</summary>
    public RdxPageList WithNewBaseOffset(int baseOffset) => new(baseOffset, RdxOffsetTable.Rebase(Data, TableAt, baseOffset - BaseOffset));

    /// <summary>Each page starts on a multiple of <paramref name="alignment"/> from the list's start.</summary>
    public static RdxPageList FromPages(int baseOffset, IReadOnlyList<ReadOnlyMemory<byte>> pages, int alignment) =>
        new(baseOffset, RdxOffsetTable.Build(baseOffset, pages, TableAt, TableAt + pages.Count * RdxOffsetTable.EntrySize, alignment));
}
