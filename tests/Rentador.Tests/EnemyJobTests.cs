/*
 * Exercises the enemy randomizer from a full generate run down to its parts: rebuilding a room's
 * enemy tables, finding spots, reading and writing enemy flag opcodes, and copying enemy sound
 * banks. The generate test runs Program.Main into a mod folder under a per-test temp directory. It
 * then reads rooms and sound packs back from what was written and compares them with
 * StandInGame's. The other tests call RdxEnemyRewriter, EnemySpots, EnemyFlags and EnemySounds
 * directly on StandInGame's rooms. Each test instance gets its own directory, which Dispose
 * deletes with everything inside.
 */
using Rentador.Formats;
using Rentador.Formats.Rdx;
using Rentador.Formats.Script;
using Rentador.Rando;
using Rentador.Rando.Data;
using Rentador.Rando.Enemies;
using Rentador.Stubs;

namespace Rentador.Tests;

public sealed class EnemyJobTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test writes into a fresh directory.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("rentador-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private static RoomId Id(string key) => RoomId.ParseBioRand(key);

    /// <summary>
    /// Builds a donor from a room's own enemies, passing 0 as the third argument; the result is
    /// taken as non-null for the rooms used here.
    /// </summary>
    private static RdxEnemyDonor Donor(string key) => RdxEnemyDonor.From(Id(key), StandInGame.Rooms.ReadRoom(Id(key)), 0)!;

    private static byte[]? EnemyBank(string dir, int disc, string key)
    {
        using var packs = SoundPacks.Open(new GameData(dir), disc);
        // Returns the data of the bank with type 2 and number 3 from the room's pack on the given
        // disc. It returns null when the room has no pack or the pack has no such bank. ToArray
        // copies the bytes out before the packs are disposed.
        return packs.ReadRoom(Id(key)) is { } pack ? SoundPacks.Parse(pack).FirstOrDefault(b => (b.Type, b.BankNo) == (2, 3))?.Data.ToArray() : null;
    }

    [Fact]
    public void GeneratePlacesEnemiesWithTheirOwnFlagsAndSounds()
    {
        // The settings file uses seed 1, with enemies on and music off.
        var (mod, settings) = (Path.Combine(_dir, "mod"), Path.Combine(_dir, "settings.json"));
        File.WriteAllText(settings, """{ "Seed": 1, "RandomEnemies": true, "RandomMusic": false }""");

        Assert.Equal(0, Program.Main(["generate", StandInGame.GameDir, mod, settings]));
        // ReplaceLineEndings lets the header match whatever newline the spoiler was written with.
        Assert.Contains("Enemies\n-------", File.ReadAllText(Path.Combine(mod, "spoiler.txt")).ReplaceLineEndings("\n"));
        using var afs = AfsArchive.Open(Path.Combine(mod, "RDX_LNK.AFS"));
        // Reads a written room: the entry at the room's table index is PRS-compressed.
        RdxFile Room(string key) => new(Prs.Decompress(afs.ReadEntry(RoomTable.IndexOf(Id(key)))));
        // Every room in the table, changed or not, must still have a consistent enemy layout; the
        // room key is the failure message.
        Assert.All(RoomTable.All, id => Assert.True(RdxEnemyLayout.Read(Room(id.BioRandId)).IsConsistent, id.BioRandId));

        // 2020 had no enemies: each new one hides at start by a flag no room used, which its death sets.
        var gate = Room("2020");
        var ops = gate.ReadOpcodes();
        Assert.NotEmpty(gate.Enemies.ToArray());
        var flags = EnemyFlags.ByEnemy(ops);
        // The flag keys are exactly the enemy indices 0 to count - 1, so every enemy got one flag.
        Assert.Equal(Enumerable.Range(0, gate.Enemies.Length), flags.Keys.Order());
        // For each enemy, some opcode in procedure 1 must carry exactly the MarkDeath bytes for
        // its index and flag.
        Assert.All(flags, f => Assert.Contains(ops, o => o.Procedure == 1 && o.Bytes.Span.SequenceEqual(EnemyFlags.MarkDeath(f.Key, f.Value))));
        // None of the new flags may be one that the unmodified rooms already use.
        Assert.DoesNotContain(flags.Values, EnemyFlags.Of(StandInGame.Rooms).Used.Contains);
        // Its sound pack gained a donor room's enemy bank.
        Assert.Null(EnemyBank(StandInGame.GameDir, 1, "2020"));
        var bank = EnemyBank(mod, 1, "2020")!;
        // The bank must be byte-equal to the enemy bank of whichever of these rooms served as
        // donor.
        Assert.Contains(new[] { "1020", "2000", "3000", "9010" }, d => StandInSounds.EnemyBank(Id(d)).SequenceEqual(bank));

        // A map key that is no room id is passed over.
        var data = StandInGame.DataWith(m => m.Rooms["1G00"] = new());
        // Apply still returns changes when the map carries the key 1G00 alongside the real rooms.
        Assert.NotEmpty(new EnemyRandomizer(data, StandInGame.Rooms, new RandoSettings { RandomEnemies = true }, Rng.For(1, "enemies")).Apply(new(data, StandInGame.Rooms)));
    }

    [Fact]
    public void RebuildKeepsOrderNeedsPlacesAndSharesTextures()
    {
        var room = StandInGame.Rooms.ReadRoom(Id("1020"));
        // There are three donors: two of one kind taken from different rooms, and a hound.
        var (zombie, zombie1, hound) = (Donor("1020"), Donor("3000"), Donor("2000"));
        RdxVectorF at = new(20, 0, 20);

        // Kept enemies must be listed in ascending order of their original index.
        Assert.Throws<ArgumentException>(() => RdxEnemyRewriter.Rebuild(room, [new(1), new(0)]));
        // A new enemy needs a position; this one has a donor but no place.
        Assert.Throws<ArgumentException>(() => RdxEnemyRewriter.Rebuild(room, [new(0), new(null, zombie)]));

        // Copies of a kind and version share one texture group; a swapped or new kind brings its donor's.
        var rebuilt = RdxEnemyLayout.Read(RdxEnemyRewriter.Rebuild(room, [new(0), new(1), new(null, zombie, at, 5)]));
        Assert.True(rebuilt.IsConsistent);
        Assert.Equal((3, 1), (rebuilt.Enemies.Count, rebuilt.TextureGroups.Length));
        // The low byte of the new entry's Index is its place in the list, 2.
        Assert.Equal((at, 2, 5), (rebuilt.Enemies[2].Entry.Position, rebuilt.Enemies[2].Entry.Index & 0xff, rebuilt.Enemies[2].Entry.Rotation.Y));
        var mixed = RdxEnemyLayout.Read(RdxEnemyRewriter.Rebuild(room, [new(0, hound), new(null, zombie1, at)]));
        // Enemy 0 now has the hound's type 2 and the added enemy has type 1, in list order.
        Assert.Equal([2, 1], mixed.Enemies.Select(e => e.Type));
        // Texture groups follow the enemies: the hound's first group, then zombie1's.
        Assert.Equal([hound.Textures[0].ToArray(), zombie1.Textures[0].ToArray()], mixed.TextureGroups.Select(t => t.ToArray()));

        // Type 1 version 16 keys the same texture slot as type 2 version 0.
        Assert.Throws<RdxEnemyRewriter.ConflictException>(() => RdxEnemyRewriter.Rebuild(room, [new(0, hound), new(1, zombie with { ModelVersion = 16 })]));
        // Floors count from slot two; a place below slot two's height is on floor zero.
        Assert.Equal(0, RdxEnemyRewriter.FloorOf([1, 0, 5, .. new float[29]], 3));
    }

    [Fact]
    public void SpotsLieInsideTheWallsAwayFromEntrancesAndDoors()
    {
        var room = StandInGame.Rooms.ReadRoom(Id("1020"));
        var spots = EnemySpots.Find(room, EnemySpots.Known(Id("1020"), StandInGame.Rooms, RandoData.Load()));
        // Measures distance in the horizontal plane only; height is ignored.
        static float Apart(float x, float z, RdxVectorF p) => MathF.Sqrt((p.X - x) * (p.X - x) + (p.Z - z) * (p.Z - z));

        Assert.NotEmpty(spots);
        Assert.All(spots, s =>
        {
            Assert.InRange(s.Position.X, 4.5f, 95.5f);
            Assert.InRange(s.Position.Z, 4.5f, 95.5f);
            // 30 from every entrance where the room allows it, and clear of the doors' boxes.
            Assert.All(room.Players.ToArray(), p => Assert.True(Apart(s.Position.X, s.Position.Z, p.Position) >= 30));
            // Door triggers (Kind 0) are measured from 4 units past their position on X and Z, and
            // a spot must be more than 14 from that point.
            Assert.All(room.Aots.ToArray().Where(a => a.Kind == 0), a => Assert.True(Apart(a.Position.X + 4, a.Position.Z + 4, s.Position) > 14));
        });
        // Without walls and floor no place is known to be reachable.
        Assert.Empty(EnemySpots.Find(StandInGame.Rooms.ReadRoom(Id("1000")), []));
    }

    [Fact]
    public void FlagOpcodesReadBackAndTakenFlagsAreKnown()
    {
        // A single start procedure: enemy 3 is gated by flag 0x101, then a plain set of 0x40, then
        // enemy 4 is gated twice, with flags 7 and 8.
        byte[] start = [.. EnemyFlags.HideIfDead(3, 0x101), .. EnemyFlags.MarkDead(0x40), .. EnemyFlags.HideIfDead(4, 7), .. EnemyFlags.HideIfDead(4, 8)];
        // The room has one model page, one motion page and one texture group. Its script holds the
        // start procedure plus procedure 1, which marks enemy 3's death.
        var room = new RdxFile.Builder
        {
            Models = RdxPageList.FromPages(0, [new byte[16]], 64),
            Motions = RdxPageList.FromPages(0, [new byte[4]], 4),
            Textures = RdxTextureList.FromGroups(0, [new byte[4]], 64, 64),
            Script = RdxScript.FromProcedures([start, EnemyFlags.MarkDeath(3, 0x101)]),
        }.ToFile();

        var ops = room.ReadOpcodes();
        Assert.Equal(["set_ck_enemy", "set", "set_ck_enemy", "set_ck_enemy", "ck_death"], ops.Select(o => o.Name));
        // Enemy 4's gate names two flags, so it has none.
        Assert.Equal(new Dictionary<int, int> { [3] = 0x101 }, EnemyFlags.ByEnemy(ops));

        var taken = EnemyFlags.Of(StandInGame.Rooms);
        // Used may hold only flags 0x40 to 0x49, 0x20 to 0x24 and 349.
        Assert.Superset(new HashSet<int>([.. Enumerable.Range(0x40, 10), .. Enumerable.Range(0x20, 5), 349]), new HashSet<int>(taken.Used));
        // The story flags, sorted, are exactly these seven.
        Assert.Equal([0x20, 0x21, 0x22, 0x23, 0x24, 0x45, 349], taken.Story.Order());
    }

    [Fact]
    public void SoundsReplaceTheBankOrInsertIt()
    {
        var kind = new EnemyKind { Type = 2, Name = "Hound" };
        // Builds a hound change for a room, with a donor room for its sound bank when from is
        // given.
        EnemyRoomChange Change(string room, string? from) => new(Id(room), room, 1, [1], kind, [], from is null ? null : Id(from));

        // Four changes: two with donors, one without, and 2000 drawing from 9000.
        var written = EnemySounds.Write(new GameData(StandInGame.GameDir), [Change("1020", "9010"), Change("2020", "2000"), Change("3000", null), Change("2000", "9000")], _dir);

        // Only 1020 and 2020 come back as written.
        Assert.Equal([Id("1020"), Id("2020")], written);
        Assert.Equal(StandInSounds.EnemyBank(Id("9010")), EnemyBank(_dir, 1, "1020"));
        // 1020's bank is replaced on both discs.
        Assert.Equal(StandInSounds.EnemyBank(Id("9010")), EnemyBank(_dir, 2, "1020"));
        // 3000, with no donor, keeps its original bank.
        Assert.Equal(EnemyBank(StandInGame.GameDir, 1, "3000"), EnemyBank(_dir, 1, "3000"));
        // 2020's pack had no enemy bank: it goes in after the last bank of its type.
        using var packs = SoundPacks.Open(new GameData(_dir), 1);
        // The type 2 banks 0 and 3 now sit before the type 3 bank.
        Assert.Equal([(2, 0), (2, 3), (3, 1)], SoundPacks.Parse(packs.ReadRoom(Id("2020"))!).Select(b => (b.Type, b.BankNo)));
    }
}
