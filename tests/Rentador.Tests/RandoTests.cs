using Rentador.Formats;
using Rentador.Formats.Models;
using Rentador.Formats.Rdx;
using Rentador.Formats.Script;
using Rentador.Rando;
using Rentador.Rando.Data;
using Rentador.Rando.Items;
using Rentador.Rando.Npcs;
using Rentador.Rando.Title;

namespace Rentador.Tests;

public sealed class RandoTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("rentador-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    // Rooms carry an entrance, a model page, a motion and a texture group, as the game's all do.
    private static RdxFile Room(byte[] script, List<RdxItem>? items = null) => new RdxFile.Builder
    {
        Items = items ?? [],
        Players = [new RdxPlayer(new(0, 0, 0), 0)],
        Models = RdxPageList.FromPages(0, [new byte[16]], 64),
        Motions = RdxPageList.FromPages(0, [new byte[4]], 4),
        Textures = RdxTextureList.FromGroups(0, [new byte[4]], 64, 64),
        Script = RdxScript.FromProcedures([script]),
    }.ToFile();

    /// <summary>A room whose procedure 0 holds <paramref name="op"/> at file offset <paramref name="at"/>.</summary>
    private static RdxFile RoomWith(int at, byte[] op, List<RdxItem>? items = null) =>
        Room([.. Enumerable.Repeat((byte)0xF4, at - Room([0xF4], items).ReadOpcodes()[0].Offset), .. op], items);

    /// <summary>An RDX_LNK.AFS of every room, these ones given and the rest plain.</summary>
    private RoomArchive Archive(Dictionary<string, RdxFile> rooms)
    {
        var plain = Prs.Compress(Room([0xF4]).Data.Span);
        var path = Path.Combine(_dir, "RDX_LNK.AFS");
        AfsWriter.Write([.. RoomTable.All.Select(r => rooms.TryGetValue(r.BioRandId, out var f) ? Prs.Compress(f.Data.Span) : plain)], path);
        return new RoomArchive(path);
    }

    private static ItemPlacementResult Placed(params (int GlobalId, int Was, int Type)[] items) => new()
    {
        ByGlobalId = items.ToDictionary(i => i.GlobalId, i => new ItemAssignment(new ItemLocation { GlobalId = i.GlobalId, OriginalType = i.Was, Priority = ItemPriority.Normal }, i.Type, false)),
        KeyOrder = [], GivenKeys = [], Log = [],
    };

    [Fact]
    public void ItemSlotPatchLandsInTheItemTable()
    {
        // 3070's Shotgun (global id 12) sits in item slot 0, and its script checks for it at 0x8016.
        var archive = Archive(new() { ["3070"] = RoomWith(0x8016, [0x11, 3], [new RdxItem { ItemId = 3 }]) });
        var patcher = new ItemPatcher(RandoData.Load(), archive);

        patcher.Apply(Placed((12, 3, 8)), new RandoSettings());

        Assert.Equal(8, patcher.ChangedRooms[RoomId.ParseBioRand("3070")].Items[0].ItemId);
        Assert.Equal(["item slot 0", "ck_have_item at 0x8016"], patcher.Patches.Select(p => p.Where));
    }

    [Fact]
    public void RoomTweaksFollowTheSettings()
    {
        byte[] check = [0x04, 3, 0x20, 0, 0, 0];
        var archive = Archive(new() { ["1020"] = RoomWith(0x8100, check), ["2050"] = RoomWith(0x8100, check), ["4030"] = RoomWith(0x8100, check) });
        var patcher = new ItemPatcher(RandoData.Load(), archive);

        RoomTweaks.Apply(patcher, new RandoSettings(), RandoData.Load());

        var changed = patcher.ChangedRooms;
        Assert.Equal(["1020", "2050"], changed.Keys.Select(r => r.BioRandId).Order());
        Assert.Equal(["nop"], changed[RoomId.ParseBioRand("1020")].ReadOpcodes().Select(o => o.Name).Distinct());
        // 2050: the flag is set as the room starts, and the patched check wants it set.
        var ops = changed[RoomId.ParseBioRand("2050")].ReadOpcodes();
        Assert.Equal(new byte[] { 0x05, 3, 0x20, 0, 0, 1 }, ops[0].Bytes.ToArray());
        Assert.Equal(new byte[] { 0x04, 3, 0x20, 0, 0, 1 }, ops.Single(o => o.Name == "ck").Bytes.ToArray());
    }

    [Fact]
    public void EmblemMovedTakesTheCourtyardFlagAlong()
    {
        // 2050's Emblem (global id 7, area 1) is picked up on flag 4, 2020's Blue Herb (10, area 2) on flag 9.
        var archive = Archive(new() { ["2050"] = Room([0x23, 0, 0x04, 0, 1, 0]), ["2020"] = Room([0x23, 0, 0x09, 0, 2, 0]) });
        var patcher = new ItemPatcher(RandoData.Load(), archive);
        int Flag(string room) => patcher.Current(RoomId.ParseBioRand(room)).ReadOpcodes().Single(o => o.Name == "ck_item").Bytes.Span[2];

        Assert.Null(RoomTweaks.TieCourtyardToEmblem(patcher, archive, RandoData.Load(), Placed((7, 64, 64), (10, 20, 20)), new RandoSettings()));
        Assert.Equal(9, RoomTweaks.TieCourtyardToEmblem(patcher, archive, RandoData.Load(), Placed((7, 64, 20), (10, 20, 64)), new RandoSettings()));
        Assert.Equal((9, 4), (Flag("2050"), Flag("2020")));
    }

    [Fact]
    public void StartInventoryEndsOnOneWeightedExtra()
    {
        var none = new RandoSettings { StartWeapon1 = WeaponChoice.None, StartWeapon2 = WeaponChoice.None };
        var extras = Enumerable.Range(0, 200).Select(seed => StartInventory.Make("claire", new ItemCatalog([]), none, Rng.For(seed, "inventory")).Items.Single()).ToList();

        Assert.All(extras, i => Assert.Equal(1, i.Count));
        Assert.Equal([20, 21, 25], extras.Select(i => i.Type).Distinct().Order());
    }

    [Fact]
    public void DefaultSettingsShuffleTheGamesOwnItems()
    {
        var room = new RoomNode { Id = new RoomId(1, 0, 0), Key = "1000" };
        var locations = new[] { 1, 2, 3 }.Select(type => new ItemLocation { GlobalId = type, OriginalType = type, Priority = ItemPriority.Normal }).ToList();
        foreach (var l in locations)
        {
            l.Rooms.Add(room);
            room.Items.Add(new ItemSpot(l, [], []));
        }
        var graph = new ItemGraph { Start = room, End = room, Rooms = new Dictionary<string, RoomNode> { ["1000"] = room }, Locations = locations };

        var placed = new ItemPlacer(graph, new ItemCatalog([]), new RandoSettings(), Rng.For(1, "items")).Place();

        Assert.Equal([1, 2, 3], placed.ByGlobalId.Values.Select(a => a.Type).Order());
    }

    [Fact]
    public void TitleAndStatusRedrawOnlyTheirPictures()
    {
        var red = Png.Encode(2, 2, Enumerable.Repeat(new byte[] { 255, 0, 0, 255 }, 4).SelectMany(p => p).ToArray());
        var first = Tim2Picture.Create(new Tim2Picture(), 1, 64, 48, new byte[64 * 48], [0x80000000]);
        var second = Tim2Picture.Create(new Tim2Picture(), 2, 32, 32, new byte[32 * 32], [0x80000000]);
        var entry = TextureEntry.FromPictures([first, second]).ToBytes();
        byte[] Of(Tim2Picture p) => TextureEntry.FromPictures([p]).ToBytes();

        var title = TextureEntry.Read(TitleScreen.Make(entry, red, TitleScreen.Caption)).Pictures;
        var status = TextureEntry.Read(StatusScreen.Make(entry, new Dictionary<int, StatusLook> { [1] = new(StatusScreen.NameOf("leon.pro$b"), red) })).Pictures;

        Assert.Equal((64, 48, 5), (title[0].Width, title[0].Height, title[0].ImageType));
        Assert.NotEqual(Of(first), Of(title[0]));
        Assert.Equal(Of(second), Of(title[1]));
        Assert.Equal(Of(first), Of(status[0]));
        Assert.Equal((32, 32), (status[1].Width, status[1].Height));
        Assert.NotEqual(Of(second), Of(status[1]));
        Assert.Equal("LEON", StatusScreen.NameOf("leon.pro$b"));
    }

    [Fact]
    public void StartNeedsAGameFolderWithRooms()
    {
        var empty = Directory.CreateTempSubdirectory("rentador-").FullName;
        try
        {
            Assert.Equal(0, Program.Main([]));
            Assert.Equal(1, Program.Main(["generate", empty]));
            Assert.Equal(1, Program.Main(["validate", Path.Combine(empty, "none")]));
            Assert.Equal(1, Program.Main(["dump-music", empty]));
        }
        finally { Directory.Delete(empty, true); }
    }
}
