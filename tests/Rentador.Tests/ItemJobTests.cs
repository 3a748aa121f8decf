using System.Text.Json;
using Rentador.Formats;
using Rentador.Formats.Rdx;
using Rentador.Formats.Script;
using Rentador.Rando;
using Rentador.Rando.Data;
using Rentador.Rando.Items;

namespace Rentador.Tests;

public sealed class ItemJobTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("rentador-").FullName;
    private static readonly RandoData Data = RandoData.Load();
    private static RoomArchive Rooms => StandInGame.Rooms;
    private static RoomId Id(string key) => RoomId.ParseBioRand(key);

    public void Dispose() => Directory.Delete(_dir, true);

    private string Settings(string json) { var path = Path.Combine(_dir, "settings.json"); File.WriteAllText(path, json); return path; }

    /// <summary>A game folder holding only RDX_LNK.AFS: the stand-in's rooms with <paramref name="key"/>'s item slot 0 set to <paramref name="type"/>.</summary>
    private string GameWithSlot(string key, int type) => GameWith(key, room => room.WithRecord(RdxTable.Items, 0, room.Items[0] with { ItemId = type }));

    /// <summary>A game folder holding only RDX_LNK.AFS: the stand-in's rooms with <paramref name="key"/> changed by <paramref name="edit"/>.</summary>
    private string GameWith(string key, Func<RdxFile, RdxFile> edit)
    {
        var room = edit(Rooms.ReadRoom(Id(key)));
        using var afs = AfsArchive.Open(Path.Combine(StandInGame.GameDir, "RDX_LNK.AFS"));
        var game = Directory.CreateDirectory(Path.Combine(_dir, "game" + key)).FullName;
        AfsWriter.Write(afs, new Dictionary<int, byte[]> { [RoomTable.IndexOf(Id(key))] = Prs.Compress(room.Data.Span) }, Path.Combine(game, "RDX_LNK.AFS"));
        return game;
    }

    private static ItemPlacementResult Placed(params (int GlobalId, int Was, int Type)[] items) => new()
    {
        ByGlobalId = items.ToDictionary(i => i.GlobalId, i => new ItemAssignment(new ItemLocation { GlobalId = i.GlobalId, OriginalType = i.Was, Priority = ItemPriority.Normal }, i.Type, false)),
        KeyOrder = [], GivenKeys = [], Log = [],
    };

    private static IReadOnlyList<CvOpcode> Ops(ItemPatcher patcher, string key) => patcher.Current(Id(key)).ReadOpcodes().Where(o => o.Name != "nop").ToList();

    // ----- the jobs, from the start -----

    [Fact]
    public void GenerateWritesAModFolderThatChecksClean()
    {
        var mod = Path.Combine(_dir, "mod");
        Assert.Equal(0, Program.Main(["generate", StandInGame.GameDir, mod]));
        foreach (var file in new[] { "RDX_LNK.AFS", "rando.ini", "spoiler.txt", "graph.dot", "graph.dgml", "settings.json" })
            Assert.True(File.Exists(Path.Combine(mod, file)), file);

        // Custom mode: start inventories for both, pickup amounts, the side pack set as the first rooms start.
        var custom = Settings("""{ "Seed": 7, "ItemMode": 1, "RandomInventory": true, "StartWeapon1": 3, "StartWeapon2": 4, "Weapons": [1, 3, 8], "StartSidePack": true, "NoNosferatuPoison": true }""");
        Assert.Equal(0, Program.Main(["generate", StandInGame.GameDir, mod, custom]));
        var ini = File.ReadAllLines(Path.Combine(mod, "rando.ini"));
        Assert.All(new[] { "start_items_claire=", "start_items_chris=", "pickup_amounts=", "no_nosferatu_poison=1" }, l => Assert.Contains(ini, x => x.StartsWith(l)));
        using (var written = AfsArchive.Open(Path.Combine(mod, "RDX_LNK.AFS")))
            Assert.All(new[] { "1000", "8180" }, k => Assert.Equal([0x05, 0x0A, 0x1F, 0, 0, 1], new RdxFile(Prs.Decompress(written.ReadEntry(RoomTable.IndexOf(Id(k))))).ReadOpcodes()[0].Bytes.ToArray()));

        // Claire's half alone: no start inventory for Chris.
        Assert.Equal(0, Program.Main(["generate", StandInGame.GameDir, mod, Settings("""{ "Seed": 3, "ItemMode": 1, "IncludeChris": false, "RandomInventory": true, "Weapons": [3] }""")]));
        Assert.DoesNotContain(File.ReadAllLines(Path.Combine(mod, "rando.ini")), l => l.StartsWith("start_items_chris"));

        // Nothing to place from: the placer's message, and a failing exit.
        var none = Settings("""{ "ItemMode": 1, "RatioAmmo": 0, "RatioHealth": 0, "RatioInkRibbons": 0, "RatioGunpowder": 0, "Weapons": [8] }""");
        Assert.Equal(1, Program.Main(["generate", StandInGame.GameDir, mod, none]));
        var e = Assert.Throws<ItemPlacementException>(() => Generator.Generate(JsonSerializer.Deserialize<RandoSettings>(File.ReadAllText(none))!, Data, Rooms));
        Assert.Equal("No item ratios are set.", e.Message);
    }

    [Fact]
    public void ValidateIsCleanOnTheGameAndFailsOnAWrongSlot()
    {
        Assert.Equal(0, Program.Main(["validate", StandInGame.GameDir]));
        Assert.Equal(1, Program.Main(["validate", GameWithSlot("1000", 3)]));
    }

    [Fact]
    public void DumpMusicReadsBothDiscsAndTheRequests()
    {
        Assert.Equal(0, Program.Main(["dump-music", StandInGame.GameDir]));
        Assert.Equal([(0x8000, 1), (0x8017, 5)], Formats.Music.Requests(Id("2050"), Rooms.ReadRoom(Id("2050"))).Select(r => (r.Offset, r.Track)));
    }

    // ----- the rules they rest on -----

    [Fact]
    public void KeysLandWhereTheLogicReachesThem()
    {
        foreach (var settings in new RandoSettings[] { new(), new() { IncludeChris = false }, new() { ItemMode = ItemMode.Custom, Weapons = [1, 3, 8] } })
            for (var seed = 0; seed < 10; seed++)
            {
                var s = settings with { Seed = seed };
                var graph = ItemGraph.Build(Data, s);
                var placed = new ItemPlacer(graph, Data.Items, s, Rng.For(seed, "items"), [8], StoryFlags.Rule(Rooms, Data, s)).Place();
                Assert.True(Playthrough.Check(graph, placed).Completed, $"seed {seed}");
                Assert.Null(Playthrough.FindTrap(graph, placed));
            }

        // A room that needs a key is not entered without it, so the key never lies inside.
        var locked = StandInGame.DataWith(m => m.Rooms["1030"].Requires = [61]);
        for (var seed = 0; seed < 10; seed++)
        {
            var s = new RandoSettings { Seed = seed };
            var placed = new ItemPlacer(ItemGraph.Build(locked, s), locked.Items, s, Rng.For(seed, "items"), [8], StoryFlags.Rule(Rooms, locked, s)).Place();
            Assert.DoesNotContain(placed.ByGlobalId.Values, a => a.Type == 61 && a.Location.Rooms.Any(r => r.Key == "1030"));
        }
        // Without a door plan the end is the entry of this door setting; an untagged one serves both.
        var untagged = StandInGame.DataWith(m => m.BeginEndRooms = [new() { Start = "1000", End = "9030" }]);
        Assert.Equal("9030", ItemGraph.Build(untagged, new RandoSettings()).End.Key);
    }

    [Fact]
    public void PatcherRetypesSlotAndOpcodeAndRefusesWhatIsNotThere()
    {
        // 3070's Shotgun (global 12) lies in item slot 0, and its script checks for it at 0x8016.
        var patcher = new ItemPatcher(Data, Rooms);
        patcher.Apply(Placed((12, 3, 8)), new RandoSettings());
        Assert.Equal(8, patcher.Current(Id("3070")).Items[0].ItemId);
        Assert.Equal(["item slot 0", "ck_have_item at 0x8016"], patcher.Patches.Select(p => p.Where));

        Assert.Contains("holds 8, expected 3", Assert.Throws<InvalidDataException>(() => patcher.Apply(Placed((12, 3, 11)), new RandoSettings())).Message);
        Assert.Throws<InvalidDataException>(() => patcher.PatchByte(Id("3070"), 0x8016, 0));
        Assert.Throws<InvalidDataException>(() => patcher.Nop(Id("3070"), new(0x7000, 0x7000)));
    }

    [Fact]
    public void RoomTweaksFollowTheSettings()
    {
        var patcher = new ItemPatcher(Data, Rooms);
        RoomTweaks.Apply(patcher, new RandoSettings(), Data);
        // 1020's bounds guard is gone; 2050 sets flag 0x21 as it starts, and its check now wants it set.
        Assert.DoesNotContain(Ops(patcher, "1020"), o => o.Name == "cmpb");
        Assert.Equal([0x05, 3, 0x21, 0, 0, 1], Ops(patcher, "2050")[0].Bytes.ToArray());
        Assert.Equal([0x04, 3, 0x21, 0, 0, 1], Ops(patcher, "2050").Single(o => o.Name == "ck").Bytes.ToArray());

        // With random doors 2050 is left alone, and 4030's nop would cover the door's wiring, so it keeps it.
        patcher = new ItemPatcher(Data, Rooms);
        RoomTweaks.Apply(patcher, new RandoSettings { RandomDoors = true }, Data);
        Assert.Equal(Rooms.ReadRoom(Id("4030")).Data.ToArray(), patcher.Current(Id("4030")).Data.ToArray());
        Assert.DoesNotContain(Id("2050"), patcher.ChangedRooms.Keys);
    }

    [Fact]
    public void FlagsFollowTheKeys()
    {
        // The Emblem (2050, global 7, flag 4) trades places with 2020's Blue Herb (global 10, flag 8): so do their flags.
        var patcher = new ItemPatcher(Data, Rooms);
        int Flag(string room) => Ops(patcher, room).First(o => o.Name == "ck_item").Bytes.Span[2];
        Assert.Null(RoomTweaks.TieCourtyardToEmblem(patcher, Rooms, Data, Placed((7, 64, 64), (10, 20, 20)), new RandoSettings()));
        Assert.Equal(8, RoomTweaks.TieCourtyardToEmblem(patcher, Rooms, Data, Placed((7, 64, 20), (10, 20, 64)), new RandoSettings()));
        Assert.Equal((8, 4), (Flag("2050"), Flag("2020")));

        // The Crest (4030, global 11, flag 9) moves to 2020: 3000's story check reads 2020's flag now.
        patcher = new ItemPatcher(Data, Rooms);
        var changes = StoryFlags.Apply(patcher, Rooms, Data, Placed((11, 86, 20), (10, 20, 86)), new RandoSettings(), null);
        Assert.Contains(changes, c => c.Room == Id("3000") && c.From == 9 && c.To == 8);
        Assert.Contains(Ops(patcher, "3000"), o => o.Bytes.ToArray() is [0x04, 7, 8, 0, 0, 1]);
    }

    [Fact]
    public void SeedCheckReportsASlotHoldingAnotherItem()
    {
        var settings = new RandoSettings { RandomMusic = false };
        var result = Generator.Generate(settings, Data, Rooms);
        Generator.WriteMod(result, Rooms, _dir);
        Assert.Empty(SeedCheck.Check(result, Data, Rooms, _dir));

        // The game's own rooms in place of the written ones: every moved item is missing.
        File.Copy(Path.Combine(StandInGame.GameDir, "RDX_LNK.AFS"), Path.Combine(_dir, "RDX_LNK.AFS"), true);
        Assert.Contains(SeedCheck.Check(result, Data, Rooms, _dir), p => p.Contains(": item slot ") && p.Contains(", the logic put "));
    }

    [Fact]
    public void ValidatorReportsAWrongSlotAndAMissingRoom()
    {
        var wrong = new DataValidator(Data, new RoomArchive(Path.Combine(GameWithSlot("1000", 3), "RDX_LNK.AFS"))).Validate();
        Assert.Equal("item 1 (global 1) Handgun Bullets: trigger area 1 picks up slot 0 Shotgun", Assert.Single(wrong.Errors).Message);

        // The map with a room the archive does not have.
        var data = StandInGame.DataWith(m => m.Rooms["1130"] = new MapRoom());
        var missing = Assert.Single(new DataValidator(data, Rooms).Validate().Errors);
        Assert.Equal(("1130", "room does not exist in RDX_LNK.AFS"), (missing.Room, missing.Message));

        // 1010's door to 1020 comes in at entrance 2 in the game, where the map says 1.
        var moved = new DataValidator(Data, new RoomArchive(Path.Combine(GameWith("1010", room =>
        {
            var door = Array.FindIndex(room.Aots.ToArray(), a => a.Kind == 0 && a.Prm0 == 1 && a.Prm1 == 2);
            return room.WithRecord(RdxTable.Aots, door, room.Aots[door] with { Prm2 = 2 });
        }), "RDX_LNK.AFS"))).Validate();
        var entrance = Assert.Single(moved.Warnings);
        Assert.Equal(("1010", "door 0 -> 1020: arrives at entrance 1, but doors from 1010 come in at 2"), (entrance.Room, entrance.Message));
    }
}
