using System.Buffers.Binary;
using Rentador.Formats;
using Rentador.Formats.Rdx;
using Rentador.Formats.Script;
using Rentador.Rando.Data;

namespace Rentador.Rando.Items;

/// <summary>The item placed at a location.</summary>
public sealed record ItemAssignment(ItemLocation Location, int Type, bool IsKey);

/// <summary>
/// Maps placement results by the map's global item ID, which Apply uses to look up each mapped
/// item.
/// </summary>
public sealed class ItemPlacementResult
{
    public required IReadOnlyDictionary<int, ItemAssignment> ByGlobalId { get; init; }
    public required IReadOnlyList<ItemAssignment> KeyOrder { get; init; }
    /// <summary>Keys given rather than placed: (stage, type).</summary>
    public required IReadOnlyList<(string Stage, int Type)> GivenKeys { get; init; }
    public required IReadOnlyList<string> Log { get; init; }
}

/// <summary>
/// Rewrites the room files to match an item placement.
///
/// Items are retyped in the room's item row slot and, where the map lists
/// opcode offsets, in the item arguments of those script opcodes.
/// Loaded rooms are rewritten in place in memory.
/// </summary>
public sealed class ItemPatcher
{
    private readonly RandoData _data;
    private readonly RoomArchive _archive;
    /// <summary>
    /// Expanded room bytes, edited in place. Current re-parses them on every call.
    /// </summary>
    private readonly Dictionary<RoomId, byte[]> _rooms = [];
    public List<RoomPatch> Patches { get; } = [];
    private readonly Dictionary<RoomId, List<byte>> _startOpcodes = [];
    private readonly Dictionary<RoomId, Func<RdxFile, RdxFile>> _rebuilds = [];
    /// <summary>Item IDs of each room as first loaded.</summary>
    private readonly Dictionary<RoomId, int[]> _originalItemIds = [];

    public ItemPatcher(RandoData data, RoomArchive archive)
    {
        _data = data;
        _archive = archive;
    }

    /// <summary>The rooms after patching, as files.</summary>
    public IReadOnlyDictionary<RoomId, RdxFile> ChangedRooms
    {
        get
        {
            // Current only reads these dictionaries, so parallel calls add no rooms while the keys
            // are in use.
            var ids = _rooms.Keys.ToArray();
            var files = new RdxFile[ids.Length];
            // Each room is a standalone file; the full-file re-emit is per-room CPU.
            Parallel.For(0, ids.Length, i => files[i] = Current(ids[i]));
            return ids.Zip(files).ToDictionary(x => x.First, x => x.Second);
        }
    }

    /// <summary>The room as it would be stored right now.</summary>
    public RdxFile Current(RoomId id)
    {
        var file = new RdxFile(_rooms.TryGetValue(id, out var b) ? b : _archive.ReadExpanded(id));
        // Fix the item textures against the room's original item IDs.
        if (_originalItemIds.TryGetValue(id, out var order))
            file = RdxItemTextures.Fix(file, order);
        // Start opcodes go in after the texture fix and before rebuilds, so rebuilds see the
        // extended procedure 0.
        if (_startOpcodes.TryGetValue(id, out var start))
            file = PrependToStart(file, start);
        // Structural rebuilds are applied last.
        return _rebuilds.TryGetValue(id, out var rebuild) ? rebuild(file) : file;
    }

    /// <summary>
    /// Registers a rebuild of the room's file. A room may carry several
    /// rebuilds; they are chained in the order they are set.
    /// </summary>
    public void SetRebuild(RoomId id, Func<RdxFile, RdxFile> rebuild)
    {
        // Loading the room makes ChangedRooms emit it even if nothing else touches it.
        Room(id);
        // Each new rebuild wraps the earlier ones. Setting A and then B yields B(A(file)).
        _rebuilds[id] = _rebuilds.TryGetValue(id, out var earlier)
            ? file => rebuild(earlier(file)) : rebuild;
    }

    /// <summary>NOP-out the bytes covered by <paramref name="spec"/> (0xF4 padding).</summary>
    public void Nop(RoomId id, OffsetSpec spec)
    {
        var file = new RdxFile(Room(id));
        // A spec that covers no opcode start fails here instead of silently doing nothing.
        if (!CvScriptReader.ReadOpcodes(file).Any(o => spec.Contains(o.Offset)))
            throw new InvalidDataException($"{id.BioRandId}: no opcode at {spec}");
        Nop(id, file, spec);
    }

    /// <summary>Whether the given opcodes occur within the opcode range <paramref name="spec"/>.</summary>
    public bool RangeHas(RoomId id, OffsetSpec spec, IReadOnlyCollection<byte> opcodes) =>
        CvScriptReader.ReadOpcodes(new RdxFile(Room(id)))
            .Any(o => spec.Contains(o.Offset) && opcodes.Contains(o.Opcode));

    /// <summary>
    /// Whether the loaded room still holds the opcode's bytes. A room that
    /// is not loaded yet counts as intact.
    /// </summary>
    public bool Intact(RoomId id, CvOpcode op)
    {
        // An unloaded room is read fresh from the archive, and those bytes carry no edits.
        if (!_rooms.TryGetValue(id, out var b)) return true;
        return b.AsSpan(op.Offset, op.Length).SequenceEqual(op.Bytes.Span);
    }

    /// <summary>Write one byte into a room's script, inside an opcode.</summary>
    public void PatchByte(RoomId id, int offset, byte value)
    {
        var b = Room(id);
        // Strictly inside, so the opcode's first byte can't be overwritten. An opcode at 0x100 of
        // length 4 accepts 0x101 to 0x103.
        if (!CvScriptReader.ReadOpcodes(new RdxFile(b)).Any(o => offset > o.Offset && offset < o.Offset + o.Length))
            throw new InvalidDataException($"{id.BioRandId}: 0x{offset:X} is not inside an opcode");
        b[offset] = value;
    }

    /// <summary>
    /// Queue script bytes to insert at the start of procedure 0 of the room.
    /// </summary>
    public void AddStartOpcodes(RoomId id, byte[] opcodes)
    {
        Room(id);
        if (!_startOpcodes.TryGetValue(id, out var list))
            _startOpcodes[id] = list = [];
        // Repeated calls append, so bytes queued first run first.
        list.AddRange(opcodes);
    }

    /// <summary>Procedure 0 of the re-parsed room, extended with the start opcodes.</summary>
    private static RdxFile PrependToStart(RdxFile file, List<byte> opcodes)
    {
        // Insertion is deferred to the re-parsed copy so the raw bytes never shift. The offsets
        // that PatchItem and Nop rely on stay valid.
        var b = file.ToBuilder();
        var script = b.Script;
        var procs = Enumerable.Range(0, script.Count).Select(i => script[i]).ToList();
        // The script must hold at least one procedure.
        procs[0] = opcodes.Concat(procs[0].ToArray()).ToArray();
        b.Script = RdxScript.FromProcedures(procs);
        return b.ToFile();
    }

    /// <summary>Loads a room on first use.</summary>
    private byte[] Room(RoomId id)
    {
        if (_rooms.TryGetValue(id, out var b)) return b;
        _rooms[id] = b = _archive.ReadExpanded(id);
        _originalItemIds[id] = new RdxFile(b).Items.ToArray().Select(i => i.ItemId).ToArray();
        return b;
    }

    /// <summary>Patches the mapped rooms' items to match the placement.</summary>
    public void Apply(ItemPlacementResult placement, RandoSettings settings)
    {
        foreach (var (roomKey, map) in _data.Map.Rooms)
        {
            var room = RoomId.ParseBioRand(roomKey);
            foreach (var item in map.Items ?? [])
            {
                if (item.DoorRando is { } dr && dr != settings.RandomDoors) continue;
                if (item.GlobalId is not { } gid || item.Type is not { } type) continue;
                // An unplaced item, or one keeping its type, causes no write.
                if (!placement.ByGlobalId.TryGetValue(gid, out var a) || a.Type == type) continue;
                PatchItem(room, item, type, a.Type);
            }
        }

        // Runs after all mapped rooms are patched, because it reads their item slot entries from
        // Patches.
        MirrorVariants();
    }

    private void PatchItem(RoomId id, MapRoomItem item, int from, int to)
    {
        var b = Room(id);
        var file = new RdxFile(b);
        // The item row slot: the map's, else resolved from the room; an item
        // with opcode offsets and no map slot is retyped in the script only.
        bool offsets = item.Offsets is { Length: > 0 };
        // Resolving by the target type as well lets an already retyped room still find its slot.
        var slot = item.ItemId ?? (offsets ? null : ResolveSlot(file, item.Id, from)
            ?? ResolveSlot(file, item.Id, to)
            ?? throw new InvalidDataException($"{id.BioRandId} item {item.Id}: no item slot found"));

        // The RDX item row: ItemId at entry offset 4.
        if (slot is { } s)
        {
            // Rows are 36 bytes, with a little-endian 16-bit ItemId at +4. Slot 2 sits at table
            // offset + 76.
            int iid = file.TableOffsetOf(RdxTable.Items) + s * 36 + 4;
            int cur = b[iid] | b[iid + 1] << 8;
            // A slot already holding the target is left alone and logged nowhere, so repeat runs
            // are harmless.
            if (cur != to)
            {
                if (cur != from)
                    throw new InvalidDataException(
                        $"{id.BioRandId} item slot {s} holds {cur}, expected {from}");
                b[iid] = (byte)to;
                b[iid + 1] = (byte)(to >> 8);
                // MirrorVariants parses the slot number back out of this exact "item slot N" text.
                Patches.Add(new(id, item.GlobalId!.Value, from, to, $"item slot {s}"));
            }
        }

        // The item arguments of the opcodes at the item's offsets.
        if (offsets)
        {
            var ops = CvScriptReader.ReadOpcodes(file)
                .ToDictionary(o => o.Offset);
            foreach (var spec in item.Offsets!)
            {
                if (!ops.TryGetValue(spec.Start, out var op))
                    throw new InvalidDataException($"{id.BioRandId}: no opcode at {spec}");
                bool wrote = false;
                foreach (int p in CvOpcodes.ItemPositions(op))
                {
                    if (op.Bytes.Span[p] != from) continue;
                    b[op.Offset + p] = (byte)to;
                    wrote = true;
                }
                // Nothing was written, but an argument already holding the target means the opcode
                // was patched earlier.
                if (wrote) Patches.Add(new(id, item.GlobalId!.Value, from, to, $"{op.Name} at {spec}"));
                else if (!CvOpcodes.ItemPositions(op).Any(p => op.Bytes.Span[p] == to))
                    throw new InvalidDataException(
                        $"{id.BioRandId}: {op.Name} at {spec} does not hold item {from}");
            }
        }

        // Runs after the retypes, using the same parsed opcode offsets.
        foreach (var nop in item.Nop ?? [])
            Nop(id, file, nop);
    }

    /// <summary>
    /// The item row slot of the aot's type-4 states that holds the given
    /// item type (see <see cref="AotStates"/>).
    /// </summary>
    public static int? ResolveSlot(RdxFile file, int aotIndex, int type)
    {
        var ops = CvScriptReader.ReadOpcodes(file);
        var items = file.Items;
        var states = AotStates.Read(file, ops).Get(aotIndex);
        foreach (var s in states)
        {
            // Only type-4 states name an item row (Prm0). An out-of-range Prm0 is ignored.
            if (s.Type != 4) continue;
            if (s.Prm0 < items.Length && items[s.Prm0].ItemId == type)
                return s.Prm0;
        }
        return null;
    }

    /// <summary>NOP-out an opcode range (0xF4 = padding).</summary>
    private void Nop(RoomId id, RdxFile file, OffsetSpec spec)
    {
        var b = Room(id);
        // Every opcode starting inside the spec is padded over its whole length, even past the
        // spec's end.
        foreach (var op in CvScriptReader.ReadOpcodes(file).Where(o => spec.Contains(o.Offset)))
            Array.Fill(b, (byte)0xF4, op.Offset, op.Length);
    }

    /// <summary>
    /// Copies item slot patches onto the unmapped rooms with the same stage
    /// and room number, for items of the same type at the same position.
    /// </summary>
    private void MirrorVariants()
    {
        var mapped = _data.Map.Rooms.Keys.Select(RoomId.ParseBioRand).ToHashSet();
        // Only item row patches are mirrored. Script argument patches are not.
        var itemSlotPatches = Patches.Where(p => p.Where.StartsWith("item slot", StringComparison.Ordinal)).ToList();
        foreach (var variant in RoomTable.All.Where(r => !mapped.Contains(r)))
        {
            var patches = itemSlotPatches.Where(p => p.Room.Stage == variant.Stage
                                                  && p.Room.Room == variant.Room).ToList();
            if (patches.Count == 0) continue;
            // The variant is read without loading it. Room(variant) loads it only once a match is
            // written.
            var file = _rooms.TryGetValue(variant, out var b) ? new RdxFile(b) : _archive.ReadRoom(variant);
            var items = file.Items;
            int iid = file.TableOffsetOf(RdxTable.Items);
            for (int i = 0; i < items.Length; i++)
            {
                foreach (var p in patches)
                {
                    // Reads the mapped room's current bytes. Only positions matter here, and
                    // retyping leaves them unchanged.
                    var src = new RdxFile(Room(p.Room)).Items;
                    // Same item type at the same position
                    if (items[i].ItemId != p.From
                        || Distance(items[i].Position,
                            src[int.Parse(p.Where["item slot ".Length..])].Position) > 2)
                        continue;
                    int entry = iid + i * 36 + 4;
                    var variantBytes = Room(variant);
                    variantBytes[entry] = (byte)p.To;
                    variantBytes[entry + 1] = (byte)(p.To >> 8);
                    Patches.Add(new(variant, p.GlobalId, p.From, p.To, $"item slot {i} (as {p.Room})"));
                    // A variant row takes at most one patch.
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Euclidean distance. (0,0,0) to (1,2,2) is 3, beyond the limit of 2.
    /// </summary>
    private static float Distance(RdxVectorF a, RdxVectorF b) =>
        MathF.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y) + (a.Z - b.Z) * (a.Z - b.Z));
}
