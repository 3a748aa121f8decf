using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Rentador.Formats;
using Rentador.Formats.Rdx;
using Rentador.Formats.Script;
using Rentador.Rando.Data;
using Rentador.Rando.Items;

namespace Rentador.Rando.Enemies;

public sealed class EnemyRandomizer
{
    private readonly RandoData _data;
    private readonly RoomArchive _archive;
    private readonly RandoSettings _settings;
    private readonly Rng _rng;
    private readonly Rng _placeRng;
    private readonly int _difficulty;
    private int _reused;

    // Rows are the difficulty setting (0 to 3), columns the difficulty of the candidate kind.
    private static readonly double[][] Weights =
    [
        [4, 3, 1, 0.25],
        [2, 3, 2, 1   ],
        [1, 2, 3, 2   ],
        [0.5, 1, 3, 4 ],
    ];
    public const int MemoryMargin = 65536;
    /// <summary>Room size set aside for each added enemy.</summary>
    public const int MemoryPerEnemy = 32768;
    /// <summary>Limit on enemies placed in one room.</summary>
    public const int MaxPlaced = 16;
    /// <summary>How far spots try to be apart.</summary>
    public const float Spacing = 10f;
    private const int Bat = 7;
    /// <summary>Filled lazily for specs in <c>enemies.json</c>.</summary>
    private readonly Dictionary<string, RdxEnemyDonor?> _donors = [];
    /// <summary>Reset flags handed to each room's added copies.</summary>
    private readonly Dictionary<(int Stage, int Room), List<int>> _roomFlags = [];
    /// <summary>Flags no room uses, seeded by <see cref="Placements"/>.</summary>
    private readonly Queue<int> _freeFlags = [];
    /// <summary>Flags handed out so far, reused once the free ones run out.</summary>
    private readonly List<int> _givenFlags = [];
    /// <summary>Times an already-given flag was handed out again.</summary>
    public int SharedFlags => _reused;
    /// <summary>Rooms whose enemies are all gone.</summary>
    public List<RoomId> Cleared { get; } = [];

    public EnemyRandomizer(RandoData data, RoomArchive archive, RandoSettings settings, Rng rng, Rng? placeRng = null)
    {
        _data = data;
        _archive = archive;
        _settings = settings;
        _rng = rng;
        // With a separate placeRng, placement draws leave the kind picks of _rng untouched.
        _placeRng = placeRng ?? rng;
        // The difficulty is a row of Weights, so it is kept within 0 to 3.
        _difficulty = Math.Clamp(settings.EnemyDifficulty, 0, 3);
    }

    public List<EnemyRoomChange> Apply(ItemPatcher rooms)
    {
        EnemyCatalog catalog = _data.Enemies;
        HashSet<string> scripted = [.. catalog.ScriptedOpcodes];
        List<Room> all = [];
        // Room files are read in parallel before the rooms are looked at in order.
        string[] keys = [.. _data.Map.Rooms.Keys.Where(k => RoomId.TryParseBioRand(k, out RoomId id) && RoomTable.Contains(id))];
        RdxFile[] files = new RdxFile[keys.Length];
        // Each task writes only its own slot, so files stay in step with keys for the Zip.
        Parallel.For(0, keys.Length, i => { files[i] = _archive.ReadRoom(RoomId.ParseBioRand(keys[i])); });
        Dictionary<string, RdxFile> parsed = keys.Zip(files).ToDictionary(x => x.First, x => x.Second);
        // Ordinal order keeps the rooms, and so the random draws, in the same order on every run.
        foreach (var (key, original) in _data.Map.Rooms.OrderBy(kv => kv.Key, StringComparer.Ordinal))
        {
            if (catalog.KeepRooms.Contains(key)) continue;
            // A spec without a door setting always applies; otherwise it must match RandomDoors.
            MapRoomEnemies? spec = original.Enemies?.FirstOrDefault(s => s.DoorRando is not bool paired || paired == _settings.RandomDoors);
            if (spec?.Restricted == true) continue;

            if (!RoomId.TryParseBioRand(key, out RoomId id)) continue;
            if (!RoomTable.Contains(id)) continue;
            RdxFile room = parsed[key];
            RdxEnemyLayout layout = RdxEnemyLayout.Read(room);
            if (!layout.IsConsistent) continue;
            if (layout.Enemies.Any(e => !e.HasModel)) continue;
            List<CvOpcode> opcodes = [.. CvScriptReader.ReadOpcodes(room)];
            if (opcodes.Any(o => scripted.Contains(o.Name))) continue;   // hand-scripted

            List<RdxEnemyAssets> targets = layout.Enemies.Where(e => catalog.Replaceable.Contains(e.Type)).ToList();

            // Enemies named by a work opcode whose second byte is 1 are left out; the third byte
            // is read as the enemy index, and shorter opcodes are ignored.
            HashSet<int> controlled = [.. opcodes.Where(o => catalog.WorkOpcodes.Contains(o.Name) && o.Bytes.Length >= 3 && o.Bytes.Span[1] == 1).Select(o => (int)o.Bytes.Span[2])];
            targets.RemoveAll(t => controlled.Contains(t.Index));

            all.Add(new Room(key, id, spec, room, layout, opcodes, targets));
        }

        List<EnemyRoomChange> changes = [];
        Dictionary<string, IReadOnlyList<EnemySpots.Spot>?> positions = _settings.RandomEnemyPlacements ? Placements(all) : [];
        foreach (Room room in all)
        {
            // Rooms without an entry keep their spots and are swapped; a null entry clears the
            // room; spots populate it, falling back to a swap if no kind fits.
            EnemyRoomChange? change = !positions.TryGetValue(room.Key, out IReadOnlyList<EnemySpots.Spot>? spots) ? (room.Targets.Count != 0 ? Swap(rooms, room) : null)
                : spots is null ? Clear(rooms, room)
                : Populate(rooms, room, spots) ?? (room.Targets.Count != 0 ? Swap(rooms, room) : null);
            if (change is not null) changes.Add(change);
        }
        return changes;
    }

    private EnemyRoomChange? Swap(ItemPatcher rooms, Room room)
    {
        List<RdxEnemyAssets> targets = room.Targets;

        List<EnemyKind> kinds = Kinds(room.Spec).Where(k => k.MaxAt(_difficulty) >= targets.Count).ToList();
        // Kinds over their count limit are only a fallback when an original enemy's kind is switched off.
        bool unwanted = targets.Any(t =>
        {
            List<EnemyKind> matching = _data.Enemies.Types.Where(k => k.Type == t.Type && (k.Version is null || k.Version == t.ModelVersion)).ToList();
            return matching.Count > 0 && matching.All(k => Weight(k) == 0);
        });
        // Kinds above their count limit are tried only when some original kind has every matching
        // kind at weight zero.
        List<EnemyKind> others = unwanted ? Kinds(room.Spec).Where(k => k.MaxAt(_difficulty) < targets.Count).ToList() : [];

        while (kinds.Count != 0 || others.Count != 0)
        {
            // The fallback kinds are used once the wanted ones are exhausted.
            if (kinds.Count == 0) (kinds, others) = (others, []);
            // Pick by weight; each kind is tried once.
            EnemyKind kind = _rng.NextWeighted(kinds.Select(k => (k, Weight(k))).ToList());
            kinds.Remove(kind);

            List<RdxEnemyDonor>? plan = Plan(kind, targets.Count);
            if (plan is null) continue;
            Dictionary<int, RdxEnemyDonor> replacements = targets.Select((t, i) => (t.Index, plan[i])).ToDictionary(x => x.Index, x => x.Item2);

            Func<RdxFile, RdxFile> build = file => RdxEnemyRewriter.Replace(file, replacements);
            // Bats replaced by another kind are moved to spots on the floor.
            if (kind.Type != Bat && targets.Any(t => t.Type == Bat))
            {
                Dictionary<int, RdxVectorF>? floor = FloorPlaces(room, [.. targets.Where(t => t.Type == Bat)], kind);
                if (floor is null) continue;
                List<RdxEnemySlot> slots = room.Layout.Enemies.Select(e => new RdxEnemySlot(e.Index, replacements.GetValueOrDefault(e.Index), floor.TryGetValue(e.Index, out RdxVectorF at) ? at : (RdxVectorF?)null)).ToList();
                build = file => RdxEnemyRewriter.Rebuild(file, slots);
            }
            RdxFile? rebuilt = Rebuild(rooms, room.Id, build, 0);
            if (rebuilt is null) continue;

            // Nops are applied only after a rebuild fits.
            foreach (OffsetSpec nop in room.Spec?.Nop ?? []) rooms.Nop(room.Id, nop);
            rooms.SetRebuild(room.Id, build);
            return Change(room, rebuilt, kind, targets.Count, plan);
        }
        return null;
    }

    /// <summary>
    /// A spot on the floor below each bat, kept apart from the ones chosen before it.
    /// </summary>
    private Dictionary<int, RdxVectorF>? FloorPlaces(Room room, List<RdxEnemyAssets> bats, EnemyKind kind)
    {
        List<EnemySpots.Spot> available = [.. EnemySpots.Find(room.Original, EnemySpots.Known(room.Id, _archive, _data)).Where(s => s.Fits(kind.Radius))];
        Dictionary<int, RdxVectorF> result = [];
        foreach (RdxEnemyAssets bat in bats)
        {
            RdxVectorF at = bat.Entry.Position;
            EnemySpots.Spot? chosen = available
                .Where(s => s.Position.Y <= at.Y && result.Values.All(r => Distance(r, s.Position) >= 5f))
                .OrderBy(s => Distance(s.Position, at)).ThenBy(s => at.Y - s.Position.Y)
                .FirstOrDefault();
            // One bat without a spot rejects this kind for the room.
            if (chosen is null) return null;
            result[bat.Index] = chosen.Position;
        }
        return result;
    }

    /// <summary>
    /// The rooms whose enemies move, the rest are where they are.
    /// </summary>
    private Dictionary<string, IReadOnlyList<EnemySpots.Spot>?> Placements(List<Room> all)
    {
        EnemyCatalog catalog = _data.Enemies;
        HashSet<string> saveRooms = Generator.SaveRoomKeys(_data);
        List<Room> eligible = [.. all.Where(r =>
            r.Spec?.KeepPositions != true
            && (_settings.EnemiesInSaveRooms || !saveRooms.Contains(r.Key))
            && r.Original.Script.Count >= 2
            && !r.Layout.Enemies.Any(e => e.Type is > 0 and <= 40 && !catalog.Replaceable.Contains(e.Type) && e.Type != Bat)
            && !(r.Targets.Count == 0 && r.Layout.Enemies.Any(e => e.Type > 90)))];
        IReadOnlyList<EnemySpots.Spot>?[] spots = new IReadOnlyList<EnemySpots.Spot>?[eligible.Count];
        Parallel.For(0, eligible.Count, i => { spots[i] = EnemySpots.Find(eligible[i].Original, EnemySpots.Known(eligible[i].Id, _archive, _data)); });

        // Only rooms with spots take part; the setting picks a share of them.
        List<(Room Room, IReadOnlyList<EnemySpots.Spot> Spots)> withSpots = [.. eligible.Select((r, i) => (r, spots[i]!)).Where(x => x.Item2.Count != 0)];
        // The setting's share of rooms with spots, rounded down. Setting 3 with 20 rooms gives 8;
        // the other shuffled rooms map to null and are cleared.
        int populated = (int)(Math.Clamp(_settings.EnemyRooms, 0, 7) / 7.0 * withSpots.Count);
        List<(Room Room, IReadOnlyList<EnemySpots.Spot> Spots)> shuffled = _placeRng.Shuffle(withSpots);
        var result = new Dictionary<string, IReadOnlyList<EnemySpots.Spot>?>();
        for (int i = 0; i < shuffled.Count; i++)
        result[shuffled[i].Room.Key] = i < populated ? shuffled[i].Spots : null;

        EnemyFlags flags = EnemyFlags.Of(_archive);
        // Flags 0 to 511 that no room uses are queued for added copies.
        foreach (int free in Enumerable.Range(0, EnemyFlags.Count).Where(f => !flags.Used.Contains(f))) _freeFlags.Enqueue(free);
        return result;
    }

    /// <summary>
    /// Every enemy in the room is hidden and some come back once at the spot. The extra copies re-place the whole room.
    /// </summary>
    private EnemyRoomChange? Populate(ItemPatcher rooms, Room room, IReadOnlyList<EnemySpots.Spot> spots)
    {

        var (keep, use) = Hideable(room);
        int quantity = Math.Clamp(_settings.EnemyQuantity, 0, 15) + 1;
        List<EnemyKind> kinds = Kinds(room.Spec)
            .Where(k => k.MaxAt(_difficulty) >= keep.Count && spots.Count(s => s.Fits(k.Radius)) >= Math.Max(keep.Count, 1))
            .ToList();

        while (kinds.Count != 0)
        {
            EnemyKind kind = _rng.NextWeighted(kinds.Select(k => (k, Weight(k))).ToList());
            kinds.Remove(kind);
            // At most the kind's limit at this difficulty and MaxPlaced, whatever quantity asks
            // for.
            int want = Math.Min(Math.Min(_placeRng.Next(1, quantity * 2), kind.MaxAt(_difficulty)), MaxPlaced);
            List<EnemySpots.Spot> picked = Pick(spots, Math.Max(want, keep.Count), kind.Radius);
            // Every kept enemy must get a spot; fewer picked spots reject the kind.
            int count = Math.Max(keep.Count, Math.Min(want, picked.Count));
            if (picked.Count < count) continue;

            List<RdxEnemyAssets> moved = [.. keep.Concat(use).Take(count)];
            List<RdxEnemyAssets> hidden = [.. use.Where(u => !moved.Contains(u))];

            // Fewer added copies are tried when the room gets too big.
            for (int more = count - moved.Count; more >= 0; --more)
            {
                int total = moved.Count + more;
                // Plan order is the moved enemies, then the added copies, then the hidden ones at
                // total + i, so every slot gets its own entry.
                List<RdxEnemyDonor>? plan = Plan(kind, total + hidden.Count);
                if (plan is null) break;

                // Slots are addressed by enemy Index, which must equal the enemy's position in the
                // layout.
                var slots = room.Layout.Enemies.Select(e => new RdxEnemySlot(e.Index)).ToList();
                for (int i = 0; i < moved.Count; i++)
                slots[moved[i].Index] = new RdxEnemySlot(moved[i].Index, plan[i], picked[i].Position, Direction());
                for (int i = 0; i < hidden.Count; i++)
                slots[hidden[i].Index] = new RdxEnemySlot(hidden[i].Index, plan[total + i]);

                List<int> flags = FlagsFor(room.Id, more);
                var start = new List<byte>();
                var frame = new List<byte>();
                foreach (RdxEnemyAssets h in hidden) start.AddRange(EnemyFlags.MarkDead(FlagOf(room, h.Index)));
                for (int i = 0; i < more; i++)
                {
                    // Added copies get indexes after every existing enemy, and each hides itself
                    // at start if its own flag says it died.
                    int index = slots.Count;
                    slots.Add(new RdxEnemySlot(null, plan[moved.Count + i], picked[moved.Count + i].Position, Direction()));
                    start.AddRange(EnemyFlags.HideIfDead(index, flags[i]));
                    frame.AddRange(EnemyFlags.MarkDeath(index, flags[i]));
                }

                RdxFile? rebuilt = Rebuild(rooms, room.Id, file => Prepend(RdxEnemyRewriter.Rebuild(file, slots), start, frame), more);
                if (rebuilt is null) continue;

                foreach (OffsetSpec nop in room.Spec?.Nop ?? []) rooms.Nop(room.Id, nop);
                rooms.SetRebuild(room.Id, file => Prepend(RdxEnemyRewriter.Rebuild(file, slots), start, frame));
                return Change(room, rebuilt, kind, total, plan) with { Added = more, Hidden = hidden.Count, Moved = true };
            }
        }
        return null;
    }

    /// <summary>
    /// Marks every hideable enemy dead when the room starts.
    /// </summary>
    private EnemyRoomChange? Clear(ItemPatcher rooms, Room room)
    {
        var (keep, hideable) = Hideable(room);
        if (hideable.Count != 0)
        {
            List<byte> start = [.. hideable.SelectMany(h => EnemyFlags.MarkDead(FlagOf(room, h.Index)))];
            rooms.SetRebuild(room.Id, file => Prepend(file, start, []));
        }
        // The room counts as cleared only when nothing had to stay; no change entry is returned.
        if (keep.Count == 0) Cleared.Add(room.Id);
        return null;
    }

    /// <summary>
    /// Splits the targets into those that must stay and those whose death flag can hide them.
    /// </summary>
    private (List<RdxEnemyAssets> Keep, List<RdxEnemyAssets> Hideable) Hideable(Room room)
    {
        Dictionary<int, int> flags = EnemyFlags.ByEnemy(room.Opcodes);
        IReadOnlySet<int> story = EnemyFlags.Of(_archive).Story;
        // Only targets with a death flag outside the story flags can be hidden.
        List<RdxEnemyAssets> hideable = [.. room.Targets.Where(t => flags.TryGetValue(t.Index, out int bit) && !story.Contains(bit))];
        return ([.. room.Targets.Except(hideable)], hideable);
    }

    /// <summary>
    /// Only called for hideable enemies, which always have a flag.
    /// </summary>
    private static int FlagOf(Room room, int enemy) => EnemyFlags.ByEnemy(room.Opcodes)[enemy];

    /// <summary>
    /// Up to <paramref name="count"/> spots, where possible at least <see cref="Spacing"/> apart and otherwise still apart.
    /// </summary>
    private List<EnemySpots.Spot> Pick(IReadOnlyList<EnemySpots.Spot> spots, int count, float radius)
    {
        List<EnemySpots.Spot> fits = _placeRng.Shuffle(spots.Where(s => s.Fits(radius)));
        List<EnemySpots.Spot> picked = [];
        // The spacing is relaxed step by step until enough spots are picked.
        foreach (float spacing in new[] { Spacing, 5f, 0f })
        foreach (EnemySpots.Spot spot in fits)
        {
            if (picked.Count >= count) return picked;
            if (!picked.Contains(spot) && picked.All(p => Distance(p.Position, spot.Position) >= spacing)) picked.Add(spot);
        }
        return picked;
    }

    /// <summary>
    /// A turn from -0x8000 up to 0x7FFF.
    /// </summary>
    private int Direction() => _placeRng.Next(-0x8000, 0x8000);

    /// <summary>
    /// The room's reset flags, grown by freed bits when new copies are needed. A retry keeps what it had.
    /// </summary>
    private List<int> FlagsFor(RoomId id, int count)
    {
        if (!_roomFlags.TryGetValue((id.Stage, id.Room), out List<int>? flags)) _roomFlags[(id.Stage, id.Room)] = flags = [];
        while (flags.Count < count)
        if (_freeFlags.Count != 0)
        {
            int bit = _freeFlags.Dequeue();
            _givenFlags.Add(bit);
            flags.Add(bit);
        }
        else flags.Add(_givenFlags[_reused++ % _givenFlags.Count]);
        // A copy of the first count flags is returned and the room's list keeps any extras. A
        // retry with fewer copies reuses the same flags and takes no new ones.
        return [.. flags.Take(count)];
    }

    private static RdxFile? Rebuild(ItemPatcher rooms, RoomId id, Func<RdxFile, RdxFile> build, int added)
    {
        try
        {
            RdxFile current = rooms.Current(id);
            // An unreadable layout throws and stops the run; a rewriter conflict only rejects this
            // attempt.
            if (!RdxEnemyLayout.Read(current).IsConsistent)
            throw new InvalidDataException($"{id}: enemy data not understood after earlier changes");
            RdxFile rebuilt = build(current);
            // The size limit shrinks by MemoryPerEnemy for each added copy; with 2 copies it is
            // 65536 lower. Too big returns null so the caller tries fewer copies or another kind.
            return rebuilt.Length <= 11094912 - added * MemoryPerEnemy ? rebuilt : null;
        }
        catch (RdxEnemyRewriter.ConflictException)
        {
            return null;
        }
    }

    private static RdxFile Prepend(RdxFile file, IReadOnlyCollection<byte> start, IReadOnlyCollection<byte> frame)
    {
        if (start.Count == 0 && frame.Count == 0) return file;
        RdxFile.Builder b = file.ToBuilder();
        RdxScript script = b.Script;
        var procedures = Enumerable.Range(0, script.Count).Select(i => script[i]).ToList();
        // Start bytes go before procedure 0 and frame bytes before procedure 1; the rest of the
        // script is kept as is.
        procedures[0] = start.Concat(procedures[0].ToArray()).ToArray();
        procedures[1] = frame.Concat(procedures[1].ToArray()).ToArray();
        b.Script = RdxScript.FromProcedures(procedures);
        return b.ToFile();
    }

    private EnemyRoomChange Change(
        Room room, RdxFile rebuilt, EnemyKind kind, int count,
        List<RdxEnemyDonor> plan)
    {
        // When another kind stays in the room, no single donor is reported.
        bool secondType = RdxEnemyLayout.Read(rebuilt).Enemies.Any(e => e.Type is > 0 and <= 30 && e.Type != kind.Type);
        List<RoomId> donors = [.. plan.Select(d => d.Room).Distinct()];
        return new EnemyRoomChange(
            Room: room.Id,
            Key: room.Key, Count: count,
            OldTypes: [.. room.Targets.Select(t => t.Type)],
            NewKind: kind, Donors: donors,
            SoundFrom: secondType ? null : donors[0]
        );
    }

    private List<EnemyKind> Kinds(MapRoomEnemies? spec)
    {
        List<EnemyKind> kinds = [.. _data.Enemies.Types.Where(k => Weight(k) > 0).Where(k => spec?.IncludeTypes is not { Length: > 0 } include || include.Contains(k.Type)).Where(k => spec?.ExcludeTypes is not { } exclude || !exclude.Contains(k.Type))];
        int maxKind = Math.Min(spec?.MaxDifficulty ?? 3, 3);
        // When every kind is above the room's limit, the easiest of them is allowed, so the room
        // still gets a kind.
        if (kinds.Count != 0 && kinds.All(k => k.Difficulty > maxKind)) maxKind = kinds.Min(k => k.Difficulty);
        return [.. kinds.Where(k => k.Difficulty <= maxKind)];
    }

    private double Weight(EnemyKind kind)
    {
        // Ratios replace the table. With difficulty 1, a kind of difficulty 2 and weight 1.5
        // scores 2 × 1.5 = 3; untested kinds score 0 in table mode only.
        return _settings.EnemyRatios.Count == 0
            ? kind.Untested ? 0 : Weights[_difficulty][kind.Difficulty] * kind.Weight
            : kind.RatioIn(_settings);
    }

    /// <summary>
    /// <c>count</c> donors, taken in turn from one or two of the kind's donor entries.
    /// </summary>
    private List<RdxEnemyDonor>? Plan(EnemyKind kind, int count)
    {
        // A second donor entry is used only for more than two enemies, and donors alternate: A B A
        // B A for five.
        List<RdxEnemyDonor> donors = [.. _rng.Shuffle(kind.Donors).Take(kind.Donors.Length > 1 && count > 2 ? 2 : 1).Select(d => Donor(kind, d)!)];
        if (donors.Any(d => d is null)) return null;
        return [.. Enumerable.Range(0, count).Select(i => donors[i % donors.Count])];
    }

    /// <summary>An entry of <c>enemies.json</c> as <c>ROOM#index</c>.</summary>
    private RdxEnemyDonor? Donor(EnemyKind kind, string spec)
    {
        if (_donors.TryGetValue(spec, out RdxEnemyDonor? cached)) return cached;
        string[] parts = spec.Split('#');
        RoomId id = RoomId.ParseName(parts[0]);
        RdxFile file = _archive.ReadRoom(id);
        RdxEnemyDonor donor = RdxEnemyDonor.From(id, file, int.Parse(parts[1]), kind.Effect)
            ?? throw new InvalidDataException($"enemies.json: {spec} ({kind.Name}) cannot be copied.");
        if (donor.Type != kind.Type || (kind.Version is not null && donor.ModelVersion != kind.Version)) throw new InvalidDataException($"enemies.json: {spec} is type {donor.Type} version {donor.ModelVersion}, not {kind.Name}.");
        return _donors[spec] = donor;
    }

    /// <summary>
    /// Only X and Z count, so height is ignored: (0,5,0) to (3,0,4) is 5.
    /// </summary>
    private static float Distance(RdxVectorF a, RdxVectorF b) => MathF.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Z - b.Z) * (a.Z - b.Z));

    private sealed record Room(string Key, RoomId Id, MapRoomEnemies? Spec, RdxFile Original, RdxEnemyLayout Layout, IReadOnlyList<CvOpcode> Opcodes, List<RdxEnemyAssets> Targets);
}
