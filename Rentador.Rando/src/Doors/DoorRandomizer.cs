using Rentador.Rando.Data;

namespace Rentador.Rando.Doors;

/// Builds a door randomization from the map's own door lists.
///
/// Rooms that must stay together are first joined into groups. The run is
/// split into up to MaxSegments segments at one-way bridge doors. Each segment
/// takes a share of the free groups and its doors are linked anew, so that
/// every part of it can be reached from its entry and its exit is reached
/// last.
public sealed class DoorRandomizer(RandoData data, ISet<string> saveRooms, RandoSettings settings)
{
    public const string StartRoom = "1000";
    /// The room a run as Chris begins in.
    public const string ChrisStartRoom = "8180";
    public const int StartEntrance = 0;
    public const string CellRoom = "1000";
    public const string SwitchRoom = "70A0";
    /// How many segments to use at most; a seed may have fewer, never fewer
    /// than one.
    public const int MaxSegments = 4;
    /// The largest segment size; at this size every free group is used.
    public const int MaxSize = 8;

    private readonly RandoData _data = data;
    private readonly ISet<string> _saveRooms = saveRooms;
    private readonly int _segments = Math.Clamp(settings.DoorSegments, 1, MaxSegments);
    private readonly int _size = Math.Clamp(settings.DoorSegmentSize, 1, MaxSize);
    private readonly Character _character = settings.DoorCharacter;
    // Rooms left out of the door graph: for Chris, the start room and the
    // switch room.
    private readonly HashSet<string> _skipped = settings.DoorCharacter is Character.Chris
        ? [StartRoom, SwitchRoom]
        : [];

    /// Why the last Make gave up.
    public string? LastFailure { get; private set; }

    private DoorPlan? Fail(string why)
    {
        LastFailure = why;
        return null;
    }

    /// The last room of the path, as the map names it.
    public string EndRoom { get; } =
        data.Map.BeginEndRooms.First(x => x.DoorRando == true).End;

    /// The room the door randomisation starts in for a character.
    public static string StartOf(Character character) => character is Character.Chris
        ? ChrisStartRoom
        : StartRoom;

    /// <summary>
    /// Index is the door's position in the room's full door list, counted before filtering, so it
    /// still matches the map.
    /// </summary>
    public IReadOnlyList<DoorStub> AllStubs() => _data.Map.Rooms
        .SelectMany(kv => (kv.Value.Doors ?? [])
            .Select((d, i) => (d, i))
            .Where(x => x.d.DoorRando != false && x.d.Target != null && _data.Map.Rooms.ContainsKey(x.d.Target))
            .Select(x => new DoorStub { Room = kv.Key, Index = x.i, Raw = x.d }))
        .ToList();

    /// <summary>
    /// A null lock, "none" and "unblock" do not count as locks, in any letter case.
    /// </summary>
    public static bool IsLocked(MapRoomDoor door) => door.Lock != null &&
        !door.Lock.Equals("none", StringComparison.OrdinalIgnoreCase) &&
        !door.Lock.Equals("unblock", StringComparison.OrdinalIgnoreCase);

    public static bool IsUnblock(MapRoomDoor door) =>
        string.Equals(door.Lock, "unblock", StringComparison.OrdinalIgnoreCase);

    private bool HasCategory(string room, string category) => _data.Map.Rooms[room].DoorRando?
        .Any(d => string.Equals(d.Category, category, StringComparison.OrdinalIgnoreCase)) == true;

    /// <summary>
    /// &amp;&amp; binds tighter than ||: the cell room is excluded only for Chris, while "exclude"
    /// rooms are excluded for everyone.
    /// </summary>
    private bool Excluded(string room) => room == CellRoom && _character is Character.Chris
        || HasCategory(room, "exclude");

    private static bool Sticky(DoorStub s) =>
        s.Raw.Randomize == false || s.Raw.RequiresRoom is { Length: > 0 };

    private static bool Special(DoorStub s) =>
        Sticky(s) || s.Raw.NoReturn || s.Raw.IsBridgeEdge
        || s.Raw.Lock != null || s.Raw.Condition != null || s.Fixed;

    /// Which rooms must stay together: rooms joined by a door that is not
    /// randomized or by a room requirement share a group. Returns each room's
    /// group number.
    public Dictionary<string, int> Groups(IReadOnlyList<DoorStub> stubs)
    {
        var rooms = _data.Map.Rooms.Keys.Where(r => !_skipped.Contains(r)).Order(StringComparer.Ordinal).ToList();
        var parent = rooms.ToDictionary(r => r, r => r, StringComparer.Ordinal);

        // Path compression: every room on the path is pointed straight at the root.
        string Find(string r) => parent[r] == r ? r : parent[r] = Find(parent[r]);
        // Rooms outside the graph, whether skipped or unknown, are ignored and never joined.
        void Union(string a, string b) { if (parent.ContainsKey(a) && parent.ContainsKey(b)) parent[Find(a)] = Find(b); }
        foreach (var s in stubs.Where(Sticky))
        {
            Union(s.Room, s.OriginalTarget);
            foreach (var r in s.Raw.RequiresRoom ?? [])
                Union(s.Room, r);
        }

        foreach (var (room, map) in _data.Map.Rooms)
        {
            foreach (var r in map.RequiresRoom ?? [])
                Union(room, r);
            foreach (var item in (map.Items ?? []).Where(i => i.DoorRando != false))
                foreach (var r in item.RequiresRoom ?? [])
                    Union(room, r);
        }

        // Group numbers run from 0 in the ordinal order of the first room of each group, so the
        // same map always gets the same numbers.
        var index = rooms.Select(Find).Distinct().Select((root, i) => (root, i)).ToDictionary(x => x.root, x => x.i);
        return rooms.ToDictionary(r => r, r => index[Find(r)], StringComparer.Ordinal);
    }

    public DoorPlan? Make(Rng rng)
    {
        LastFailure = null;
        var stubs = AllStubs().Where(s => !_skipped.Contains(s.Room)).ToList();
        var groupOf = Groups(stubs);
        var members = groupOf.GroupBy(x => x.Value).ToDictionary(g => g.Key, g => g.Select(x => x.Key).Order(StringComparer.Ordinal).ToList());
        var start = StartOf(_character);
        var startGroup = groupOf[start];
        var endGroup = groupOf[EndRoom];
        var segmentRooms = groupOf.Keys.Where(r => HasCategory(r, "segment")).Order(StringComparer.Ordinal).ToList();

        // A segment room with a one-way bridge door splits its group in two:
        // the rooms reached from it without that door, and the rest. The
        // bridge counts only where its target lies in the rest.
        var bridges = new List<Bridge>();
        foreach (var room in segmentRooms)
        {
            if (stubs.FirstOrDefault(s => s.Room == room && s.Raw.IsBridgeEdge && s.Raw.NoReturn) is not { } door
                || _skipped.Contains(door.OriginalTarget)
                || groupOf[room] == startGroup || groupOf[room] == endGroup)
                continue;
            var group = members[groupOf[room]];
            var before = new HashSet<string>(StringComparer.Ordinal);
            var open = new Stack<string>([room]);
            while (open.Count > 0)
            {
                var r = open.Pop();
                if (!before.Add(r))
                    continue;
                foreach (var s in stubs.Where(s => Sticky(s) && (s.Room == r || s.OriginalTarget == r)))
                {
                    var other = s.Room == r ? s.OriginalTarget : s.Room;
                    // The bridge door and its reverse are not walked, so before holds only the
                    // rooms reached without the bridge.
                    if (s.Room == room && s.OriginalTarget == door.OriginalTarget
                        || s.Room == door.OriginalTarget && s.OriginalTarget == room)
                        continue;
                    if (group.Contains(other))
                        open.Push(other);
                }
            }
            var after = group.Where(r => !before.Contains(r)).ToList();
            // If the bridge target can also be reached without the bridge, the group does not
            // split and no bridge is recorded.
            if (after.Contains(door.OriginalTarget))
                bridges.Add(new Bridge(room, door, [.. before.Order(StringComparer.Ordinal)], after));
        }

        // Each extra segment needs its own bridge, so with no bridges there is one segment; with
        // two bridges and four segments asked for, three are used.
        var count = Math.Min(_segments, bridges.Count + 1);
        // The shuffled order of the chosen bridges fixes the segment order: edges[i] closes
        // segment i and its door target opens segment i + 1.
        var edges = rng.Shuffle(bridges).Take(count - 1).ToList();
        var reserved = new HashSet<int> { startGroup, endGroup };
        // These groups are placed through the before and after lists of the segments, never dealt
        // out as free groups.
        reserved.UnionWith(segmentRooms.Select(r => groupOf[r]));
        // A group is free when it is not reserved, has a room that is not
        // excluded, and none of its fixed doors leads out of it.
        var free = members.Keys.Order()
            .Where(g => !reserved.Contains(g))
            .Where(g => members[g].Any(r => !Excluded(r)))
            .Where(g => !stubs.Any(s => s.Fixed && groupOf[s.Room] == g
                && (!groupOf.TryGetValue(s.OriginalTarget, out var b) || b != g)))
            .ToList();

        // Groups with a save room, in random order; those whose save room has
        // at least two plain doors come first.
        var saveGroups = rng.Shuffle(free.Where(g => members[g].Any(_saveRooms.Contains)))
            .OrderBy(g => members[g].Any(r => _saveRooms.Contains(r)
                && stubs.Count(s => s.Room == r && !Special(s) && !Excluded(s.OriginalTarget)
                    && !stubs.Any(b => b.Room == s.OriginalTarget && b.OriginalTarget == r && Special(b))) >= 2) ? 0 : 1)
            .ToList();
        var otherGroups = rng.Shuffle(free.Where(g => !members[g].Any(_saveRooms.Contains)));

        // A smaller segment size keeps fewer of the free groups.
        if (_size < MaxSize)
        {
            // Each segment keeps one save group, plus a share of the rest that grows with the
            // size. With 10 save groups, 2 segments and size 4: 2 + 8 * 3 / 7 = 5, using integer
            // division.
            var saveCount = Math.Min(saveGroups.Count, count + Math.Max(0, saveGroups.Count - count) * (_size - 1) / 7);
            saveGroups = saveGroups.Take(saveCount).ToList();
            // With 10 other groups and size 4, 10 * 4 / 8 = 5 are kept; at size 1, fewer than 8
            // groups leaves none.
            otherGroups = otherGroups.Take(otherGroups.Count * _size / 8).ToList();
        }

        // The groups are dealt round-robin to the segments.
        var takes = Enumerable.Range(0, count).Select(_ => new List<int>()).ToArray();
        {
            var part = 0;
            // Save groups are dealt first, so every segment gets one when there are at least as
            // many save groups as segments. Five save groups over three segments give 2, 2 and 1.
            foreach (var g in saveGroups.Concat(otherGroups))
            {
                takes[part].Add(g);
                part = (part + 1) % count;
            }
        }

        var links = new Dictionary<DoorStub, DoorLink>();
        var segments = new List<DoorSegment>();
        for (var i = 0; i < count; i++)
        {
            var entry = i == 0 ? start : edges[i - 1].Door.OriginalTarget;
            var before = i == 0 ? members[startGroup] : edges[i - 1].After;
            var after = i == count - 1 ? members[endGroup] : edges[i].Before;
            var last = i == count - 1 ? EndRoom : edges[i].Room;
            var take = takes[i];
            for (var pass = 0; ; pass++)
            {
                var rooms = before.Concat(take.SelectMany(g => members[g])).Concat(after).ToList();
                var grown = GrowSegment(i, entry, rooms, after.ToHashSet(StringComparer.Ordinal),
                    stubs, i < count - 1 ? edges[i].Door : null, links, rng);
                if (grown.Failure is { } why)
                    return Fail($"segment {i}: {why}");
                if (grown.Stranded.Count == 0)
                {
                    segments.Add(new DoorSegment(entry, last, rooms));
                    break;
                }
                // The groups of the stranded rooms are dropped from the
                // segment and it is grown again; only groups the segment
                // took may be dropped.
                var drop = grown.Stranded.Select(g => groupOf[g]).ToHashSet();
                // Stranded rooms in the before or after lists belong to reserved groups and cannot
                // be dropped, so the segment fails. The 100-pass limit also ends the loop.
                if (!drop.IsSubsetOf(take) || pass == 100)
                    return Fail($"segment {i}: rooms {string.Join(" ", grown.Stranded.Order(StringComparer.Ordinal))} cannot be joined");
                // Links are shared by all segments, so only this segment's links are cleared
                // before it is grown again.
                foreach (var l in links.Where(l => rooms.Contains(l.Key.Room)).Select(l => l.Key).ToList())
                    links.Remove(l);
                take = take.Where(g => !drop.Contains(g)).ToList();
            }
        }

        return new DoorPlan
        {
            Character = _character,
            StartRoom = start,
            StartEntrance = StartEntrance,
            EndRoom = EndRoom,
            Links = links,
            Segments = segments,
        };
    }

    private GrowResult GrowSegment(int segIndex, string entry, List<string> segment, HashSet<string> exitRooms,
        IReadOnlyList<DoorStub> stubs, DoorStub? bridgeDoor, Dictionary<DoorStub, DoorLink> links, Rng rng)
    {
        var inSegment = segment.ToHashSet(StringComparer.Ordinal);
        var segStubs = stubs.Where(s => inSegment.Contains(s.Room)).ToList();

        void Link(DoorStub a, DoorStub b)
        {
            // Links always go both ways. Each door leads to the other's room at the other's
            // arrival.
            links[a] = new DoorLink(a, b.Room, b.Arrival, b);
            links[b] = new DoorLink(b, a.Room, a.Arrival, a);
        }
        // A stranded door leads back into its own room and has no partner.
        void Strand(DoorStub s) => links[s] = new DoorLink(s, s.Room, s.Arrival, null);

        bool Pinned(DoorStub s) =>
            Special(s) || Excluded(s.Room) || Excluded(s.OriginalTarget) || inSegment.Contains(s.OriginalTarget);
        bool KeepsLink(DoorStub s) =>
            s != bridgeDoor && Pinned(s) && inSegment.Contains(s.OriginalTarget);

        // Room pairs joined by a door that keeps its vanilla link, both ways.
        var pairs = new HashSet<(string, string)>();
        foreach (var s in segStubs.Where(KeepsLink))
        {
            pairs.Add((s.Room, s.OriginalTarget));
            pairs.Add((s.OriginalTarget, s.Room));
        }

        var kept = new HashSet<DoorStub>();
        var deferred = new List<DoorStub>();
        // A door whose vanilla pair lies inside the segment keeps it. A plain door leading out is
        // deferred for relinking. Other doors leading out are stranded, unless they are fixed,
        // which fails the segment.
        foreach (var s in segStubs)
        {
            if (ReferenceEquals(s, bridgeDoor))
                continue;
            if (pairs.Contains((s.Room, s.OriginalTarget)))
                kept.Add(s);
            else if (!Pinned(s))
                deferred.Add(s);
            else if (s.Fixed)
                return new GrowResult($"{s} cannot be redirected", []);
            else
                Strand(s);
        }

        // A kept two-way door can be walked unless it is locked. If its reverse door is an unblock
        // door, it can be walked only when it is an unblock door itself.
        bool Walkable(DoorStub s) => !s.Raw.NoReturn && !IsLocked(s.Raw) && kept.Contains(s) &&
            (IsUnblock(s.Raw) || !kept.Any(b => b.Room == s.OriginalTarget && b.OriginalTarget == s.Room && IsUnblock(b.Raw)));

        bool JoinedBothWays(string a, string b) =>
            kept.Any(s => s.Room == a && s.OriginalTarget == b && IsPlain(s)) &&
            kept.Any(s => s.Room == b && s.OriginalTarget == a && IsPlain(s));

        // Rooms joined both ways by plain kept doors form one block.
        var block = new Dictionary<string, int>();
        var nextBlock = 0;
        foreach (var r in segment)
        {
            if (block.ContainsKey(r))
                continue;
            var pending = new Stack<string>([r]);
            while (pending.Count > 0)
            {
                var current = pending.Pop();
                // A room keeps the first block that reaches it.
                if (block.TryAdd(current, nextBlock))
                    foreach (var s in kept.Where(s => s.Room == current && JoinedBothWays(current, s.OriginalTarget)))
                        pending.Push(s.OriginalTarget);
            }
            nextBlock++;
        }
        var exitBlocks = exitRooms.Select(r => block[r]).ToHashSet();
        if (exitBlocks.Contains(block[entry]))
            return new GrowResult("the entry is joined to the exit", []);
        // Deferred doors in exit blocks are saved for linking the exit last. Only the rest build
        // the segment.
        var free = deferred.Where(s => exitBlocks.Contains(block[s.Room])).ToList();
        var segFree = deferred.Except(free).ToList();

        var connected = new HashSet<int>();
        var depth = new Dictionary<int, int>();
        var joined = new List<int>();
        var open = new List<DoorStub>();
        // Only blocks with a free door can be joined by a link. Other blocks are reached only
        // through kept doors.
        var unconnected = Enumerable.Range(0, nextBlock).Where(b => !exitBlocks.Contains(b)).Where(b => segFree.Any(s => block[s.Room] == b)).ToHashSet();
        var forward = segment.ToDictionary(r => r, r => kept.Where(s => s.Room == r && Walkable(s)).ToList());

        bool Usable(DoorStub s) => !links.ContainsKey(s) && s.Requires.Length == 0;

        // Marks a block and everything reached from it through kept doors as
        // connected, and opens their free doors.
        void Connect(int b, int d)
        {
            var pending = new Stack<(int, int)>([(b, d)]);
            while (pending.Count > 0)
            {
                var (current, currentDepth) = pending.Pop();
                if (!connected.Add(current))
                    continue;
                // Depth comes from the path that first reaches a block, which need not be the
                // shortest.
                depth[current] = currentDepth;
                unconnected.Remove(current);
                // Exit blocks open no doors, so the exit is never reached early.
                if (!exitBlocks.Contains(current))
                    open.AddRange(segFree.Where(s => block[s.Room] == current && !links.ContainsKey(s) && !open.Contains(s)));
                foreach (var s in block.Where(x => x.Value == current).SelectMany(x => forward[x.Key]))
                    if (s.Requires.Length == 0 && !connected.Contains(block[s.OriginalTarget]))
                        pending.Push((block[s.OriginalTarget], currentDepth + 1));
            }
        }
        void Join(DoorStub a, DoorStub b)
        {
            Link(a, b);
            open.Remove(a);
            open.Remove(b);
            if (!connected.Contains(block[b.Room]))
            {
                joined.Add(block[b.Room]);
                Connect(block[b.Room], depth[block[a.Room]] + 1);
            }
        }

        Connect(block[entry], 0);

        // A save room is joined on first, from the entry room where it can be.
        var saves = segFree.Where(s => _saveRooms.Contains(s.Room) && !connected.Contains(block[s.Room]) && s.Requires.Length == 0
            && segFree.Count(o => block[o.Room] == block[s.Room]) >= 2).ToList();
        var starts = open.Where(s => s.Requires.Length == 0).ToList();
        var entryRoute = starts.Where(s => s.Room == entry).ToList();
        // When the entry room has no free door, any open door without requirements is used.
        if (entryRoute.Count == 0)
            entryRoute = starts;
        if (saves.Count != 0 && entryRoute.Count != 0)
            Join(rng.NextOf(entryRoute), rng.NextOf(saves));
        else if (segIndex == 0)
            return new GrowResult("no save room for the start", []);

        while (unconnected.Count != 0)
        {
            // With no door open, the walk goes on through a kept door that has requirements.
            // Connect does not follow those doors.
            if (open.Count == 0)
            {
                var reachable = connected
                    .SelectMany(b => block.Where(x => x.Value == b))
                    .SelectMany(x => forward[x.Key])
                    .Where(s => !connected.Contains(block[s.OriginalTarget]))
                    .Select(s => (Block: block[s.OriginalTarget], Depth: depth[block[s.Room]] + 1))
                    .Where(x => !exitBlocks.Contains(x.Block))
                    .Distinct().Order().ToList();
                if (reachable.Count == 0)
                    return new GrowResult(null, block.Where(x => unconnected.Contains(x.Value)).Select(x => x.Key).ToHashSet());
                var (next, nextDepth) = rng.NextOf(reachable);
                Connect(next, nextDepth);
            }
            else
            {
                var unrestricted = open.Where(s => s.Requires.Length == 0).ToList();
                // Doors without requirements are preferred, decided by NextProbability(70).
                var leaf = unrestricted.Count != 0 && rng.NextProbability(70) ? rng.NextOf(unrestricted) : rng.NextOf(open);
                var targets = unconnected.Order().ToList();
                // With only one door left open, the next block must have a
                // door to go on from.
                var pool = open.Count - 1 != 0
                    ? targets
                    : targets.Where(b => segFree.Count(s => block[s.Room] == b) >= 2);
                var candidates = pool.Where(b => segFree.Any(s => block[s.Room] == b && Usable(s))).ToList();
                if (candidates.Count == 0)
                    break;
                var target = rng.NextOf(candidates);
                var door = rng.NextOf(segFree.Where(s => block[s.Room] == target && Usable(s)).ToList());
                Join(leaf, door);
            }
        }

        // Blocks still reachable through kept doors with requirements are
        // connected as well.
        while (true)
        {
            var joinable = connected
                .SelectMany(b => block.Where(x => x.Value == b))
                .SelectMany(x => forward[x.Key])
                .Where(s => !connected.Contains(block[s.OriginalTarget]) && !exitBlocks.Contains(block[s.OriginalTarget]))
                .Select(s => (Block: block[s.OriginalTarget], Depth: depth[block[s.Room]] + 1))
                .Distinct().Order().ToList();
            if (joinable.Count == 0)
                break;
            // The lowest entry is taken, not a random one, so this step uses no randomness.
            Connect(joinable[0].Block, joinable[0].Depth);
        }

        var unreached = block.Where(x => !connected.Contains(x.Value) && !exitBlocks.Contains(x.Value)).Select(x => x.Key).ToHashSet();

        if (!exitBlocks.Any(connected.Contains))
        {
            // The exit is linked from one of the deepest open doors.
            var exitDoors = free.Where(s => s.Requires.Length == 0).ToList();
            if (exitDoors.Count == 0)
                return new GrowResult("the exit has no free door", []);
            if (open.Count == 0)
            {
                // The last joined block with only one free door is a dead end and is returned to
                // be dropped. If there is none, the exit rooms are returned, and since they are
                // reserved, Make fails.
                var leaf = joined.LastOrDefault(b => segFree.Count(s => block[s.Room] == b) == 1, -1);
                return new GrowResult(null, leaf < 0 ? exitRooms : block.Where(x => x.Value == leaf).Select(x => x.Key).ToHashSet());
            }
            var deepest = open.Max(s => depth[block[s.Room]]);
            var deepDoor = rng.NextOf([.. open.Where(s => depth[block[s.Room]] == deepest)]);
            var exitDoor = rng.NextOf(exitDoors);
            Link(deepDoor, exitDoor);
            open.Remove(deepDoor);
        }

        foreach (var s in free.Where(s => !links.ContainsKey(s)))
            Strand(s);

        // Links made so far stay in place. Make clears them before it grows the segment again.
        if (unreached.Count != 0)
            return new GrowResult(null, unreached);

        // Leftover doors are paired at random with a door of another room.
        var orphans = rng.Shuffle(segFree.Where(s => !links.ContainsKey(s)));
        while (orphans.Count > 0)
        {
            var s = orphans[0];
            orphans.RemoveAt(0);
            // A door is paired only with a door in another room. A door left with no such partner
            // is stranded.
            var i = orphans.FindIndex(o => o.Room != s.Room);
            if (i < 0)
                Strand(s);
            else
            {
                Link(s, orphans[i]);
                orphans.RemoveAt(i);
            }
        }
        return new GrowResult(null, []);
    }

    // A two-way door without lock, unblock or requirements.
    internal static bool IsPlain(DoorStub s) => !s.Raw.NoReturn && !IsLocked(s.Raw) && !IsUnblock(s.Raw) && s.Requires.Length == 0;

    private sealed record Bridge(string Room, DoorStub Door, List<string> Before, List<string> After);
    private sealed record GrowResult(string? Failure, HashSet<string> Stranded);
}
