/*
 * Compiles room map data into a reachability graph. Each kept room becomes a node, each usable
 * door becomes an edge that an optional door plan may redirect, and room items are merged into
 * locations keyed by global id. Build fills nodes, edges and item spots in one pass over the map.
 * It then adjusts edges through SameKeysBothWays and OneSideOnly, counts copies per item type, and
 * resolves the start and end rooms.
 */
using Rentador.Formats;
using Rentador.Rando.Doors;
using Rentador.Rando.Data;

namespace Rentador.Rando.Items;

public sealed record RoomPatch(RoomId Room, int GlobalId, int From, int To, string Where);

public sealed partial class ItemGraph
{
    public required RoomNode Start { get; init; }
    public required RoomNode End { get; init; }
    public Character? OnlyCharacter { get; init; }
    public required IReadOnlyDictionary<string, RoomNode> Rooms { get; init; }
    public required IReadOnlyList<ItemLocation> Locations { get; init; }
    /// <summary>
    /// Maps item type to the number of distinct eligible global ids of that type. Build counts
    /// these across every map room, including rooms the door plan drops and document items.
    /// </summary>
    public IReadOnlyDictionary<int, int> GameCopies { get; init; } = new Dictionary<int, int>();

    // Compiles the map into the graph with edges and items.
    public static ItemGraph Build(RandoData data, RandoSettings settings, DoorPlan? doors = null)
    {
        RoomMap map = data.Map;
        // With a door plan, only the rooms it lists become nodes. Without one, every map room
        // does.
        Dictionary<string, RoomNode> rooms = map.Rooms.Keys
            .Where(k => doors == null || doors.Rooms.Contains(k))
            .ToDictionary(k => k, k => new RoomNode { Id = RoomId.ParseBioRand(k), Key = k },
            StringComparer.Ordinal);
        Dictionary<int, ItemLocation> locations = new();
        RoomNode[] ResolveRequired(string[]? keys)
            => (keys ?? []).Where(rooms.ContainsKey).Select(k => rooms[k]).ToArray();
        // Returns null when an entry applies in both modes or matches RandomDoors, and false when
        // it belongs to the other mode; it never returns true. For example, DoorRando true with
        // RandomDoors false gives false, so the entry is skipped.
        bool? Gate(bool? doorRando) => doorRando == null || doorRando == settings.RandomDoors ? null : false;
        bool Eligible(MapRoomItem i)
        {
            if (Gate(i.DoorRando) == false) return false;
            return i.Type != null && i.GlobalId != null;
        }
        foreach (var (key, mapRoom) in map.Rooms)
        {
            if (!rooms.TryGetValue(key, out RoomNode? node)) continue;
            node.Requires = mapRoom.Requires ?? [];
            // The door's index within its room is the key that the door plan's Find uses.
            foreach ((MapRoomDoor door, int i) in (mapRoom.Doors ?? []).Select((d, i) => (d, i)))
            {
                if (Gate(door.DoorRando) == false) continue;
                if (door.Target == null || !map.Rooms.ContainsKey(door.Target)) continue;
                string target = doors?.Find(key, i)?.TargetRoom ?? door.Target;
                // A redirected door that leads back into its own room is dropped, but an
                // unredirected self-loop is kept.
                if (target == key && doors?.Find(key, i) != null) continue;
                if (!rooms.ContainsKey(target)) continue;
                node.Edges.Add(new DoorEdge
                {
                    From = node,
                    To = rooms[target],
                    Requires = door.Requires ?? [],
                    RequiresRoom = ResolveRequired(door.RequiresRoom),
                    NoReturn = door.NoReturn,
                    Locked = DoorRandomizer.IsLocked(door),
                    Redirected = doors?.Find(key, i) != null,
                    Unblock = DoorRandomizer.IsUnblock(door),
                });
            }
            foreach (MapRoomItem item in mapRoom.Items ?? [])
            {
                if (!Eligible(item)) continue;
                int type = item.Type!.Value;
                int globalId = item.GlobalId!.Value;
                if (data.Items.Get(type)?.IsDocument == true) continue;
                // The first sighting of a global id creates the location. A later sighting in any
                // room must carry the same type, or the map is rejected.
                if (!locations.TryGetValue(globalId, out ItemLocation? loc))
                    locations[globalId] = loc = new ItemLocation
                    {
                        GlobalId = globalId,
                        OriginalType = type,
                        Priority = ParsePriority(item.Priority),
                    };
                else if (loc.OriginalType != type) throw new InvalidDataException(
                    $"Global id {globalId} is {loc.OriginalType} and {type} ({key}).");
                // Only the first entry per room and location makes a spot, so a repeat entry in
                // the same room and its Requires are ignored.
                if (!loc.Rooms.Contains(node))
                {
                    loc.Rooms.Add(node);
                    node.Items.Add(new ItemSpot(loc, item.Requires ?? [], ResolveRequired(item.RequiresRoom)));
                }
            }
        }
        SameKeysBothWays(rooms.Values);
        OneSideOnly(rooms.Values);
        Dictionary<int, int> gameCopies = map.Rooms.Values
            .SelectMany(r => r.Items ?? [])
            .Where(Eligible)
            .DistinctBy(i => i.GlobalId!.Value)
            .GroupBy(i => i.Type!.Value)
            .ToDictionary(g => g.Key, g => g.Count());
        // Takes the first begin/end entry that is valid in both modes, and First throws if there
        // is none. Door plan rooms override it, and the indexer throws if the chosen room was
        // filtered out.
        MapStartEnd start = map.BeginEndRooms.First(x => Gate(x.DoorRando) == null);
        string end = doors?.EndRoom
            ?? start.End;
        return new ItemGraph
        {
            Start = rooms[doors?.StartRoom ?? start.Start],
            End = rooms[end],
            OnlyCharacter = doors?.Character,
            Rooms = rooms,
            Locations = locations.Values.OrderBy(x => x.GlobalId).ToList(),
            GameCopies = gameCopies,
        };
    }

    private static void OneSideOnly(IEnumerable<RoomNode> rooms)
    {
        // Only unredirected edges are considered. For an unblock edge A to B, every non-unblock
        // edge B to A becomes locked, so the passage opens only from the unblock side.
        List<DoorEdge> edges = rooms.SelectMany(r => r.Edges).Where(e => !e.Redirected).ToList();
        foreach (DoorEdge edge in edges.Where(e => e.Unblock))
            foreach (DoorEdge back in edges.Where(b => b.From == edge.To && b.To == edge.From && !b.Unblock))
                back.Locked = true;
    }

    /// <summary>
    /// A missing priority means Normal. Matching is case-insensitive, and an unknown name makes
    /// Enum.Parse throw.
    /// </summary>
    private static ItemPriority ParsePriority(string? s) => s == null
        ? ItemPriority.Normal
        : Enum.Parse<ItemPriority>(s, ignoreCase: true);
}
