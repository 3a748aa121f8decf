/*
 * Assigns an item type to every pickup location of a room graph so that each key the logic needs
 * can be reached before it is required, then fills the rest. Place runs PlaceKeys first: it floods
 * the graph from the current room with the keys held so far, collects the reachable locations and
 * unmet requirements, and places every copy of one missing key at reachable free spots. One-way
 * exits move the search onward and may start the Chris half. FillOthers then keeps reserved
 * originals and either shuffles the other originals or draws weapons, ammo and supplies by ratio.
 * No field is reset, so an instance serves a single Place call.
 */
using Rentador.Rando.Data;

namespace Rentador.Rando.Items;

public sealed class ItemPlacer(ItemGraph graph, ItemCatalog items, RandoSettings settings, Rng rng,
    IReadOnlyCollection<int>? startWeapons = null, StoryFlags.FlagRule? flagRule = null)
{
    /// <summary>
    /// Key types counted as held when a half starts; StartHalf seeds _have from these.
    /// </summary>
    public static readonly int[] ClaireStartKeys = [55];
    public static readonly int[] ChrisStartKeys = [];

    private readonly ItemGraph _graph = graph;
    private readonly ItemCatalog _items = items;
    private readonly RandoSettings _settings = settings;
    private readonly Rng _rng = rng;
    /// <summary>
    /// Every type that any room, door or item spot requires; IsKey counts only these as keys.
    /// </summary>
    private readonly HashSet<int> _keyTypes = [.. RequiredKeys(graph.Rooms.Values)];
    /// <summary>
    /// True when the graph covers one character; the halves are then not tracked.
    /// </summary>
    private bool Single => _graph.OnlyCharacter != null;
    /// <summary>
    /// Keys required by Chris rooms, which KeepsOriginal uses to protect shared locations.
    /// </summary>
    private readonly HashSet<int> _chrisKeys = [.. RequiredKeys(graph.Rooms.Values.Where(r => r.IsChris))];
    private readonly IReadOnlyCollection<int> _startWeapons = startWeapons ?? [];
    /// <summary>
    /// Set only by StartHalf in two-character runs; InHalf and PickLocation read it.
    /// </summary>
    private bool _chrisHalf;
    private readonly StoryFlags.FlagRule? _flagRule = flagRule;
    private readonly List<string> _log = [];
    private readonly Dictionary<int, ItemAssignment> _assigned = [];
    private readonly List<ItemAssignment> _keyOrder = [];
    /// <summary>
    /// Keys counted as obtained in the current half; StartHalf clears it.
    /// </summary>
    private readonly HashSet<int> _have = [];
    /// <summary>
    /// Rooms entered by any search so far; this set is not cleared between halves.
    /// </summary>
    private readonly HashSet<RoomNode> _visited = [];
    /// <summary>
    /// Keys granted at a half's start because no location in that half originally holds them.
    /// </summary>
    private readonly List<(string Character, int Type)> _givenKeys = [];

    public ItemPlacementResult Place()
    {
        PlaceKeys();
        FillOthers();
        return new ItemPlacementResult
        {
            ByGlobalId = _assigned,
            KeyOrder = _keyOrder,
            GivenKeys = _givenKeys,
            Log = _log
        };
    }

    /// <summary>
    /// The union of room, door and item-spot requirements, with duplicates removed.
    /// </summary>
    public static IEnumerable<int> RequiredKeys(IEnumerable<RoomNode> rooms) =>
        rooms.SelectMany(r => r.Requires.Concat(r.Edges.SelectMany(e => e.Requires))
            .Concat(r.Items.SelectMany(i => i.Requires))).Distinct();

    private bool IsKey(int type) => _keyTypes.Contains(type);

    public bool KeepsOriginal(ItemLocation l)
    {
        if (l.Priority == ItemPriority.Fixed)
        {
            return true;
        }

        // False only for a Chris-only location in a two-character run that leaves Chris out; such
        // spots stay unchanged.
        bool chrisHalfItem = Single || _settings.IncludeChris || !l.ChrisOnly;
        // False when the catalog marks the original as a key that no logic requires, so that item
        // is not moved.
        bool keepKey = _items.Get(l.OriginalType)?.IsKey != true || IsKey(l.OriginalType);
        if (!chrisHalfItem || !keepKey)
        {
            return true;
        }

        // In a two-character run that includes Chris, a location shared by both halves keeps any
        // key Chris needs.
        return !Single && _settings.IncludeChris && l.InChris && l.InClaire && _chrisKeys.Contains(l.OriginalType);
    }

    private void PlaceKeys()
    {
        RoomNode node = _graph.Start;
        StartHalf(_graph.OnlyCharacter == Character.Chris);

        // The iteration cap ends placement with an exception instead of looping without end.
        for (int iteration = 0; iteration < 10000; iteration++)
        {
            SearchResult res = Search(node);
            // Kept originals become reachable here; kept keys join _have, which can open more
            // rooms on the next search.
            foreach (ItemLocation l in res.Locations.Where(l => KeepsOriginal(l) && !_assigned.ContainsKey(l.GlobalId)))
            {
                Assign(l, l.OriginalType, IsKey(l.OriginalType));
                if (IsKey(l.OriginalType))
                {
                    _have.Add(l.OriginalType);
                }
            }
            // A group qualifies if it still lacks a key and each lacking key has a copy to place.
            // Example: keys {3,7} with 3 held qualifies when Copies(7) is 2 and is dropped when it
            // is 0.
            var missingGroups = res.Missing.Where(r => r.Keys.Any(k => !_have.Contains(k)))
                .Where(r => r.Keys.Where(k => !_have.Contains(k)).All(k => Copies(k) > 0)).ToList();

            if (missingGroups.Count == 0)
            {
                // With nothing left to place, finishing needs the end room visited; otherwise the
                // first one-way exit moves the search on.
                if (_visited.Contains(_graph.End))
                {
                    return;
                }

                DoorEdge oneWay = res.Exits.FirstOrDefault()
                    ?? throw new ItemPlacementException($"The logic is stuck after {node}: the end ({_graph.End}) cannot be reached.");
                _log.Add($"--- through {oneWay} (one way) ---");
                node = oneWay.To;
                // Crossing from a Claire room into a Chris room starts the Chris half, or ends
                // placement when Chris is excluded.
                if (!Single && oneWay.To.IsChris && !oneWay.From.IsChris)
                {
                    if (!_settings.IncludeChris)
                    {
                        return;
                    }

                    StartHalf(chris: true);
                }
                continue;
            }
            // After the shuffle, door groups sort before room and spot groups, then groups with
            // fewer keys; the sort is stable, so ties keep the shuffled order.
            int pick = _rng.Shuffle(missingGroups).OrderBy(x => !x.IsDoor ? 1 : 0).ThenBy(x => x.Keys.Length)
                .First().Keys.First(x => !_have.Contains(x));
            int copies = Copies(pick);
            // Each copy goes to its own reachable free location and is logged in placement order.
            for (int c = 0; c < copies; c++)
            {
                ItemLocation target = PickLocation(res.Locations, pick)
                    ?? throw new ItemPlacementException($"No free pickup for {_items.NameOf(pick)} near {node} (try another seed).");
                Assign(target, pick, true);
                _keyOrder.Add(_assigned[target.GlobalId]);
                _log.Add($"{_items.NameOf(pick)} -> {target}");
            }
            // The key counts as held only after all its copies are placed, so the next search can
            // pass it.
            _have.Add(pick);
        }
        throw new ItemPlacementException("Key item placement did not finish.");
    }

    private void StartHalf(bool chris)
    {
        _have.Clear();
        foreach (int start in chris ? ChrisStartKeys : ClaireStartKeys)
        {
            _have.Add(start);
        }
        if (Single)
        {
            return;
        }

        // Must be set before the InHalf call below, which reads it.
        _chrisHalf = chris;
        IEnumerable<int> halfKeys = RequiredKeys(_graph.Rooms.Values.Where(r => r.IsChris == chris));

        // Required keys that no location in this half originally holds, and that are not held, are
        // granted in ascending order.
        HashSet<int> available = [.. _graph.Locations.Where(InHalf).Select(l => l.OriginalType)];
        foreach (int type in halfKeys.Where(k => !available.Contains(k) && !_have.Contains(k)).Order())
        {
            _have.Add(type);
            _givenKeys.Add((chris ? "Chris" : "Claire", type));
        }
    }

    /// <summary>
    /// The Claire half uses Claire locations; the Chris half uses Chris-only ones plus shared ones
    /// that keep their original.
    /// </summary>
    private bool InHalf(ItemLocation l) =>
        Single || (!_chrisHalf ? l.InClaire : l.ChrisOnly || (l.InChris && KeepsOriginal(l)));

    /// <summary>How many copies of a key item exist in the current half.</summary>
    private int Copies(int type)
    {
        bool FreePlacement(ItemLocation l) => l.OriginalType == type && InHalf(l) && !KeepsOriginal(l);

        // Counts locations in this half whose original is this type and that may be reassigned.
        int free = _graph.Locations.Count(FreePlacement);
        if (Single)
        {
            // With one character, at least the game's copy count (minimum 1) minus the copies kept
            // in place. Example: 3 copies, 1 kept, 0 free gives max(0, 3 - 1) = 2.
            int inOriginalPosition = _graph.Locations.Count(l => l.OriginalType == type && KeepsOriginal(l));
            free = Math.Max(free, Math.Max(_graph.GameCopies.GetValueOrDefault(type), 1) - inOriginalPosition);
        }

        return free;
    }

    private ItemLocation? PickLocation(IEnumerable<ItemLocation> reachable, int key)
    {
        // Free means unassigned and not reserved; in the Chris half only Chris-only locations
        // qualify.
        var free = reachable.Where(l => !_assigned.ContainsKey(l.GlobalId) && !KeepsOriginal(l) &&
            (!_chrisHalf || l.ChrisOnly)).ToList();
        StoryFlags.FlagRule? rule = _flagRule;
        // The flag rule narrows to its own locations and removes avoided ones, but neither step
        // may leave the list empty.
        if (rule?.Keys.Contains(key) == true)
        {
            var flagSpot = free.Where(l => rule.Locations.Contains(l.GlobalId)).ToList();
            if (flagSpot is { Count: > 0 })
            {
                free = flagSpot;
            }
        }

        if (_flagRule?.Avoid.TryGetValue(key, out IReadOnlySet<int>? avoid) == true)
        {
            var soft = free.Where(l => !avoid.Contains(l.GlobalId)).ToList();
            if (soft is { Count: > 0 })
            {
                free = soft;
            }
        }

        // Normal spots, or also Hidden ones when hidden key items are on, are preferred; otherwise
        // any free spot is used. Null makes the caller throw.
        var preferred = free.Where(l => l.Priority == ItemPriority.Normal ||
            (_settings.HiddenKeyItems && l.Priority == ItemPriority.Hidden)).ToList();
        List<ItemLocation> pool = preferred.Count > 0 ? preferred : free;
        return pool.Count > 0 ? _rng.NextOf(pool) : null;
    }

    private void Assign(ItemLocation location, int type, bool isKey) =>
        _assigned[location.GlobalId] = new ItemAssignment(location, type, isKey);

    /// <summary>
    /// Walks the unlocked doors from a room, repeating the pass until no new room is visited.
    /// Stops at doors that need an unknown key (stored in the result).
    /// </summary>
    private SearchResult Search(RoomNode start)
    {
        SearchResult res;
        // Passes repeat because spots and doors can require rooms that the same pass enters later;
        // only the last pass's result is returned.
        do
        {
            int before = _visited.Count;
            res = new SearchResult();
            HashSet<ItemLocation> locations = [];
            // Per-pass guard against pushing loops, separate from the lasting _visited set.
            HashSet<RoomNode> visitedPass = [];
            Stack<RoomNode> stack = new();
            stack.Push(start);
            while (stack.Count > 0)
            {
                RoomNode node = stack.Pop();
                if (visitedPass.Add(node))
                {
                    if (node.Requires.Any(k => !_have.Contains(k)))
                    {
                        // Missing can hold the same requirement more than once, which makes that
                        // requirement more likely to be picked. The room is not entered yet.
                        res.Missing.Add(new Requirement(node.Requires, IsDoor: false));
                        continue;
                    }
                    _visited.Add(node);
                    foreach (ItemSpot spot in node.Items)
                    {
                        // Spots whose required rooms are not yet visited are skipped without being
                        // recorded as missing.
                        if (spot.RequiresRoom.All(_visited.Contains))
                        {
                            if (spot.Requires.All(_have.Contains))
                            {
                                if (locations.Add(spot.Location))
                                {
                                    res.Locations.Add(spot.Location);
                                }
                            }
                            else
                            {
                                res.Missing.Add(new Requirement(spot.Requires, IsDoor: false));
                            }
                        }
                    }
                    foreach (DoorEdge edge in node.Edges)
                    {
                        // Locked doors and doors whose required rooms are not visited are not
                        // followed.
                        if (edge.Locked || !edge.RequiresRoom.All(_visited.Contains))
                        {
                            continue;
                        }
                        if (edge.Requires.Any(k => !_have.Contains(k)))
                        {
                            res.Missing.Add(new Requirement(edge.Requires, IsDoor: true));
                        }
                        else if (edge.NoReturn)
                        {
                            // One-way doors are not walked; they become exits while their target
                            // is unvisited.
                            if (!_visited.Contains(edge.To) && !res.Exits.Contains(edge))
                            {
                                res.Exits.Add(edge);
                            }
                        }
                        else
                        {
                            stack.Push(edge.To);
                        }
                    }
                }
            }
            // A pass that enters no new room ends the search.
            if (_visited.Count == before)
            {
                break;
            }
        } while (true);
        return res;
    }

    private void FillOthers()
    {
        List<ItemLocation> free = _graph.Locations.Where(l => !_assigned.ContainsKey(l.GlobalId)).ToList();
        // Reserved locations get their own original; only the others are filled.
        List<ItemLocation> reserved = [.. free.Where(KeepsOriginal)];
        foreach (ItemLocation l in reserved)
        {
            Assign(l, l.OriginalType, IsKey(l.OriginalType));
        }
        free = free.Except(reserved).ToList();

        if (_settings.ItemMode == ItemMode.Shuffle)
        {
            FillShuffled(free);
            return;
        }
        FillCustom(free);
    }

    private void FillShuffled(List<ItemLocation> free)
    {
        // The pool is the non-key originals of all non-reserved locations; any location left over
        // after the pool runs out gets type 21.
        List<int> types = _graph.Locations.Where(l => !KeepsOriginal(l)).Select(l => l.OriginalType).Where(t => !IsKey(t)).ToList();
        List<int> pool = _rng.Shuffle(types); // no logic references these, any assignment is safe
        foreach ((ItemLocation l, int i) in _rng.Shuffle(free).Select((l, i) => (l, i)))
        {
            Assign(l, i < pool.Count ? pool[i] : 21, false);
        }
    }

    private void FillCustom(List<ItemLocation> free)
    {
        // Normal locations are dequeued first, so weapons land there before lower-priority spots.
        Queue<ItemLocation> queue = new(_rng.Shuffle(free.Where(l => l.Priority == ItemPriority.Normal))
            .Concat(_rng.Shuffle(free.Where(l => l.Priority != ItemPriority.Normal))));

        // Real weapons only, limited to the settings list when it is not empty, and never a
        // starting weapon.
        List<int> weapons = _items.Items.Where(i => i.IsWeapon && i.WeaponKind != null && i.WeaponKind != "none")
            .Select(i => i.Id).Where(id => _settings.Weapons.Length == 0 || _settings.Weapons.Contains(id))
            .Where(id => !_startWeapons.Contains(id)).ToList();
        List<int> ammo = [.. _startWeapons.SelectMany(w => _items.Get(w)?.Ammo ?? [])];
        // Weapons left over when the locations run out are not placed.
        foreach (int wType in _rng.Shuffle(weapons))
        {
            if (queue.Count == 0)
            {
                break;
            }
            Assign(queue.Dequeue(), wType, false);
            // Each placed weapon adds its ammo types, so ammo is drawn only for weapons present.
            ammo.AddRange(_items.Get(wType)!.Ammo);
        }

        ammo = [.. ammo.Distinct().Order()];
        List<(int Ratio, (int Type, double Weight)[] Set)> choices =
        [
            (Ratio: _settings.RatioAmmo, ammo.Select(t => (t, 1.0)).ToArray()),
            (Ratio: _settings.RatioHealth, [(21, 0.5), (22, 0.15), (23, 0.25), (20, 0.1)]),
            (Ratio: _settings.RatioInkRibbons, [(31, 1.0)]),
            (Ratio: _settings.RatioGunpowder, ammo.Contains(18) ? [(35, 1.0)] : [])
        ];
        // Categories with a zero ratio or an empty set are dropped.
        List<((int Type, double Weight)[] Set, double Weight)> pools =
            [.. choices.Where(t => t.Ratio > 0 && t.Set.Length > 0).Select(t => (t.Set, (double)t.Ratio))];
        if (pools.Count == 0)
        {
            throw new ItemPlacementException("No item ratios are set.");
        }

        // Two-stage draw: a category weighted by its ratio, then a type weighted within that set.
        while (queue.Count > 0)
        {
            (int Type, double Weight)[] set = _rng.NextWeighted(pools);
            Assign(queue.Dequeue(), _rng.NextWeighted(set), false);
        }
    }

    /// <summary>
    /// All listed keys are needed; door requirements are chosen before the others.
    /// </summary>
    private sealed record Requirement(int[] Keys, bool IsDoor);

    private sealed class SearchResult
    {
        public List<ItemLocation> Locations { get; } = [];
        public List<Requirement> Missing { get; } = [];
        public List<DoorEdge> Exits { get; } = [];
    }
}
