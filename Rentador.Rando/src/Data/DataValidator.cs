/*
 * Checks the randomizer's room data against the game's room files and script opcodes, and gathers
 * the findings into one ValidationReport. Validate first warns about rdt.json keys that no map
 * property reads. It then checks the begin/end rooms, every mapped room in parallel, the
 * enemy.json rooms, and last lists the game rooms the map leaves out. Each room check reads the
 * room through a shared cache, decodes its script once, and checks doors, item pickups, nop ranges
 * and door-rando setups against the trigger-area states and opcode bytes. Issues are Error,
 * Warning or Info, and each carries its room key, or "-" when it belongs to no room.
 */
using System.Reflection;
using System.Text.Json;
using Rentador.Formats;
using Rentador.Formats.Rdx;
using Rentador.Formats.Script;

namespace Rentador.Rando.Data;

/// <summary>
/// Data integrity checks: every reference in rdt.json exists, every trigger area and script
/// offset does what the entry says it does.
/// </summary>
public sealed class DataValidator
{
    /// <summary>
    /// Trigger-area state type that marks an area as an event rather than a door (type 0) or an
    /// item (type 4); checked before a door or pickup is reported as wrong.
    /// </summary>
    private const byte AotExamine = 3;

    private readonly RandoData _data;
    private readonly RoomArchive _rooms;
    /// <summary>
    /// Shared by the parallel room checks and by lookups of target rooms and back doors, so a room
    /// file is decoded at most once per validator.
    /// </summary>
    private readonly Dictionary<RoomId, RdxFile> _cache = [];

    public DataValidator(RandoData data, RoomArchive rooms)
    {
        _data = data;
        _rooms = rooms;
    }

    private RdxFile Room(RoomId id)
    {
        // The read runs inside the lock, so each RoomId is read once, and reads from different
        // threads never overlap.
        lock (_cache)
            return _cache.TryGetValue(id, out var rdx) ? rdx : _cache[id] = _rooms.ReadRoom(id);
    }

    public ValidationReport Validate()
    {
        var report = new ValidationReport();
        // Runs first, so the JSON key warnings come before all room issues in the report.
        CheckJsonKeys(report);

        var map = _data.Map;

        // the begin and end rooms must exist
        foreach (var rule in map.BeginEndRooms)
            foreach (var end in new[] { rule.Start, rule.End })
                if (!TryRoom(end, out _))
                    report.Issues.Add(new ValidationIssue(IssueSeverity.Error, "-",
                        $"beginEndRooms: room {end} does not exist"));

        // rooms read in parallel and reported in key order so the report stays stable
        var results = new List<(string Key, List<ValidationIssue> Issues, int D, int I, int O)>();
        // Each worker writes only to its own issue list; the shared results list and the room
        // cache are the only state that needs a lock.
        Parallel.ForEach(map.Rooms, kv =>
        {
            var issues = new List<ValidationIssue>();
            var (d, i, o) = CheckRoom(kv.Key, kv.Value, issues);
            lock (results)
                results.Add((kv.Key, issues, d, i, o));
        });
        // Ordinal key order makes the issue order and the summed counts the same on every run,
        // whatever order the threads finished in.
        foreach (var r in results.OrderBy(x => x.Key, StringComparer.Ordinal))
        {
            report.Issues.AddRange(r.Issues);
            report.DoorsChecked += r.D;
            report.ItemsChecked += r.I;
            report.OffsetsChecked += r.O;
        }
        // Counts every map key, including keys that failed to parse and produced only an error.
        report.RoomsChecked = map.Rooms.Count;

        // enemy.json must name rooms that exist
        foreach (var e in _data.EnemyPositions)
            if (!TryRoom(e.Room, out _))
                report.Issues.Add(new ValidationIssue(IssueSeverity.Error, e.Room,
                    "enemy.json: room does not exist"));

        // rooms of the game that the map leaves out
        var mapped = map.Rooms.Keys.Select(k => TryRoom(k, out var id) ? id : default).ToHashSet();
        // Game rooms whose id matches no parsed map key are listed with their kind 0 and kind 4
        // trigger-area counts and the lengths of their item, enemy and player arrays.
        foreach (var id in RoomTable.All.Where(x => !mapped.Contains(x)))
        {
            var rdx = Room(id);
            var aots = rdx.Aots;
            report.UnmappedRooms.Add(new UnmappedRoom(id,
                Count(aots, 0), Count(aots, 4), rdx.Items.Length, rdx.Enemies.Length,
                rdx.Players.Length));
        }
        return report;
    }

    private static int Count(ReadOnlySpan<RdxAot> aots, byte kind)
    {
        var n = 0;
        foreach (var a in aots)
            if (a.Kind == kind)
                n++;
        return n;
    }

    private static bool TryRoom(string bioRandId, out RoomId id)
    {
        id = default;
        // A key passes only if it is non-null, parses as a BioRand id and names a room in
        // RoomTable; a well-formed id for a room the game lacks still gives false.
        return bioRandId is not null && RoomId.TryParseBioRand(bioRandId, out id) && RoomTable.Contains(id);
    }

    /// <summary>
    /// Returns how many doors, pickups and script offsets it checked, and appends its findings to
    /// the caller's list. The nops count covers door and item offsets only, not nop specs.
    /// </summary>
    private (int Doors, int Items, int Offsets) CheckRoom(string key, MapRoom room,
        List<ValidationIssue> issues)
    {
        void Error(string m) => issues.Add(new ValidationIssue(IssueSeverity.Error, key, m));
        void Warn(string m) => issues.Add(new ValidationIssue(IssueSeverity.Warning, key, m));

        // An unknown room key stops the check with zeroed counts, because nothing else can be read
        // without the room file.
        if (!TryRoom(key, out var roomId))
        {
            Error("room does not exist in RDX_LNK.AFS");
            return (0, 0, 0);
        }

        var rdx = Room(roomId);
        var items = rdx.Items.ToArray();
        var opcodes = CvScriptReader.ReadOpcodes(rdx);
        var byOffset = opcodes.ToDictionary(o => o.Offset);
        var states = AotStates.Read(rdx, opcodes);

        // Formats a slot for messages; a slot past the end of the item array shows as "(none)"
        // instead of throwing.
        string Slot(byte i) => i < items.Length
            ? $"slot {i} {_data.Items.NameOf(items[i].ItemId)}"
            : $"slot {i} (none)";

        bool SamePickup(int type, byte slot) => slot < items.Length && items[slot].ItemId == type;

        // Used when the map names an explicit item slot; the index must exist and hold the
        // pickup's type.
        void CheckItemSlot(int index, int type, string label)
        {
            if (index >= items.Length)
                Error($"{label}: room has {items.Length} items, no item {index}");
            else if (items[index].ItemId != type)
                Error($"{label}: room item {index} is {_data.Items.NameOf(items[index].ItemId)}");
        }

        int doors = 0, pickups = 0, nops = 0;

        foreach (var id in room.Requires ?? [])
            CheckItemId(id, "room requires", Warn);

        // ----- doors -----
        foreach (var door in room.Doors ?? [])
        {
            doors++;
            // Example: a door with Id 2 and Target "1-05" gets the label "door 2 -> 1-05", and
            // every message for the door starts with it.
            var label = $"door {door.Id}" + (door.Target is null ? "" : $" -> {door.Target}");

            RoomId target = default;
            // target keeps its default value when the check fails. Later code reads it only when
            // Target is non-null, and RoomTable.Contains(target) guards the entrance check.
            if (door.Target is null || !TryRoom(door.Target, out target))
            {
                Error($"{label}: target room does not exist");
            }
            else if (door.EntranceId is { } at && at >= Room(target).Players.Length)
            {
                issues.Add(new ValidationIssue(IssueSeverity.Info, key,
                    $"{label}: target has {Room(target).Players.Length} entrance positions" +
                    $", entrance {at} is placed by its script"));
            }

            foreach (var id in door.Requires ?? [])
                CheckItemId(id, label + " requires", Warn);
            foreach (var r in door.RequiresRoom ?? [])
                if (!TryRoom(r, out _))
                    Error($"{label}: requiresRoom {r} does not exist");

            // Doors take one of three paths: listed script offsets are checked opcode by opcode,
            // otherwise a trigger id other than 255 is checked against the area states, and a null
            // id is logic only. An id of 255 with no offsets is not checked.
            if ((door.Offsets?.Length ?? 0) > 0)
            {
                foreach (var o in door.Offsets!)
                {
                    nops++;
                    if (!byOffset.TryGetValue(o.Start, out var op))
                    {
                        Error($"{label}: no script opcode starts at {o}");
                        continue;
                    }
                    // Only opcodes 0x33, 0x37 and 0xB6 count as door opcodes here; any other
                    // opcode at the offset is an error.
                    if (op.Opcode != 0x33 && op.Opcode != 0x37 && op.Opcode != 0xB6)
                    {
                        Error($"{label}: {o} is {op.Name}, not a door opcode");
                        continue;
                    }

                    // a set_door_call must go to the door's target room
                    if (op.Opcode == 0x33 && door.Target is not null)
                    {
                        var s = op.Bytes.Span;
                        // Bytes 4 and 5 of a 0x33 opcode are compared with the target's stage and
                        // room. A mismatch is only a warning, and the continue skips the
                        // trigger-area check for that offset.
                        if (s[4] != target.Stage || s[5] != target.Room)
                        {
                            Warn($"{label}: set_door_call at {o} goes to stage {s[4]} room {s[5]}");
                            continue;
                        }
                    }

                    // the set_door_call must run for the door's own trigger area
                    if (op.Opcode == 0x33 && door.Id is not null and not 255 &&
                        UsedArea(opcodes, op) is int chosen && chosen != door.Id)
                        Error($"{label}: set_door_call at {o} runs when trigger area {chosen}" +
                            $" is used (ck 0A 17 00 {chosen:X2}), not {door.Id}");
                }
            }
            else if (door.Id is not null and not 255)
            {
                // Both the main id and AltId, when present, must lead to the target.
                foreach (var id in new[] { door.Id.Value, door.AltId }.Where(x => x is not null))
                {
                    // triggers holds every state recorded for the area; an empty list means no
                    // static area and no script creates it.
                    var triggers = states.Get(id!.Value);
                    var doorStates = triggers.Where(s => s.Type == 0).ToList();
                    if (triggers.Count == 0)
                    {
                        Error($"{label}: room has {states.StaticCount} trigger areas, no {id}, and no"
                            + " script makes it");
                        continue;
                    }
                    if (doorStates.Count == 0)
                    {
                        // an event trigger: a set_door_call in the room has to go to the target
                        if (triggers.Any(s => s.Type == AotExamine))
                        {
                            var calls = opcodes.Where(o => o.Opcode == 0x33).ToList();
                            if (door.Target is not null &&
                                !calls.Any(o => o.Bytes.Span[4] == target.Stage &&
                                    o.Bytes.Span[5] == target.Room))
                            {
                                Warn($"{label}: trigger area {id} is an event and no set_door_call in" +
                                    " the room goes to the target");
                                continue;
                            }
                            issues.Add(new ValidationIssue(IssueSeverity.Info, key,
                                $"{label}: trigger area {id} is an event that calls the door"));
                            continue;
                        }
                        Error($"{label}: trigger area {id} is never a door" +
                            $" ({string.Join(", ", triggers.Select(s => s.Describe()))})");
                        continue;
                    }
                    // At least one door state of the area must have Prm0/Prm1 equal to the
                    // target's stage and room; the message lists every destination it found.
                    if (door.Target is not null &&
                        !doorStates.Any(s => s.Prm0 == target.Stage && s.Prm1 == target.Room))
                        Error($"{label}: trigger area {id} goes to " +
                            $"{string.Join(", ", doorStates.Select(s => s.Describe()))}");
                }
            }
            else if (door.Id is null)
            {
                issues.Add(new ValidationIssue(IssueSeverity.Info, key,
                    $"{label}: no trigger area or script offsets (logic only)"));
            }

            if (door.EntranceId is { } entrance && door.Target is not null && RoomTable.Contains(target))
            {
                // Gathers the entrances in the target room that this room's doors arrive at, from
                // door-type trigger states and 0x33 opcodes.
                var back = BackDoorEntrances(roomId, target);
                // An empty set gives no warning, because the room's own doors may not lead there.
                if (back.Count > 0 && !back.Contains(entrance))
                    Warn($"{label}: arrives at entrance {entrance}, but doors from {key} come in" +
                        $" at {string.Join("/", back)}");
            }
        }

        // ----- item pickups -----
        foreach (var pickup in room.Items ?? [])
        {
            pickups++;
            var label = $"item {pickup.Id}" + (pickup.GlobalId is { } g ? $" (global {g})" : "");

            // A pickup without a type gets one error and is skipped, since every later check
            // compares against the type.
            if (pickup.Type is not { } type)
            {
                Error($"{label}: no type");
                continue;
            }
            label += " " + _data.Items.NameOf(type);
            CheckItemId(type, label, Error);

            foreach (var id in pickup.Requires ?? [])
                CheckItemId(id, label + " requires", Warn);

            var hasOffsets = (pickup.Offsets?.Length ?? 0) > 0;
            // An explicit ItemId is checked as a slot index. Only when it is absent and no offsets
            // are given does the trigger area have to be an item area.
            if (pickup.ItemId is { } index)
                CheckItemSlot(index, type, label);
            else if (!hasOffsets)
            {
                // without ItemId the trigger area has to pick up a slot that holds the item
                var areaStates = states.Get(pickup.Id);
                var itemStates = areaStates.Where(s => s.Type == 4).ToList();
                if (itemStates.Count == 0)
                {
                    // a document read while an event runs
                    if (_data.Items.Get(type)?.IsDocument == true &&
                        areaStates.Any(s => s.Type == AotExamine))
                    {
                        issues.Add(new ValidationIssue(IssueSeverity.Info, key,
                            $"{label}: document read through an event (not randomized)"));
                    }
                    else
                    {
                        Error($"{label}: trigger area {pickup.Id} is never an item" +
                            $" ({string.Join(", ", areaStates.Select(s => s.Describe()))})");
                    }
                }
                else if (!itemStates.Any(s => SamePickup(type, s.Prm0)))
                {
                    Error($"{label}: trigger area {pickup.Id} picks up" +
                        $" {string.Join(", ", itemStates.Select(s => s.Prm0).Distinct().Select(Slot))}");
                }
            }

            // every item offset must hold the item
            foreach (var o in pickup.Offsets ?? [])
            {
                nops++;
                if (!byOffset.TryGetValue(o.Start, out var op))
                {
                    Error($"{label}: no script opcode starts at {o}");
                    continue;
                }
                // ItemPositions gives the byte indexes in the opcode that hold an item id; an
                // empty result means the opcode carries no item at all.
                var positions = CvOpcodes.ItemPositions(op);
                if (positions.Length == 0)
                    Error($"{label}: {o} is {op.Name}, which does not hold an item");
                else if (!positions.Any(p => op.Bytes.Span[p] == type))
                    Error($"{label}: {op.Name} at {o} holds" +
                        $" {string.Join("/", positions.Select(p => _data.Items.NameOf(op.Bytes.Span[p])))}");
            }

            // Nop ranges of pickups are errors when they fall outside the script or miss an opcode
            // start.
            CheckNop(pickup.Nop, label, opcodes, rdx, Error);

            // the start script must not mark the pickup taken
            if (TakenAtStart(opcodes, pickup.Id) is { } flagged)
                Error($"{label}: the room marks this pickup taken when it starts" +
                    $" ({flagged.Name} at 0x{flagged.Offset:X}), so it never shows");
        }

        // Door-rando nops get the range check and also must not remove the last door setup of any
        // area.
        foreach (var doorRando in room.DoorRando ?? [])
        {
            CheckNop(doorRando.Nop, "doorRando", opcodes, rdx, Error);
            CheckDoorSetups(doorRando.Nop, opcodes, rdx, Error);
        }

        foreach (var enemies in room.Enemies ?? [])
            CheckNop(enemies.Nop, "enemies", opcodes, rdx, Error);

        return (doors, pickups, nops);
    }

    /// <summary>
    /// The start script's <c>set</c> that marks the pickup of trigger area <paramref name="area"/>
    /// taken outside any <c>if</c> or <c>else</c>, or null.
    /// </summary>
    internal static CvOpcode? TakenAtStart(IReadOnlyList<CvOpcode> opcodes, int area)
    {
        // Procedure 0 is taken as the start script; only its opcodes are searched.
        var start = opcodes.Where(o => o.Procedure == 0).ToList();
        // Finds the first 0x23 opcode whose byte 4 is the area; its bytes 2-3, little-endian, give
        // the flag word. Example: bytes 34 12 give 0x1234. CvOpcode defaults to empty bytes when
        // nothing matches, hence the IsEmpty checks.
        var flag = start.FirstOrDefault(o => o.Opcode == 0x23 && o.Length >= 6 &&
            o.Bytes.Span[4] == area);
        if (flag.Bytes.IsEmpty)
            return null;
        var flagWord = (ushort)(flag.Bytes.Span[2] | flag.Bytes.Span[3] << 8);

        // A "set" whose byte 1 is 7, whose flag word matches and whose byte 5 is 0 counts only
        // outside every if/else. A branch at offset B with byte 1 = L covers offsets after B and
        // before B + L; for example, an if at 0x100 with L 0x10 covers 0x101 to 0x10F.
        var taken = start.FirstOrDefault(o =>
            o.Name == "set" && o.Length >= 6 &&
            o.Bytes.Span[1] == 7 &&
            (ushort)(o.Bytes.Span[2] | o.Bytes.Span[3] << 8) == flagWord &&
            o.Bytes.Span[5] == 0 &&
            !start.Any(b => b.Name is "if" or "else" &&
                b.Offset < o.Offset && b.Offset + b.Bytes.Span[1] > o.Offset));
        return taken.Bytes.IsEmpty ? null : taken;
    }

    private static void CheckNop(OffsetSpec[]? specs, string label, IReadOnlyList<CvOpcode> opcodes,
        RdxFile file, Action<string> error)
    {
        // The valid window runs from ScriptOffset to ScriptOffset + script length, exclusive. With
        // 0x1000 and 0x200, a spec ending at 0x1200 is rejected, since End counts as inclusive.
        var start = file.ScriptOffset;
        var end = start + file.Script.Data.Length;
        foreach (var spec in specs ?? [])
        {
            if (spec.Start < start || spec.End >= end)
            {
                error($"{label}: nop {spec} is outside the scripts (0x{start:X}-0x{end - 1:X})");
                continue;
            }
            // A range only has to cover some opcode start; a single offset must also be exactly an
            // opcode start, so it cannot land inside an opcode.
            var covered = opcodes.Where(o => spec.Contains(o.Offset)).ToList();
            if (covered.Count == 0)
                error($"{label}: nop {spec} covers no opcode");
            else if (!spec.IsRange && !covered.Any(o => o.Offset == spec.Start))
                error($"{label}: nop {spec} is not the start of an opcode");
        }
    }

    private static void CheckDoorSetups(OffsetSpec[]? specs, IReadOnlyList<CvOpcode> opcodes,
        RdxFile file, Action<string> error)
    {
        var aots = file.Aots;
        foreach (var spec in specs ?? [])
        {
            var calls = opcodes.Where(o => spec.Contains(o.Offset) && IsSetDoorCall(o));
            foreach (var call in calls)
            {
                // Byte 1 of the door-setup opcode is the trigger area it configures.
                var area = call.Bytes.Span[1];
                // The area stays a door without this setup if its static trigger area is already
                // kind 0, or if another setup for the same area lies outside all of this room's
                // door-rando nops.
                var inline = area < aots.Length && aots[area].Kind == 0;
                var separate = opcodes.Any(o =>
                    !(specs ?? []).Any(s => s.Contains(o.Offset)) && IsSetDoorCall(o) &&
                    o.Bytes.Span[1] == area);
                if (!inline && !separate)
                    error($"doorRando: nop {spec} removes every door setup of trigger area {area}" +
                        $" (0x{call.Offset:X})");
            }
        }
    }

    /// <summary>
    /// A door setup is opcode 0x25 at least 9 bytes long with byte 8 zero; CheckDoorSetups uses it
    /// to find door setups.
    /// </summary>
    internal static bool IsSetDoorCall(CvOpcode o)
        => o.Opcode == 0x25 && o.Length >= 9 && o.Bytes.Span[8] == 0;

    /// <summary>
    /// The trigger area a <c>set_door_call</c> reads: the area named by the <c>ck</c> of an
    /// <c>if</c> that encloses it, or null.
    /// </summary>
    private static int? UsedArea(IReadOnlyList<CvOpcode> opcodes, CvOpcode call)
    {
        // each open branch is the area it tests and whether the call is in it
        var stack = new Stack<(int? Area, bool Contains)>();
        // Walks the call's procedure in order and keeps one stack entry per open if. Stack
        // enumeration runs from the top, so the innermost enclosing branch with a known area wins.
        foreach (var o in opcodes.Where(o => o.Procedure == call.Procedure))
        {
            if (o.Offset == call.Offset)
                return stack.Select(b => b.Area).FirstOrDefault(a => a is not null);

            var b = o.Bytes.Span;
            switch (o.Name)
            {
                case "if":
                    // The true flag means the condition is still being read; only ck opcodes
                    // directly after the if can set the area.
                    stack.Push((null, true));
                    break;
                case "ck" when stack.Count > 0 && stack.Peek().Contains:
                    // if (player.aot == x): ck 0A 17 00 xx
                    if (b.Length >= 6 && b[1] == 0x0A && b[2] == 0x17 && b[5] == 0)
                        stack.Push((b[4], stack.Pop().Contains));
                    break;
                case "else":
                    // the else branch tests no area
                    if (stack.Count > 0) { stack.Pop(); stack.Push((null, false)); }
                    break;
                case "endif":
                    if (stack.Count > 0) stack.Pop();
                    break;
                default:
                    // The first non-ck opcode ends the condition, so a later ck inside the body
                    // does not change the branch's area.
                    if (stack.Count > 0 && stack.Peek().Contains)
                        stack.Push((stack.Pop().Area, false));
                    break;
            }
        }
        return null;
    }

    /// <summary>Entrances at which the doors in <paramref name="from"/> arrive in <paramref name="to"/>.</summary>
    private HashSet<int> BackDoorEntrances(RoomId from, RoomId to)
    {
        var rdx = Room(from);
        var states = AotStates.Read(rdx, CvScriptReader.ReadOpcodes(rdx));
        var at = new HashSet<int>();
        // Area ids are scanned 0 to 255; each door state going to the target adds its Prm2 as an
        // entrance.
        for (var i = 0; i < 256; i++)
            foreach (var s in states.Get(i))
                if (s.Type == 0 && s.Prm0 == to.Stage && s.Prm1 == to.Room)
                    at.Add(s.Prm2);
        // Byte 6 of each 0x33 opcode to the target is also counted as an entrance, so doors set up
        // by script are included.
        foreach (var o in CvScriptReader.ReadOpcodes(rdx))
            if (o.Opcode == 0x33 && o.Bytes.Span[4] == to.Stage && o.Bytes.Span[5] == to.Room)
                at.Add(o.Bytes.Span[6]);
        return at;
    }

    /// <summary>
    /// The caller picks the severity: unknown pickup types are errors, unknown required items only
    /// warnings.
    /// </summary>
    private void CheckItemId(int id, string label, Action<string> report)
    {
        if (_data.Items.Get(id) is null)
            report($"{label}: unknown item {id}");
    }

    /// <summary>
    /// Warns about keys in rdt.json that no property of the map types reads.
    /// </summary>
    private static void CheckJsonKeys(ValidationReport report)
    {
        // Comments and trailing commas are allowed, so the validator accepts the same relaxed
        // JSON; the using disposes the parsed document.
        using var root = JsonDocument.Parse(RandoData.ReadResourceText("data/recv/rdt.json"),
            new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
        // A sorted set removes duplicates across rooms: a key seen in many doors is reported once,
        // as "doors.key".
        var unknown = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var r in root.RootElement.GetProperty("rooms").EnumerateObject())
        {
            Collect(r.Value, typeof(MapRoom), "room", unknown);
            // Only these four arrays are checked element by element; other nested values are
            // checked only by their name at the room level.
            foreach (var (array, type) in new (string, Type)[]
            {
                ("doors", typeof(MapRoomDoor)), ("items", typeof(MapRoomItem)),
                ("enemies", typeof(MapRoomEnemies)), ("doorRando", typeof(DoorRandoSpec)),
            })
                if (r.Value.TryGetProperty(array, out var list))
                    foreach (var e in list.EnumerateArray())
                        Collect(e, type, array, unknown);
        }
        foreach (var key in unknown)
            report.Issues.Add(new ValidationIssue(IssueSeverity.Warning, "-", "rdt.json key not read by the randomizer: " + key));
    }

    private static void Collect(JsonElement e, Type type, string where, SortedSet<string> unknown)
    {
        // Names match case-insensitively against the type's public instance properties, so
        // "requiresRoom" matches RequiresRoom; only the element's top-level keys are compared.
        var known = type.GetProperties(BindingFlags.Instance | BindingFlags.Public).Select(p => p.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var p in e.EnumerateObject())
            if (!known.Contains(p.Name))
                unknown.Add(where + "." + p.Name);
    }
}
