using System.Collections.Concurrent;
using System.Text;
using Rentador.Formats;
using Rentador.Formats.Rdx;
using Rentador.Formats.Script;
using Rentador.Rando.Data;
using Rentador.Rando.Items;

namespace Rentador.Rando.Doors;

/// <summary>
/// Writes <c>rando_doors.txt</c>, the randomiser's instruction to recvx.exe for every exit it relinked.
/// </summary>
public static class DoorTable
{
    public const string FileName = "rando_doors.txt";

    private const byte SetEtcAtari2 = 37;

    /// <summary>
    /// Without an archive the table holds only the plan's links, with no locked rows for exits that
    /// leave the run.
    /// </summary>
    public static string Write(DoorPlan plan, RandoData data, RoomArchive? archive = null) =>
        Format(Entries(plan, data, archive));

    public static string Format(IEnumerable<Entry> entries)
    {
        var sb = new StringBuilder();
        sb.AppendLine("# Written by rentador-rando; read by recvx.exe (pc_rando.c).");
        // The column order here must match Entry.ToString.
        sb.AppendLine("# stage room case area old_stage old_room  new_stage new_room new_case entrance [1: locked, leads nowhere]");
        foreach (var e in entries)
            sb.AppendLine(e.ToString());
        return sb.ToString();
    }

    /// <remarks>Entries are generated in source-room order, then by door index.</remarks>
    public static List<Entry> Entries(DoorPlan plan, RandoData data, RoomArchive? archive = null)
    {
        var entries = new List<Entry>();

        // The rooms the plan draws from.
        var rooms = plan.Rooms.Select(RoomId.ParseBioRand).ToHashSet();

        // Ordinal room order, then door index, keeps the output the same whatever order the link
        // dictionary yields.
        foreach (var link in plan.Links.Values.OrderBy(l => l.Door.Room, StringComparer.Ordinal)
                                              .ThenBy(l => l.Door.Index))
        {
            var sourceRoom = RoomId.ParseBioRand(link.Door.Room);
            var origin = RoomId.ParseBioRand(link.Door.OriginalTarget);
            var target = RoomId.ParseBioRand(link.TargetRoom);

            // The planned case comes first. Cases 0 to 2 that RoomTable knows but the plan leaves
            // out get a copy of the row, so the door reroutes whichever case is loaded.
            var variants = new List<int> { sourceRoom.Variant };
            for (var source = 0; source <= 2; source++)
            {
                var id = sourceRoom with { Variant = source };

                // Other known cases of the source room that the plan does not use get the same row.
                if (source != sourceRoom.Variant && RoomTable.Contains(id) && !rooms.Contains(id))
                    variants.Add(source);
            }

            foreach (var source in variants)
            {
                entries.Add(new Entry(
                    Stage: sourceRoom.Stage, Room: sourceRoom.Room, Case: source, Area: link.Door.Area,
                    OldStage: origin.Stage, OldRoom: origin.Room,
                    NewStage: target.Stage, NewRoom: target.Room, NewCase: target.Variant,
                    Entrance: link.Arrival,
                    Locked: link.Locked));
            }
        }

        // Unlisted rows come after every planned row and read them to avoid duplicates.
        if (archive is not null)
            entries.AddRange(Unlisted(rooms, entries, archive));
        return entries;
    }

    /// <summary>
    /// Door targets found in the run's rooms (door AOTs and the script's door-changing opcodes) that lead to a
    /// room outside the run and have no row yet. Each is written as a locked entry that leads back to the room
    /// itself.
    /// </summary>
    private static IEnumerable<Entry> Unlisted(IReadOnlySet<RoomId> run, List<Entry> entries,
        RoomArchive archive)
    {
        // Matches on stage and room only, so every known case of a run room is scanned.
        var ids = RoomTable.All.Where(id => run.Any(r => r.Stage == id.Stage && r.Room == id.Room)).ToList();
        var found = new ConcurrentBag<Entry>();

        // Rooms are read in parallel. The entries list is only read inside the loop, and results
        // go to a concurrent bag.
        Parallel.ForEach(ids, id =>
        {
            var file = archive.ReadRoom(id);
            var triggers = new HashSet<(int Area, int Stage, int Room)>();
            var aots = file.Aots.ToArray();
            // The AOT's index is used as its area.
            for (var i = 0; i < aots.Length; i++)
                if (aots[i].Kind == 0)
                    triggers.Add((i, aots[i].Stage, aots[i].Room));

            var ops = CvScriptReader.ReadOpcodes(file).ToList();
            foreach (var op in ops)
            {
                var b = op.Bytes.Span;

                // set_etc_atari2 with a zero ninth byte: area in byte 1, stage and room in bytes 4 and 5.
                if (op.Opcode == SetEtcAtari2 && b.Length >= 9 && b[8] == 0)
                    triggers.Add((b[1], b[4], b[5]));

                // Opcode 51: the area comes from the condition that guards it.
                if (op.Opcode == 51 && b.Length >= 6
                    && UsedArea(ops, op.Offset) is { } area)
                    triggers.Add((area, b[4], b[5]));
            }

            foreach (var (area, stage, room) in triggers)
            {
                // A door back into the same room needs no row.
                if (stage == id.Stage && room == id.Room) continue;
                if (!RoomTable.All.Any(r => r.Stage == stage && r.Room == room)) continue;
                // Rooms in the run already have planned rows.
                if (run.Any(r => r.Stage == stage && r.Room == room)) continue;
                // Area 255 on either side matches any area, so such a row already covers this
                // exit.
                if (entries.Any(e => e.Stage == id.Stage && e.Room == id.Room && e.Case == id.Variant
                                     && e.OldStage == stage && e.OldRoom == room
                                     && (area == 255 || e.Area == area || e.Area == 255))) continue;

                // Entrance 0 with the room as its own target keeps the player in place.
                found.Add(new Entry(
                    Stage: id.Stage, Room: id.Room, Case: id.Variant, Area: area,
                    OldStage: stage, OldRoom: room,
                    NewStage: id.Stage, NewRoom: id.Room, NewCase: id.Variant,
                    Entrance: 0, Locked: true));
            }
        });

        // Sorting makes the output independent of thread scheduling.
        return found.Distinct()
            .OrderBy(e => e.Stage).ThenBy(e => e.Room).ThenBy(e => e.Case).ThenBy(e => e.Area)
            .ThenBy(e => e.OldStage).ThenBy(e => e.OldRoom);
    }

    /// <summary>The condition door_aot_set's operand is pulled in through: <c>ck 10,23,0, area</c>.</summary>
    private static int? UsedArea(List<CvOpcode> ops, int offset)
    {
        foreach (var opcode in StoryFlags.IfConditions(ops, offset))
        {
            var b = opcode.Bytes.Span;
            // Only the first matching guard counts. With no match the opcode gives no row.
            if (opcode.Name == "ck" && b.Length >= 6 && b[1] == 0x0A && b[2] == 0x17 && b[3] == 0x00)
                return b[4];
        }
        return null;
    }

    /// <param name="Case">The source room's case.</param>
    /// <param name="Stage">The source room's stage.</param>
    /// <param name="OldStage">The stage the door originally led to.</param>
    /// <param name="OldRoom">The room the door originally led to.</param>
    public readonly record struct Entry(
        int Stage, int Room, int Case, int Area,
        int OldStage, int OldRoom,
        int NewStage, int NewRoom, int NewCase, int Entrance,
        bool Locked)
    {
        /// <summary>
        /// Two spaces separate the old and new groups. For example, Entry(1,2,0,3,1,4,2,5,0,1,true)
        /// prints "1 2 0 3 1 4  2 5 0 1 1".
        /// </summary>
        public override string ToString() =>
            $"{Stage} {Room} {Case} {Area} {OldStage} {OldRoom}  {NewStage} {NewRoom} {NewCase} {Entrance}{(Locked ? " 1" : "")}";
    }
}
