namespace Rentador.Rando.Items;

/// <summary>
/// Simulates a player going through the graph with a placement: picking up what can be reached,
/// opening what those pickups open, and going on through one-way doors.
/// </summary>
public static class Playthrough
{
    public sealed record Result(bool Completed, string Message, int Pickups);

    /// <summary>
    /// Plays the placement through from the start until the end is reached,
    /// no one-way door leads on, or too many areas have been passed.
    /// </summary>
    public static Result Check(ItemGraph graph, ItemPlacementResult placement)
    {
        var area = graph.Start;

        var keys = StartKeys(
            graph.OnlyCharacter.HasValue
                ? graph.OnlyCharacter.Value == Character.Chris
                : graph.Start.IsChris,
            placement);

        var taken = new HashSet<int>();
        var visited = new HashSet<RoomNode>();

        // The cap of 100 areas bounds a placement that cycles between one-way doors.
        for (var step = 0; step < 100; step++)
        {
            var exits = new List<DoorEdge>();
            bool progress;

            // The flood repeats until no new room or pickup appears, because a key found late can
            // open a door passed earlier.
            do
            {
                progress = false;
                exits.Clear();

                var seen = new HashSet<RoomNode>();
                var stack = new Stack<RoomNode>();
                stack.Push(area);

                while (stack.Count > 0)
                {
                    var room = stack.Pop();
                    if (!seen.Add(room)) continue;
                    if (visited.Add(room)) progress = true;

                    foreach (var spot in room.Items)
                    {
                        var id = spot.Location.GlobalId;
                        if (taken.Contains(id) || !spot.Requires.All(keys.Contains) || !spot.RequiresRoom.All(visited.Contains)) continue;

                        taken.Add(id);
                        if (placement.ByGlobalId.TryGetValue(id, out var assignment)) keys.Add(assignment.Type);
                        progress = true;
                    }

                    foreach (var e in room.Edges)
                    {
                        if (e.Locked || !e.Requires.All(keys.Contains) || !e.RequiresRoom.All(visited.Contains)) continue;

                        // One-way doors are never followed inside the flood. They are only
                        // collected as exits when their target has not been visited yet.
                        if (!e.NoReturn) stack.Push(e.To);
                        else if (!visited.Contains(e.To)) exits.Add(e);
                    }
                }
            } while (progress);

            if (visited.Contains(graph.End)) return new(true, "end reached", taken.Count);
            if (exits.Count == 0) return new(false, $"stuck around {area} with {taken.Count} pickups", taken.Count);

            // The first collected exit is always taken, so the result depends on room and edge
            // order.
            var exit = exits[0];
            area = exit.To;

            // switching over to Chris: his own keys, and shared key spots can be taken again.
            if (!graph.OnlyCharacter.HasValue && exit.To.IsChris && !exit.From.IsChris)
            {
                // Claire's collected keys are dropped. Chris starts again from his own start keys
                // plus his given keys.
                keys = StartKeys(true, placement);
                // A spot is freed again only if it holds its original key type and exists for both
                // characters.
                taken.RemoveWhere(id => placement.ByGlobalId.TryGetValue(id, out var a)
                    && a.IsKey
                    && a.Type == a.Location.OriginalType
                    && a.Location.InChris
                    && a.Location.InClaire);
            }
        }

        return new(false, "too many areas", taken.Count);
    }

    /// <summary>
    /// Looks for a room that can be reached from the start, or from behind a one-way door,
    /// but does not lead back there, holding the start keys and each prefix of the key order.
    /// </summary>
    /// <returns>A description of the first such room, or null if there is none.</returns>
    public static string FindTrap(ItemGraph graph, ItemPlacementResult placement)
    {
        // the start, and every room behind a one-way door, starts a route.
        var starts = new List<RoomNode> { graph.Start };

        // Each one-way door target is added once, and the start is never added twice.
        starts.AddRange(graph.Rooms.Values.SelectMany(r => r.Edges).Where(OneWay).Select(e => e.To).Distinct().Where(r => r != graph.Start));

        var keys = StartKeys(
            graph.OnlyCharacter.HasValue
                ? graph.OnlyCharacter.Value == Character.Chris
                : graph.Start.IsChris,
            placement);

        var order = placement.KeyOrder.Select(k => k.Type).ToList();

        // Prefixes run from none of the key order up to all of it.
        for (var locks = 0; locks <= order.Count; locks++)
        {
            var have = new HashSet<int>(keys.Concat(order.Take(locks)));

            foreach (var start in starts)
            {
                var reached = Reach(start, have, null);

                foreach (var level in reached)
                {
                    // Passing the reached set lets locked doors that the far side unblocks count
                    // as open on the way back.
                    if (!Reach(level, have, reached).Contains(start)) return $"{level} is reached from {start} with {locks} keys of the key order but does not lead back";
                }
            }
        }

        return null;
    }

    /// <summary>
    /// A door is one-way unless it unblocks, or the target has an unlocked, returnable edge back to
    /// its source.
    /// </summary>
    private static bool OneWay(DoorEdge e) => e.NoReturn || (!e.Unblock && !e.To.Edges.Any(b => b.To == e.From && !b.Locked && !b.NoReturn));

    private static HashSet<RoomNode> Reach(RoomNode from, HashSet<int> have, HashSet<RoomNode> visited)
    {
        var seen = new HashSet<RoomNode>();

        // a locked door counts as open when the room behind it was already reached
        // and unblocks it from that side with the keys held.
        var stack = new Stack<RoomNode>([from]);

        while (stack.Count > 0)
        {
            var room = stack.Pop();
            if (!seen.Add(room)) continue;

            foreach (var e in room.Edges.Where(e =>
                (!e.Locked || (visited != null
                    && visited.Contains(e.To)
                    && e.To.Edges.Any(b => b.To == e.From && b.Unblock && b.Requires.All(have.Contains))))
                && !OneWay(e)
                && e.Requires.All(have.Contains)
                && e.RequiresRoom.All(x => (visited ?? seen).Contains(x)))) stack.Push(e.To);
        }

        return seen;
    }

    private static HashSet<int> StartKeys(bool chris, ItemPlacementResult placement)
    {
        // Copying keeps later additions out of the ItemPlacer sets.
        var keys = new HashSet<int>(chris ? ItemPlacer.ChrisStartKeys : ItemPlacer.ClaireStartKeys);

        foreach (var (character, type) in placement.GivenKeys)
        {
            // Any character string other than "Chris" counts as Claire.
            if ((character == "Chris") == chris) keys.Add(type);
        }

        return keys;
    }
}

/// <summary>An item type and how many of it.</summary>
/// <param name="Type">The item type.</param>
/// <param name="Count">How many units are there.</param>
public sealed record InventoryItem(int Type, int Count);
