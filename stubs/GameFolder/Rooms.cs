// Stand-in for the game's install folder: the rooms part. Writes RDX_LNK.AFS, every room of
// RoomTable, each the small room the built-in map (rdt.json) describes.
using Rentador.Formats;
using Rentador.Formats.Models;
using Rentador.Formats.Rdx;
using Rentador.Formats.Script;
using Rentador.Rando.Data;

namespace Rentador.Stubs;

public static class StandInRooms
{
    /// <summary>Procedures 0 (room start) and 1 (every frame) of the mapped rooms, as hex.</summary>
    private static readonly Dictionary<string, (string Start, string Frame)> Scripts = new()
    {
        ["1000"] = ("51 01 23 00 01 00 01 00", ""),
        ["1010"] = ("51 07 23 00 03 00 02 00", "05 0A 0A 00 01 00"),
        ["1020"] = ("51 04 23 00 02 00 04 00 05 07 01 00 00 00 22 00 40 00 22 01 41 00", "0D 00 40 00 0D 01 41 00 01 05 06 10 01 05 03"),
        ["1030"] = ("51 07 23 00 05 00 02 00", ""),
        ["2000"] = ("51 02 23 00 06 00 05 00 22 00 42 00 22 01 43 00", "0D 00 42 00 0D 01 43 00 05 01 01 00 00 00 01 0D 04 07 04 00 00 01 05 03 20 00 00 01 03"),
        ["2020"] = ("51 02 23 00 08 00 02 00", ""),
        ["2050"] = ("51 01 23 00 04 00 01 00 01 0D 04 03 21 00 00 00 05 03 22 00 00 01 03", "53 05 00 00"),
        ["2080"] = ("51 07 23 00 07 00 02 00 55 00 00 00 04 01 05", "05 0A 0A 00 01 00"),
        ["3000"] = ("51 05 23 00 0B 00 05 00 11 3E 22 00 44 00 22 01 45 00",
            "0D 00 44 00 0D 01 45 00 01 0D 04 03 45 00 00 01 05 03 23 00 00 01 03 01 0D 04 07 09 00 00 01 05 03 24 00 00 01 03"),
        ["3010"] = ("51 05 23 00 0A 00 02 00 23 00 0E 00 03 00", ""),
        ["3070"] = ("51 08", "05 0A 0A 00 01 00 01 15 04 0A 17 00 02 00 04 07 12 00 00 00 11 03 05 07 12 00 00 01 03"),
        ["4010"] = ("51 05 23 00 0D 00 02 00", "01 0E 04 0A 17 00 01 00 33 00 00 00 04 03 05 03"),
        ["4030"] = ("51 06 23 00 09 00 02 00 25 00 00 00 02 00 04 00 00", "07 07 00 00 00 37 00 00 00 02 00 04"),
        ["70A0"] = ("51 03", "01 0E 04 0A 17 00 01 00 33 00 00 00 09 00 02 03"),
        ["8180"] = ("51 01 23 00 0C 00 02 00", ""),
        ["9000"] = ("51 03 23 00 20 00 02 00", ""),
        ["9010"] = ("51 06 23 00 22 00 03 00 22 00 46 00 22 01 47 00 22 02 48 00", "0D 00 46 00 0D 01 47 00 0D 02 48 00"),
        ["9020"] = ("51 04 23 00 24 00 03 00", ""),
        ["9030"] = ("51 05", ""),
        ["9040"] = ("51 08 23 00 21 00 02 00", "05 0A 0A 00 01 00"),
        ["9050"] = ("51 04 23 00 23 00 03 00 23 00 0E 00 04 00 22 00 49 00", "0E 00 49 00"),
        // Unmapped save rooms.
        ["8160"] = ("", "05 0A 0A 00 01 00"),
        ["8161"] = ("", "05 0A 0A 00 01 00"),
    };

    /// <summary>Rooms whose map names file offsets: procedure 0's first opcode lies at 0x8000.</summary>
    private static readonly HashSet<string> Pinned = ["1020", "2050", "3070", "4010", "4030", "70A0"];
    private const int PinnedScript = 0x8000;

    /// <summary>Trigger areas the map does not name: (room, area) -> kind 0 door to (stage, room, entrance) or kind 3 event.</summary>
    private static readonly Dictionary<(string, int), (byte Kind, byte Stage, byte Room, byte Entrance)> ExtraAots = new()
    {
        [("1000", 2)] = (0, 1, 0x05, 0),
        [("3070", 2)] = (3, 0, 0, 0),
    };

    private static readonly HashSet<string> ItemBoxes = ["1010", "1030", "2080", "3070", "9040", "8160", "8161"];
    private static readonly HashSet<string> Geometry = ["1020", "2000", "2020", "3000", "9010"];

    /// <summary>Enemies (and NPCs, types 91 and up) with their model version and position.</summary>
    private static readonly Dictionary<string, (short Type, int Version, float X, float Y, float Z)[]> Enemies = new()
    {
        ["1020"] = [(1, 0, 50, 0, 50), (1, 0, 60, 0, 40)],
        ["2000"] = [(2, 0, 40, 0, 60), (2, 0, 60, 0, 60)],
        ["3000"] = [(1, 1, 50, 0, 50), (1, 1, 60, 0, 40)],
        ["9010"] = [(7, 0, 50, 15, 50), (7, 0, 40, 15, 40), (7, 0, 60, 15, 40)],
        ["9050"] = [(1, 0, 50, 0, 50)],
        ["9030"] = [(30, 0, 50, 0, 50)],
        ["2050"] = [(91, 0, 50, 0, 50)],
        ["9000"] = [(92, 0, 50, 0, 50)],
        ["9020"] = [(96, 0, 50, 0, 50)],
        ["3010"] = [(97, 0, 50, 0, 50)],
    };

    private static readonly RdxVectorF[] Entrances = [new(10, 0, 10), new(90, 0, 10), new(10, 0, 90), new(90, 0, 90), new(50, 0, 10), new(50, 0, 90)];

    public static void Write(string dir)
    {
        var data = RandoData.Load();
        var rooms = RoomTable.All.AsParallel().AsOrdered().Select(id => Prs.Compress(Build(id, data).Data.Span)).ToList();
        AfsWriter.Write(rooms, Path.Combine(dir, "RDX_LNK.AFS"));
    }

    /// <summary>The room as the stand-in holds it; 1001 is a copy of 1000.</summary>
    public static RdxFile Build(RoomId id, RandoData data)
    {
        var key = id == new RoomId(1, 0, 1) ? "1000" : id.BioRandId;
        var map = data.Map.Rooms.GetValueOrDefault(key);
        var (start, frame) = Scripts.GetValueOrDefault(key, ("", ""));

        // Trigger areas: the map's doors (doors a script calls are events) and pickups, then the extras.
        var aots = new SortedDictionary<int, RdxAot>();
        foreach (var door in map?.Doors ?? [])
        {
            var target = RoomId.ParseBioRand(door.Target!);
            var at = Entrances[door.EntranceId ?? 0];
            foreach (var area in new[] { door.Id, door.AltId }.OfType<int>())
                aots[area] = door.Offsets is { Length: > 0 } ? Aot(3, 0, 0, 0, at) : Aot(0, (byte)target.Stage, (byte)target.Room, (byte)(door.EntranceId ?? 0), at);
        }
        var items = map?.Items ?? [];
        for (var slot = 0; slot < items.Length; slot++)
            if (items[slot].Id < 254) aots[items[slot].Id] = Aot(4, (byte)slot, 0, 0, ItemAt(slot));
        foreach (var ((room, area), (kind, stage, target, entrance)) in ExtraAots)
            if (room == key) aots[area] = Aot(kind, stage, target, entrance, new(30, 0, 30));

        var entrances = Math.Max(1, data.Map.Rooms.Values.SelectMany(r => r.Doors ?? []).Where(d => d.Target == key).Select(d => (d.EntranceId ?? 0) + 1).DefaultIfEmpty(0).Max());
        var enemies = Enemies.GetValueOrDefault(key, []);
        var afterCounts = new byte[28];
        BitConverter.TryWriteBytes(afterCounts.AsSpan(24), 100f);
        var builder = new RdxFile.Builder
        {
            Header = new RdxHeader { TableOffset = RdxFile.RomWorkOffset },
            AfterCounts = afterCounts,
            Aots = [.. aots.Values],
            Items = [.. items.Select((item, slot) => new RdxItem { ItemId = item.Type ?? 0, Position = ItemAt(slot) })],
            Objects = ItemBoxes.Contains(key) ? [new RdxObject(376, new(90, 0, 50), default)] : [],
            Players = [.. Entrances.Take(entrances).Select(p => new RdxPlayer(p, 0))],
            Enemies = [.. enemies.Select((e, i) => new RdxEnemy { Header = 1, Type = e.Type, Variant = (short)(e.Version << 8), Index = (short)i, Position = new(e.X, e.Y, e.Z) })],
        };
        if (Geometry.Contains(key))
        {
            builder.Triggers = [new RdxTrigger(1 | 1 << 8, 0, new(0, 0, 0), new(100, 0, 100))];
            builder.Boundaries = [Wall(-4, -4, 4, 108), Wall(100, -4, 4, 108), Wall(-4, -4, 108, 4), Wall(-4, 100, 108, 4)];
        }
        // Page 0 is the room's own (no textures), then a textured page per enemy; one texture
        // group per enemy type and version; a motion per enemy and three more (the three an enemy-less room holds, so enemies can be added).
        var kinds = enemies.Select(e => (e.Type, e.Version)).Distinct().ToList();
        builder.Models = RdxPageList.FromPages(0, [Enumerable.Repeat((byte)0xFF, 16).ToArray(), .. enemies.Select(e => (ReadOnlyMemory<byte>)EnemyModel(e.Type))], 64);
        builder.Motions = RdxPageList.FromPages(0, [.. Enumerable.Range(0, enemies.Length + 3).Select(i => (ReadOnlyMemory<byte>)Enumerable.Repeat((byte)i, 16).ToArray())], 4);
        builder.Textures = RdxTextureList.FromGroups(0, [.. kinds.Select(k => (ReadOnlyMemory<byte>)Texture(k.Type))], 64, 64);

        ReadOnlyMemory<byte> Hex(string s) => Convert.FromHexString(s.Replace(" ", ""));
        builder.Script = RdxScript.FromProcedures([Hex(start), Hex(frame)]);
        var file = builder.ToFile();
        if (!Pinned.Contains(key)) return file;

        // Sysmes (the last table before the 64-aligned pages) moves the script by whole blocks
        // of 64, and nops at procedure 0's start make up the rest.
        var shift = PinnedScript - (file.ScriptOffset + 4 + 3 * 4);
        if (shift < 0) throw new InvalidOperationException($"{key}: the script lies past 0x{PinnedScript:X}");
        builder.Sysmes = new byte[shift / 64 * 64];
        byte[] padded = [.. Enumerable.Repeat((byte)0xF4, shift % 64), .. Hex(start).Span];
        builder.Script = RdxScript.FromProcedures([padded, Hex(frame)]);
        file = builder.ToFile();
        if (file.ReadOpcodes().First(o => o.Name != "nop").Offset != PinnedScript)
            throw new InvalidOperationException($"{key}: the script did not land at 0x{PinnedScript:X}");
        return file;
    }

    private static RdxVectorF ItemAt(int slot) => new(30 + 20 * slot, 0, 50);

    private static RdxAot Aot(byte kind, byte prm0, byte prm1, byte prm2, RdxVectorF at) =>
        new() { Unk00 = 1, Kind = kind, Prm0 = prm0, Prm1 = prm1, Prm2 = prm2, Position = new(at.X - 4, 0, at.Z - 4), Size = new(8, 0, 8) };

    private static RdxBoundary Wall(float x, float z, float w, float d) => new(1, 0, new(x, 0, z), new(w, 0, d));

    /// <summary>A model page of one textured chunk model; NPCs (types 91 up) get the characters part's look model.</summary>
    private static byte[] EnemyModel(int type)
    {
        if (type >= 91) return StandInCharacters.LookModel(type).Model;
        var model = new NjModel { Textures = [$"enemy{type:D2}"] };
        model.Objects.Add(new NjObject { Position = new(0, type, 0) });
        var page = new ModelPage();
        page.Blocks.Add(ModelPageBlock.FromModel(model));
        return page.ToBytes();
    }

    /// <summary>A texture group of one picture: the look model's garment for NPCs, 16x16 for enemies.</summary>
    private static byte[] Texture(int type)
    {
        if (type >= 91) return StandInCharacters.LookModel(type).Textures;
        var size = 16;
        var picture = Tim2Picture.Create(new Tim2Picture(), (uint)type, size, size, Enumerable.Repeat((byte)type, size * size).ToArray(), [0x80000000u | (uint)type * 0x010203]);
        return TextureEntry.FromPictures([picture]).ToBytes();
    }
}
