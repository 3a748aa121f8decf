using System.Text.Json;
using Rentador.Rando;
using Rentador.Rando.Data;
using Rentador.Rando.Doors;
using Rentador.Rando.Items;

namespace Rentador.Tests;

public sealed class DoorJobTests
{
    private static readonly RandoData Data = RandoData.Load();

    private static RandoSettings Doors(Character who, int seed = 1, int segments = 4, int size = 8) => new()
    {
        Seed = seed, RandomDoors = true, DoorCharacter = who, DoorSegments = segments, DoorSegmentSize = size,
    };

    private static DoorRandomizer Randomizer(RandoSettings settings) => new(Data, Generator.SaveRoomKeys(Data), settings);

    [Fact]
    public void GenerateWithRandomDoorsWritesTheLayout()
    {
        var dir = Directory.CreateTempSubdirectory("rentador-doors-").FullName;
        try
        {
            var settings = Path.Combine(dir, "settings.json");
            File.WriteAllText(settings, JsonSerializer.Serialize(Doors(Character.Chris) with { RandomMusic = false, RandomTitleCall = false }));
            var mod = Path.Combine(dir, "mod");

            // 0: written, and SeedCheck found nothing against it (the rows match the plan).
            Assert.Equal(0, Program.Main(["generate", StandInGame.GameDir, mod, settings]));
            Assert.Contains("start=8,24,0,0,1", File.ReadAllLines(Path.Combine(mod, "rando.ini")));
            var rows = File.ReadAllLines(Path.Combine(mod, DoorTable.FileName)).Where(l => !l.StartsWith('#')).ToList();
            // Chris's run leaves out the cell, so 1020's kept door to it is locked.
            Assert.Contains("1 2 0 0 1 0  1 2 0 0 1", rows);
            Assert.Contains("Chris plays the whole run; a new game starts in ROOM_8_18_0 (8180).", File.ReadAllText(Path.Combine(mod, "spoiler.txt")));
            Assert.Contains("\"4010\" -> \"4030\" [style=dashed]", File.ReadAllText(Path.Combine(mod, "graph.dot")));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void RoomsJoinedByKeptDoorsStayOneGroup()
    {
        var claire = Randomizer(Doors(Character.Claire));
        var groups = claire.Groups(claire.AllStubs());
        // Doors that keep their link (randomize false) hold their rooms together; the rest stand alone.
        Assert.Equal(groups["1000"], groups["1020"]);
        Assert.Equal(groups["4010"], groups["4030"]);
        Assert.Equal(groups["9020"], groups["9030"]);
        Assert.Equal(groups.Count - 3, groups.Values.Distinct().Count());

        var chris = Randomizer(Doors(Character.Chris));
        Assert.DoesNotContain("1000", chris.Groups(chris.AllStubs()).Keys);
        Assert.DoesNotContain("70A0", chris.Groups(chris.AllStubs()).Keys);
    }

    [Theory]
    [InlineData(Character.Claire)]
    [InlineData(Character.Chris)]
    public void SegmentsSplitAtTheBridgeAndReachTheirExitLast(Character who)
    {
        var made = 0;
        for (var seed = 0; seed < 12; seed++)
        {
            var settings = Doors(who, seed, size: seed % 8 + 1);
            if (Randomizer(settings).Make(Rng.For(seed, "doors0")) is not { } plan) continue;
            made++;
            // The bridge 4010 -> 4030 closes the first segment and opens the second.
            Assert.Equal([(DoorRandomizer.StartOf(who), "4010"), ("4030", "9030")], plan.Segments.Select(s => (s.Entry, s.Exit)));
            Assert.Contains("4010", plan.Segments[0].Rooms);
            Assert.DoesNotContain("4030", plan.Segments[0].Rooms);
            // Walking a segment from its entry, never on out of its exit, reaches every room of it
            // and none of another segment's: the exit is the segment's last room.
            var graph = ItemGraph.Build(Data, settings, plan);
            foreach (var segment in plan.Segments)
            {
                var seen = new HashSet<string> { segment.Entry };
                var open = new Stack<string>([segment.Entry]);
                while (open.TryPop(out var room))
                    if (room != segment.Exit)
                        foreach (var e in graph.Rooms[room].Edges.Where(e => !e.Locked && seen.Add(e.To.Key)))
                            open.Push(e.To.Key);
                Assert.Equal(segment.Rooms.Order(), seen.Order());
            }
        }
        Assert.True(made > 3);
    }

    [Fact]
    public void OneSegmentLeavesNoSaveRoomForTheStart()
    {
        // A single segment keeps every door of its rooms, so none is free to lead to a save room.
        var randomizer = Randomizer(Doors(Character.Claire, segments: 1));
        Assert.Null(randomizer.Make(Rng.For(1, "doors0")));
        Assert.Equal("segment 0: no save room for the start", randomizer.LastFailure);
        var e = Assert.Throws<ItemPlacementException>(() => Generator.MakeDoors(Doors(Character.Claire, segments: 1), Data));
        Assert.EndsWith("last: segment 0: no save room for the start).", e.Message);
    }

    [Fact]
    public void DoorTableRowsCoverEveryCaseAndLockTheWayOut()
    {
        var stubs = Randomizer(Doors(Character.Claire)).AllStubs();
        DoorStub Stub(string room, int index) => stubs.Single(s => s.Room == room && s.Index == index);
        var (stranded, a, b) = (Stub("1010", 0), Stub("1010", 1), Stub("1020", 3));
        var plan = new DoorPlan
        {
            Character = Character.Claire, StartRoom = "1000", StartEntrance = 0, EndRoom = "1020",
            Segments = [new DoorSegment("1000", "1020", ["1000", "1010", "1020"])],
            Links = new Dictionary<DoorStub, DoorLink>
            {
                [stranded] = new(stranded, "1010", stranded.Arrival, null),
                [a] = new(a, "1020", b.Arrival, b),
                [b] = new(b, "1010", a.Arrival, a),
            },
        };

        var rows = DoorTable.Entries(plan, Data, StandInGame.Rooms);

        // Each link also gets a row for case 1 of its room, which the run does not use; a door
        // left without a partner is locked; exits of the run's rooms (AOT doors, both cases of
        // 1000) to rooms outside it get locked rows that lead back in.
        Assert.Equal([
            "1 1 0 0 1 2  1 1 0 1 1", "1 1 1 0 1 2  1 1 0 1 1",
            "1 1 0 1 1 3  1 2 0 3", "1 1 1 1 1 3  1 2 0 3",
            "1 2 0 3 2 0  1 1 0 0", "1 2 1 3 2 0  1 1 0 0",
            "1 0 0 2 1 5  1 0 0 0 1", "1 0 1 2 1 5  1 0 1 0 1", "1 2 0 2 1 3  1 2 0 0 1",
        ], rows.Select(r => r.ToString()));
    }
}
