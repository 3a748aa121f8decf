/*
 * Verifies a finished generation against its own plan: it rebuilds the item graph, replays the
 * playthrough, then reads back the files written to the output directory. Check runs the logic and
 * room checks only when an item placement exists, the door check only when a door plan exists, and
 * the ini check every time. The room check opens the written AFS, decompresses each room that
 * holds placed pickups, and compares its item table and script opcodes with the placement. It uses
 * Find to map opcodes of the unmodified room onto the written one.
 */
using System.Globalization;
using Rentador.Formats;
using Rentador.Formats.Rdx;
using Rentador.Formats.Script;
using Rentador.Rando.Data;
using Rentador.Rando.Doors;
using Rentador.Rando.Items;

namespace Rentador.Rando;

/// <summary>
/// Checks that what a generation wrote matches what its logic decided: the
/// playthrough can be completed, every pickup is filled, each room's item slot
/// and script opcodes give the item the logic put there, the door file holds
/// the planned links and rando.ini holds the starting items.
/// <para>
/// Checks do not restore; one reports what it found.
/// </para>
/// </summary>
public static class SeedCheck
{
    /// <summary>
    /// What is wrong with this seed, one line each, as it would be written out.
    /// <paramref name="directory"/> holds what the generation wrote.
    /// Empty if there is nothing to say against.
    /// </summary>
    public static List<string> Check(GenerationResult result, RandoData data, RoomArchive original,
        string directory)
    {
        List<string> problems = new();
        RandoSettings settings = result.Settings;
        ItemPlacementResult? placement = result.Items;

        if (placement is not null)
        {
            // The graph is rebuilt from the same data, settings and door plan, so the playthrough
            // judges the locations the placement was made for.
            ItemGraph graph = ItemGraph.Build(data, settings, result.Doors);
            Playthrough.Result playthrough = Playthrough.Check(graph, placement);
            if (!playthrough.Completed)
            {
                problems.Add("logic: " + playthrough.Message);
            }
            else
            {
                // FindTrap is only asked once the playthrough completes; an incomplete run has
                // already been reported.
                string? trap = Playthrough.FindTrap(graph, placement);
                if (trap is not null)
                {
                    problems.Add("logic: " + trap);
                }
            }
            if (placement.ByGlobalId.Count != graph.Locations.Count)
            {
                // With 120 locations and 117 placed pickups this reads "3 pickups left empty".
                problems.Add($"logic: {graph.Locations.Count - placement.ByGlobalId.Count} pickups left empty");
            }
            string afs = Path.Combine(directory, "RDX_LNK.AFS");
            if (!File.Exists(afs))
            {
                problems.Add("RDX_LNK.AFS was not written");
            }
            else
            {
                // A missing archive is reported once here rather than once per room.
                problems.AddRange(CheckRooms(result, data, original, afs, placement));
            }
        }
        if (result.Doors is { } doors)
        {
            problems.AddRange(CheckDoors(doors, Path.Combine(directory, DoorTable.FileName)));
        }
        problems.AddRange(CheckIni(result, Path.Combine(directory, "rando.ini")));
        return problems;
    }

    private static IEnumerable<string> CheckRooms(GenerationResult result, RandoData data, RoomArchive original,
        string afs, ItemPlacementResult placement)
    {
        using AfsArchive archive = AfsArchive.Open(afs);
        foreach ((string name, MapRoom room) in data.Map.Rooms)
        {
            RoomId id = RoomId.ParseBioRand(name);
            // Keeps pickups that have a global id and a type and were placed, and whose DoorRando
            // flag is either unset or equal to the RandomDoors setting.
            List<MapRoomItem> items = (room.Items ?? Array.Empty<MapRoomItem>())
                .Where(i => i.GlobalId is int g && i.Type is not null && placement.ByGlobalId.ContainsKey(g)
                    && (i.DoorRando is not { } dr || dr == result.Settings.RandomDoors)).ToList();
            if (items.Count == 0)
            {
                // Rooms with no such pickup are never read from the archive.
                continue;
            }
            // The archive entry comes from the room's RoomTable index and is PRS-decompressed
            // before it is parsed.
            byte[] bytes = Prs.Decompress(archive.ReadEntry(RoomTable.IndexOf(id)));
            RdxFile rdx = new(bytes);
            IReadOnlyList<CvOpcode> opcodes = CvScriptReader.ReadOpcodes(rdx);
            // The original opcodes are read lazily, at most once per room, and only when some
            // pickup there has offsets.
            IReadOnlyList<CvOpcode>? orig = null;
            foreach (MapRoomItem item in items)
            {
                int expect = placement.ByGlobalId[item.GlobalId!.Value].Type;
                string want = data.Items.NameOf(expect);
                // The slot is checked when the pickup names an ItemId or has no offsets; a pickup
                // with offsets and no ItemId is checked through its opcodes alone.
                if (item.ItemId is not null || item.Offsets is not { Length: > 0 })
                {
                    // resolve against the finished file, not against what the logic thought was there
                    int? slot = item.ItemId ?? ItemPatcher.ResolveSlot(rdx, item.Id, expect);
                    // An unresolved slot and an index past the item table both give this message.
                    if (slot is not int s || s >= rdx.Items.Length)
                    {
                        yield return $"{name}#{item.GlobalId}: no item slot holds {want}";
                    }
                    else if (rdx.Items[s].ItemId != expect)
                    {
                        yield return $"{name}#{item.GlobalId}: item slot {s} holds "
                            + $"{data.Items.NameOf(rdx.Items[s].ItemId)}, the logic put {want} there";
                    }
                }
                if (item.Offsets is not { Length: > 0 } offsets)
                {
                    continue;
                }
                // Offsets refer to the unmodified script, so the original room's opcodes are
                // needed to locate them.
                orig ??= CvScriptReader.ReadOpcodes(original.ReadRoom(id));
                foreach (OffsetSpec spec in offsets)
                {
                    // Offsets inside one of the pickup's Nop ranges are skipped and are not
                    // expected to give the item.
                    if (item.Nop?.Any(n => n.Contains(spec.Start)) == true)
                    {
                        continue;
                    }
                    CvOpcode? op = Find(orig, opcodes, spec.Start);
                    if (op is null)
                    {
                        yield return $"{name}#{item.GlobalId}: the script opcode at {spec} is gone";
                        continue;
                    }
                    // The opcode passes when any of its item byte positions holds the expected
                    // type.
                    if (!CvOpcodes.ItemPositions(op.Value).Any(p => op.Value.Bytes.Span[p] == expect))
                    {
                        yield return $"{name}#{item.GlobalId}: {op.Value.Name} at {spec} does not give {want}";
                    }
                }
            }
        }
    }

    /// <summary>
    /// Where the opcode at <paramref name="offset"/> of the input is in the
    /// output (rows inserted ahead of it), <see langword="null"/> if it is not
    /// in the input or has no counterpart in the output.
    /// </summary>
    private static CvOpcode? Find(IReadOnlyList<CvOpcode> before, IReadOnlyList<CvOpcode> after, int offset)
    {
        // The opcode is found by its byte offset in the unmodified script.
        int index = before.ToList().FindIndex(o => o.Offset == offset);
        if (index < 0)
        {
            return null;
        }
        CvOpcode op = before[index];
        // Opcodes are matched by rank among those of the same procedure and opcode number, since
        // offsets shift in the written file.
        List<CvOpcode> sameBefore = before.Where(o => o.Procedure == op.Procedure && o.Opcode == op.Opcode).ToList();
        List<CvOpcode> sameAfter = after.Where(o => o.Procedure == op.Procedure && o.Opcode == op.Opcode).ToList();
        // Inserted opcodes are counted as lying ahead: if op is at index 1 of 3 matches before and
        // there are 4 after, pos is 1 + 4 - 3 = 2. A result outside the list gives null.
        int pos = sameBefore.IndexOf(op) + sameAfter.Count - sameBefore.Count;
        return pos < 0 || pos >= sameAfter.Count ? null : sameAfter[pos];
    }

    private static IEnumerable<string> CheckDoors(DoorPlan plan, string path)
    {
        if (!File.Exists(path))
        {
            yield return "rando_doors.txt was not written";
            yield break;
        }
        // Every non-empty line not starting with '#' becomes its integers; int.Parse throws on a
        // field that is not a number.
        List<int[]> file = File.ReadAllLines(path)
            .Where(l => l.Length > 0 && l[0] is not '#')
            .Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(x => int.Parse(x, CultureInfo.InvariantCulture)).ToArray())
            .ToList();
        // The set of rooms the plan keeps, used to catch open doors leading anywhere else.
        HashSet<RoomId> run = plan.Rooms.Select(RoomId.ParseBioRand).ToHashSet();
        foreach (DoorLink link in plan.Links.Values)
        {
            RoomId room = RoomId.ParseBioRand(link.Door.Room);
            RoomId to = RoomId.ParseBioRand(link.TargetRoom);
            // Fields 0 to 2 are the source room, 3 the area, 6 to 8 the target room, 9 the arrival
            // and an optional 10 the lock flag; fields 4 and 5 are not compared. A line without
            // field 10 counts as unlocked.
            if (!file.Any(e => e[0] == room.Stage && e[1] == room.Room && e[2] == room.Variant
                && e[3] == link.Door.Area && e[6] == to.Stage && e[7] == to.Room && e[8] == to.Variant
                && e[9] == link.Arrival && (e.Length > 10 && e[10] == 1) == link.Locked))
            {
                yield return $"rando_doors.txt: no line for {link.Door.Room} door {link.Door.Index}"
                    + $" to {link.TargetRoom}";
            }
        }
        foreach (int[] entry in file)
        {
            // Locked doors cannot be passed, so they may lead anywhere.
            if (entry.Length > 10 && entry[10] == 1)
            {
                continue;
            }
            // An open door whose target room is not in the plan is reported.
            if (!run.Contains(new RoomId(entry[6], entry[7], entry[8])))
            {
                yield return $"rando_doors.txt: an open door of stage {entry[0]} room {entry[1]}"
                    + $" leads out of the run (stage {entry[6]} room {entry[7]} case {entry[8]})";
            }
        }
    }

    /// <summary>
    /// Checks that rando.ini holds each character's starting items as the
    /// logic used them.
    /// </summary>
    private static IEnumerable<string> CheckIni(GenerationResult result, string path)
    {
        if (!File.Exists(path))
        {
            yield return "rando.ini was not written";
            yield break;
        }
        string[] lines = File.ReadAllLines(path);
        foreach (StartInventory start in result.StartInventories)
        {
            // Each item becomes "type:count", joined with commas; items (3, 2) and (10, 1) give
            // "3:2,10:1".
            string line = string.Join(",", start.Items.Select(i =>
                string.Create(CultureInfo.InvariantCulture, $"{i.Type}:{i.Count}")));
            // The whole line must match exactly, so a different order or added spaces count as
            // wrong.
            if (!lines.Contains($"start_items_{start.Character}={line}"))
            {
                yield return $"rando.ini: {start.Character}'s starting items are not the ones the logic used";
            }
        }
    }
}
