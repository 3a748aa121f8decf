using System.Runtime.CompilerServices;
using Rentador.Formats;
using Rentador.Formats.Script;
using Rentador.Rando.Data;

namespace Rentador.Rando.Items;

// Story flags have to follow what they unlock. When key items are shuffled, the script checks on a
// pickup's flag are moved to the flag of wherever that item now lies, and pickup flag sets that no
// longer mean anything are removed.
public static class StoryFlags {
    // pickups whose flag is not found by the room's own pickup opcodes: (room, item id) -> flag
    private static readonly Dictionary<(string, int), int> ScriptedPickupFlags = new()
    {
        [("3070", 0xFE)] = 0x12,
    };

    /// <summary>
    /// The table is keyed weakly by archive, so the scan is dropped along with the archive. Lazy
    /// makes the scan run once even when callers race.
    /// </summary>
    private static readonly ConditionalWeakTable<RoomArchive, Lazy<Dictionary<int, HashSet<(int Stage, int Room)>>>> StartChecks = new();

    // the items each room checks at the start of its first procedure (opcode 0x11), with the rooms doing so
    private static Dictionary<int, HashSet<(int Stage, int Room)>> CarriedAtStart(RoomArchive archive) => StartChecks.GetValue(archive, static a => new Lazy<Dictionary<int, HashSet<(int, int)>>>(() =>
    {
        // Parallel.ForEach adds from many threads at once, so the bag must be concurrent.
        var found = new System.Collections.Concurrent.ConcurrentBag<(int Global, int Stage, int Room)>();
        Parallel.ForEach(RoomTable.All, id =>
        {
            foreach (var c in a.ReadRoom(id).ReadOpcodes().Where(o => o.Procedure == 0 && o.Opcode == 0x11 && o.Length >= 2))
            {
                // Byte 1 is the checked item's global id. The length filter guarantees that byte
                // exists.
                found.Add((c.Bytes.Span[1], id.Stage, id.Room));
            }
        });
        return found.GroupBy(f => f.Global).ToDictionary(g => g.Key, g => g.Select(f => (f.Stage, f.Room)).ToHashSet());
    })).Value;

    // Keys: key items whose flag is checked in a room none of their listings lie in (0x56 always).
    // Locations: spots that have a pickup flag.
    // Avoid: for each key item checked when a room starts, the spots listed in those rooms.
    public static FlagRule Rule(RoomArchive archive, RandoData data, RandoSettings settings)
    {
        var uses = PickupFlags.Uses(archive);
        var spots = Spots(uses, data, settings);
        // When several spots share a flag, only the first one found is used.
        var byFlag = spots.Values.Where(s => s.Flag != null).GroupBy(s => s.Flag!.Value)
            .ToDictionary(g => g.Key, g => g.First());

        // 0x56 is listed whether or not any check on it is found.
        var keepsItsDoor = new HashSet<int> { 0x56 };
        foreach (var use in uses.Where(u => !u.IsPickup))
        {
            if (!byFlag.TryGetValue(use.Flag, out var s) || data.Items.Get(s.OriginalType) is not { } key || !key.IsKey || key.IsDocument)
            {
                continue;
            }

            if (s.Listings.All(l => !SameRoom(RoomId.ParseBioRand(l.Room), use.Room)))
            {
                keepsItsDoor.Add(s.OriginalType);
            }
        }

        // Keys here are item types that rooms check at start. Values are the global ids of the
        // spots listed in those rooms.
        var carried = CarriedAtStart(archive).Where(c => data.Items.Get(c.Key)?.IsKey == true)
            .ToDictionary(c => c.Key, c => (IReadOnlySet<int>)spots.Values.Where(s => s.Listings.Any(l => { var r = RoomId.ParseBioRand(l.Room); return c.Value.Contains((r.Stage, r.Room)); })).Select(s => s.GlobalId).ToHashSet());
        return new(keepsItsDoor, spots.Values.Where(s => s.Flag != null).Select(s => s.GlobalId).ToHashSet(), carried);
    }

    public sealed record FlagRule(IReadOnlySet<int> Keys, IReadOnlySet<int> Locations, IReadOnlyDictionary<int, IReadOnlySet<int>> Avoid);

    private sealed record Spot(int GlobalId, int OriginalType, List<(string Room, int LocalId)> Listings, int? Flag);

    private static Dictionary<int, Spot> Spots(IReadOnlyList<PickupFlagUse> uses, RandoData data, RandoSettings settings)
    {
        var map = new Dictionary<int, Spot>();
        foreach (var (roomKey, room) in data.Map.Rooms)
        {
            foreach (var item in room.Items ?? [])
            {
                if (item.GlobalId is not { } global || item.Type is not { } type)
                {
                    continue;
                }

                // items listed for only one door setting are skipped under the other
                if (item.DoorRando is { } pinned && pinned != settings.RandomDoors)
                {
                    continue;
                }

                if (!map.TryGetValue(global, out var spot))
                {
                    map[global] = spot = new(global, type, [], null);
                }

                spot.Listings.Add((roomKey, item.Id));
                if (spot.Flag == null && FlagOf(uses, roomKey, item.Id) is { } flag)
                {
                    // A `with` copy shares the same Listings list, so listings added later through
                    // either record land in one list. Only the first listing with a known flag
                    // sets Flag.
                    map[global] = spot with { Flag = flag };
                }
            }
        }

        return map;
    }

    // retargets the story checks on pickup flags of placed spots and removes stale pickup flag sets,
    // returning every change made (and the key checks left unchanged)
    public static List<StoryFlagChange> Apply(ItemPatcher rooms, RoomArchive archive, RandoData data, ItemPlacementResult items, RandoSettings settings, int? swap)
    {
        var uses = PickupFlags.Uses(archive);
        var report = new List<StoryFlagChange>();
        var spots = Spots(uses, data, settings);
        var byFlag = spots.Values.Where(s => s.Flag != null).GroupBy(s => s.Flag!.Value)
            .ToDictionary(g => g.Key, g => g.First());

        foreach (var use in uses.Where(u => !u.IsPickup))
        {
            if (byFlag.TryGetValue(use.Flag, out var s) && items.ByGlobalId.ContainsKey(s.GlobalId))
            {
                var key = data.Items.Get(s.OriginalType);

                // the check lies in none of the rooms the spot is listed in
                var onlyHere = s.Listings.All(l => !SameRoom(RoomId.ParseBioRand(l.Room), use.Room));
                // Checks on flag 0x04 outside the spot's rooms are left as they are.
                if (onlyHere && use.Flag == RoomTweaks.CourtyardFlag)
                {
                    continue;
                }

                int flag;
                string why;
                // a key checked away from its spot follows the spot now holding that key
                if (onlyHere && key is { IsKey: true, IsDocument: false })
                {
                    var holder = Holder(spots, items, s);
                    if (holder is not { Flag: { } own })
                    {
                        var where = holder == null ? "not in this seed" : "where no pickup flag says so";
                        report.Add(new(use.Room, use.Opcode.Offset, use.Opcode.Name, use.Flag, use.Flag, key.Name + " is " + where + " (unchanged)"));
                        continue;
                    }

                    flag = Swapped(own);
                    why = "follows " + key.Name;
                }
                else
                {
                    flag = Swapped(use.Flag);
                    why = "follows its spot";
                }

                // A check is only rewritten when its flag actually changes and rooms still reports
                // the opcode as intact.
                if (flag != use.Flag && rooms.Intact(use.Room, use.Opcode))
                {
                    PickupFlags.Retarget(rooms, use, flag);
                    report.Add(new(use.Room, use.Opcode.Offset, use.Opcode.Name, use.Flag, flag, why));
                }
            }
        }

        // Only placed spots whose original item is not a key (documents count as non-keys) have
        // their sets removed.
        foreach (var (r, opcode, flag, why) in Removals(archive, uses, spots.Values.Where(s => items.ByGlobalId.ContainsKey(s.GlobalId) && !Key(s))))
        {
            if (rooms.Intact(r, opcode))
            {
                rooms.Nop(r, new(opcode.Offset, opcode.Offset));
                report.Add(new(r, opcode.Offset, opcode.Name, flag, null, why));
            }
        }

        return report;

        bool Key(Spot s) => data.Items.Get(s.OriginalType) is { IsKey: true, IsDocument: false };

        // exchanges flag 0x04 with the swap flag, if one is given
        int Swapped(int flag) => swap is not { } other ? flag : flag == other ? RoomTweaks.CourtyardFlag : flag == RoomTweaks.CourtyardFlag ? other : flag;
    }

    // pickup flag sets that can go: those in a room none of the spot's listings lie in, and those
    // inside an if that checks another pickup's flag which is only picked up in other rooms
    private static IEnumerable<(RoomId Room, CvOpcode Opcode, int Flag, string Why)> Removals(RoomArchive archive, IReadOnlyList<PickupFlagUse> uses, IEnumerable<Spot> spots)
    {
        var mapped = spots.Where(s => s.Flag != null).ToLookup(s => s.Flag!.Value);
        var otherRooms = uses.Where(u => u.IsPickup).ToLookup(u => u.Flag);
        // Sets are grouped by room so that each room's opcodes are read at most once, on first
        // need.
        foreach (var group in uses.Where(u => !u.IsPickup && u.Opcode.Name == "set" && u.Opcode.Bytes.Span[5] == 0).GroupBy(u => u.Room))
        {
            List<CvOpcode>? ops = null;
            foreach (var set in group)
            {
                // The lookup yields an empty sequence for an unmapped flag, which gives null here.
                var spot = mapped[set.Flag].FirstOrDefault();
                if (spot == null)
                {
                    continue;
                }

                var listings = spot.Listings.Select(l => RoomId.ParseBioRand(l.Room)).ToList();
                if (listings.All(r => !SameRoom(r, set.Room)))
                {
                    // listings[0] always exists, because a spot is only created while adding a
                    // listing.
                    yield return (set.Room, set.Opcode, set.Flag, "keeps " + listings[0].Name + "'s pickup there (taken away when this room starts)");
                    continue;
                }

                ops ??= [.. archive.ReadRoom(group.Key).ReadOpcodes()];
                var conditions = IfConditions(ops, set.Opcode.Offset);
                // The flag id is the low 10 bits of little-endian bytes 2 and 3, so bytes 0x34
                // 0x82 give 0x8234 & 0x3FF = 0x234. The match must name another flag whose pickups
                // all lie outside this room.
                var guard = conditions.FirstOrDefault(c => c.Name == "ck" && c.Bytes.Span[1] == 7 && ((c.Bytes.Span[2] | c.Bytes.Span[3] << 8) & 0x3FF) is var key && key != set.Flag && otherRooms[key] is { } pickups && pickups.Any() && pickups.All(p => !SameRoom(p.Room, set.Room)));

                // When nothing matched, FirstOrDefault gives a default opcode, whose bytes are
                // empty.
                if (guard.Bytes.Length != 0)
                {
                    // This decodes the same flag as the match above, and First cannot fail because
                    // that match required at least one pickup.
                    var pickup = otherRooms[(guard.Bytes.Span[2] | (guard.Bytes.Span[3] << 8)) & 0x3FF].First();
                    yield return (set.Room, set.Opcode, set.Flag, $"keeps its pickup when {pickup.Room.Name}'s (area {pickup.Area}) is taken");
                }
            }
        }
    }

    // the conditions (ck, cmpb, cmpw) of every if in the same procedure whose block contains the opcode
    // at the given offset
    internal static List<CvOpcode> IfConditions(List<CvOpcode> ops, int offset)
    {
        var conditions = new List<CvOpcode>();
        // If no opcode has this offset, index is -1, the loop never runs and the result is empty.
        var index = ops.FindIndex(o => o.Offset == offset);
        for (var i = index - 1; i >= 0; i--)
        {
            var o = ops[i];
            // An if's block ends at its offset plus 2 plus byte 1, so an if at 0x40 with length
            // 0x10 covers offsets below 0x52. Ifs that end at or before the opcode are skipped.
            if (o.Name != "if" || o.Procedure != ops[index].Procedure || o.Offset + 2 + o.Bytes.Span[1] <= offset)
            {
                continue;
            }

            var j = i + 1;
            // Only the ck, cmpb and cmpw opcodes that directly follow the if count as its
            // conditions.
            while (j < index && ops[j].Name is "ck" or "cmpb" or "cmpw")
            {
                conditions.Add(ops[j]);
                j++;
            }
        }

        return conditions;
    }

    // the spot now holding the origin's item: matched by order among the placed spots that originally
    // held that item, else the first spot holding it
    private static Spot? Holder(Dictionary<int, Spot> spots, ItemPlacementResult items, Spot origin)
    {
        var type = origin.OriginalType;
        var origins = spots.Values.Where(s => s.OriginalType == type && items.ByGlobalId.ContainsKey(s.GlobalId)).OrderBy(s => s.GlobalId).ToList();
        var holders = spots.Values.Where(s => items.ByGlobalId.TryGetValue(s.GlobalId, out var a) && a.Type == type).OrderBy(s => s.GlobalId).ToList();
        // Origin spots and current holders are paired by ascending global id. With origins 10 and
        // 20 and holders 5 and 30, origin 20 maps to 30. Any origin without a partner falls back
        // to the first holder.
        var i = origins.FindIndex(s => s.GlobalId == origin.GlobalId);
        return i >= 0 && i < holders.Count ? holders[i] : holders.FirstOrDefault();
    }

    // the pickup flag of an item listing: a scripted one if known, else the lowest flag of the room's
    // pickup uses for that item, preferring ck_item
    private static int? FlagOf(IReadOnlyList<PickupFlagUse> uses, string roomKey, int id)
    {
        if (ScriptedPickupFlags.TryGetValue((roomKey, id), out var flag))
        {
            return flag;
        }

        var room = RoomId.ParseBioRand(roomKey);
        // ck_item uses win over other pickup uses, then the lowest flag wins. The result is null
        // when the room has no pickup use for this item.
        return uses.Where(u => u.IsPickup && u.Room == room && u.Area == id).OrderBy(u => u.Opcode.Name == "ck_item" ? 0 : 1).ThenBy(u => u.Flag).Select(u => (int?)u.Flag).FirstOrDefault();
    }

    private static bool SameRoom(RoomId a, RoomId b) => a.Stage == b.Stage && a.Room == b.Room;
}
