/*
 * Tests that RdxFile.Builder writes tables and sections that read back unchanged, and that
 * rebuilding a file gives identical bytes. Page lists, texture lists and scripts are also tested
 * alone for how they lay out offset tables, align data, rebase and keep empty entries.
 */
using System.Buffers.Binary;
using Rentador.Formats.Rdx;

namespace Rentador.Tests;

public class RdxFileTests
{
    private static ReadOnlyMemory<byte> Bytes(int length, byte fill) => Enumerable.Repeat(fill, length).ToArray();

    /// <summary>
    /// Reads a little-endian int32 at a byte offset, used to check offset tables word by word.
    /// </summary>
    private static int Int(ReadOnlyMemory<byte> data, int at) => BinaryPrimitives.ReadInt32LittleEndian(data.Span[at..]);

    [Fact]
    public void BuiltRoomReadsBackAndRoundTrips()
    {
        // The default entries are empty pages or motions, and the uneven lengths make the
        // alignment padding visible in the offsets.
        ReadOnlyMemory<byte>[] pages = [Bytes(100, 1), Bytes(30, 2), default, Bytes(7, 3)];
        ReadOnlyMemory<byte>[] motions = [Bytes(9, 4), default, default, Bytes(5, 5)];
        ReadOnlyMemory<byte>[] groups = [Bytes(70, 6), Bytes(3, 7)];
        ReadOnlyMemory<byte>[] procedures = [new byte[] { 0x05, 7, 1, 0, 0, 1 }, new byte[] { 0xF4, 0xF4, 0xF4 }];
        var builder = new RdxFile.Builder
        {
            Items = [new RdxItem { ItemId = 0x123, Position = new(1, 2, 3) }, new RdxItem { ItemId = 8 }],
            Aots = [new RdxAot { Unk00 = 1, Kind = 0, Prm0 = 1, Prm1 = 2, Prm2 = 3 }, new RdxAot { Kind = 4, Prm0 = 1 }],
            Enemies = [new RdxEnemy { Header = 1, Type = 20, Variant = 0x0102, Index = 0, Position = new(4, 5, 6), Rotation = new(0, 90, 0) }],
            Players = [new RdxPlayer(new(7, 8, 9), 1024)],
            Models = RdxPageList.FromPages(0, pages, 64),
            Motions = RdxPageList.FromPages(0, motions, 4),
            Textures = RdxTextureList.FromGroups(0, groups, 64, 64),
            Script = RdxScript.FromProcedures(procedures),
        };

        // ToFile lays out all tables and sections. The checks below read each one back from the
        // produced bytes.
        var file = builder.ToFile();

        Assert.Equal(builder.Items, file.Items.ToArray());
        Assert.Equal(builder.Aots, file.Aots.ToArray());
        Assert.Equal(builder.Enemies, file.Enemies.ToArray());
        Assert.Equal(builder.Players, file.Players.ToArray());
        // ItemPatcher writes item ids straight into the row: 36 bytes each, 16 bits at +4.
        Assert.Equal(8, BinaryPrimitives.ReadUInt16LittleEndian(file.Data.Span[(file.TableOffsetOf(RdxTable.Items) + 36 + 4)..]));
        // The model section is expected on a 64-byte boundary, matching the alignment passed to
        // FromPages.
        Assert.Equal(0, file.Header.ModelOffset % 64);
        // ToFile rebases the page list to wherever the model section lands, so its base must equal
        // the header's offset.
        Assert.Equal(file.Header.ModelOffset, file.Models.BaseOffset);
        Assert.Equal(pages.Select(p => p.ToArray()), file.Models.Pages.Select(p => p.ToArray()));
        Assert.Equal(motions.Select(p => p.ToArray()), file.Motions.Pages.Select(p => p.ToArray()));
        Assert.Equal(groups.Select(p => p.ToArray()), file.Textures.Groups.Select(p => p.ToArray()));
        // Two groups need an 8-byte count and header-size prefix plus 16 bytes of entries, which
        // is 24 bytes and fits in 64, so the requested size stays.
        Assert.Equal(64, file.Textures.HeaderSize);
        Assert.Equal(2, file.Script.Count);
        Assert.Equal(procedures.Select(p => p.ToArray()), Enumerable.Range(0, 2).Select(i => file.Script[i].ToArray()));

        // Turning the file back into a builder and writing it again must give identical bytes, so
        // the builder captures everything the file holds.
        var again = file.ToBuilder().ToFile();
        Assert.Equal(file.Data.ToArray(), again.Data.ToArray());

        // Emptied sections move with the rest: models, motions and the script share one offset.
        var emptied = file.ToBuilder();
        (emptied.Models, emptied.Motions, emptied.Textures) = (default, default, default);
        // The script still has to read back after the emptied sections shrink and every later
        // offset shifts.
        var bare = emptied.ToFile();
        Assert.True(bare.Models.Data.IsEmpty && bare.Motions.Data.IsEmpty && bare.Textures.Data.IsEmpty);
        Assert.Equal(procedures.Select(p => p.ToArray()), Enumerable.Range(0, 2).Select(i => bare.Script[i].ToArray()));
    }

    [Fact]
    public void ListsRebaseAlignAndKeepEmptyEntries()
    {
        var list = RdxPageList.FromPages(1000, [Bytes(3, 1), default, Bytes(5, 2)], 64);
        // Count, then (offset, size) per page; the 28-byte table pushes the first page to 64.
        Assert.Equal([3, 1064, 3, 0, 0, 1128, 5], Enumerable.Range(0, 7).Select(i => Int(list.Data, i * 4)));

        // Rebasing to 2000 adds 1000 to each nonzero offset. The empty page stays at (0, 0).
        var moved = list.WithNewBaseOffset(2000);
        Assert.Equal([3, 2064, 3, 0, 0, 2128, 5], Enumerable.Range(0, 7).Select(i => Int(moved.Data, i * 4)));
        // The original list keeps its old offsets, so rebasing produces a new list.
        Assert.Equal(1064, Int(list.Data, 4));
        Assert.Equal([3, 0, 5], moved.Pages.Select(p => p.Length));
        Assert.Equal(2, moved.Pages[2].Span[0]);

        // A header too small for the table grows to fit it; a larger one is kept.
        Assert.Equal(32, RdxTextureList.FromGroups(0, [Bytes(1, 1), Bytes(1, 1), Bytes(1, 1)], 16, 4).HeaderSize);
        var spacious = RdxTextureList.FromGroups(500, [Bytes(1, 9)], 100, 4);
        // The header size of 100 is kept, so the single group starts at 500 + 100 = 600.
        Assert.Equal([1, 100, 600, 1], Enumerable.Range(0, 4).Select(i => Int(spacious.Data, i * 4)));

        // Script offsets count from the script's start, with one more marking the end.
        var script = RdxScript.FromProcedures([Bytes(2, 1), default, Bytes(1, 2)]);
        // A count and four offsets make a 20-byte table. Procedure 0 runs from 20 to 22, the empty
        // one repeats 22, and the last ends at 23.
        Assert.Equal([3, 20, 22, 22, 23], Enumerable.Range(0, 5).Select(i => Int(script.Data, i * 4)));
        // Each procedure's length is the gap between its offset and the next one.
        Assert.Equal([2, 0, 1], Enumerable.Range(0, script.Count).Select(i => script[i].Length));
        // Default values read as empty: no pages and no procedures.
        Assert.Empty(default(RdxPageList).Pages);
        Assert.Equal(0, default(RdxScript).Count);
    }
}
