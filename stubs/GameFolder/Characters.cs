// Stand-in for the game's install folder: the characters part (voices, player models, status
// portraits, the players' sound packs and the NPC look models).
using System.Buffers.Binary;
using System.Numerics;
using Rentador.Formats;
using Rentador.Formats.Models;
using Rentador.Rando.Data;
using Rentador.Rando.Npcs;

namespace Rentador.Stubs;

public static partial class StandInCharacters
{
    /// <summary>VOICE1/2.AFS with the lines npcs.json lists, SYSTEM.AFS with the player files and
    /// the status archives with their portraits.</summary>
    public static void Write(string dir)
    {
        foreach (var (disc, lines) in RandoData.Load().Npcs.Voices)
        {
            // Each speaker has a pitch of its own; later entries run longer.
            var speakers = lines.Values.Distinct().ToList();
            var entries = Enumerable.Range(0, lines.Keys.Max() + 1)
                .Select(e => lines.TryGetValue(e, out var who) ? Adx.Encode([Tone(200 + 60 * speakers.IndexOf(who) + 20 * e, 0.4 + 0.15 * e, 6000)], 22050) : []);
            AfsWriter.Write([.. entries], Path.Combine(dir, $"VOICE{disc}.AFS"));
        }

        var system = new byte[15][];
        for (int i = 0; i < system.Length; i++) system[i] = [];
        foreach (var player in new[] { "Claire", "Chris" })
            foreach (var entry in PlayerModel.EntriesOf(player))
                system[entry] = PlayerFile(player == "Claire", entry);
        AfsWriter.Write(system, Path.Combine(dir, PlayerModel.Archive));

        // Entry 145: Claire's portrait, then Chris's.
        var status = new byte[146][];
        for (int i = 0; i < status.Length; i++) status[i] = [];
        status[145] = TextureEntry.FromPictures([Picture(64, 64, 0x0320_0000, 40), Picture(64, 64, 0x0320_0001, 90)]).ToBytes();
        foreach (var name in StatusScreen.Archives) AfsWriter.Write(status, Path.Combine(dir, name));
    }

    /// <summary>A look enemy's model page (one 27-object body with a texture table) and its texture
    /// group (a 256×256 garment picture of image type 5); <paramref name="type"/> tints both.</summary>
    public static (byte[] Model, byte[] Textures) LookModel(int type)
    {
        var page = new ModelPage();
        page.Blocks.Add(ModelPageBlock.FromModel(Body(CharacterRig.Npc)));
        return (page.ToBytes(), TextureEntry.FromPictures([Picture(256, 256, 0x0310_0000u + (uint)type, type)]).ToBytes());
    }

    /// <summary>A player's own sound pack (keyed 0xFFF0 Claire, 0xFFF1 Chris): one bank type 2 no. 4
    /// laid out as PlayerSounds reads it, four programs each with its own tone, keymap and VAG.</summary>
    public static byte[] PlayerPack(string player)
    {
        int key = PlayerSounds.KeyOf(player);
        using var pcm = new MemoryStream();
        var vags = new List<byte[]>();
        for (int i = 0; i < 4; i++)
        {
            var vag = new byte[8];
            BinaryPrimitives.WriteUInt32LittleEndian(vag, (uint)pcm.Position);
            BinaryPrimitives.WriteUInt16LittleEndian(vag.AsSpan(4), PlayerSounds.Rate);
            vags.Add(vag);
            pcm.Write(Vag.Encode(Tone(300 + 80 * i + 40 * (key & 1), 0.2 + 0.1 * i, 8000)));
        }

        // A program: the offset of its tone's index (6), a nonzero byte at 4, the tone at 6. A tone
        // names its keymap at 4; a keymap its VAG at 0; a VAG is its start and rate.
        byte[][] programs = [.. Enumerable.Range(0, 4).Select(i => new byte[] { 6, 0, 0, 0, 1, 0, (byte)i, 0 })];
        byte[][] tones = [.. Enumerable.Range(0, 4).Select(i => new byte[] { 0, 0, 0, 0, (byte)i, 0, 0, 0 })];
        byte[][] keymaps = [.. Enumerable.Range(0, 4).Select(i => new byte[] { (byte)i, 0, 0, 0 })];

        // The head's words at 36, 40, 44 and 48 place its program, tone, keymap and VAG chunks.
        using var head = new MemoryStream();
        head.Write(new byte[64]);
        foreach (var (chunk, field) in new[] { (programs, 36), (tones, 40), (keymaps, 44), (vags.ToArray(), 48) })
        {
            var at = (int)head.Position;
            head.Position = field;
            head.Write(BitConverter.GetBytes(at));
            head.Position = at;
            head.Write(Chunk(chunk));
        }

        var headBytes = head.ToArray();
        int pcmStart = (16 + headBytes.Length + 15) / 16 * 16;
        var bank = new byte[pcmStart + pcm.Length];
        BinaryPrimitives.WriteInt32LittleEndian(bank, 16);
        BinaryPrimitives.WriteInt32LittleEndian(bank.AsSpan(4), headBytes.Length);
        BinaryPrimitives.WriteInt32LittleEndian(bank.AsSpan(8), pcmStart);
        BinaryPrimitives.WriteInt32LittleEndian(bank.AsSpan(12), (int)pcm.Length);
        headBytes.CopyTo(bank, 16);
        pcm.ToArray().CopyTo(bank, pcmStart);
        return SoundPacks.Build([new SoundBank(PlayerSounds.BankType, PlayerSounds.BankNo, bank)]);
    }

    /// <summary>A chunk of the players' sound head: 16 bytes with the highest index at 12, each
    /// entry's offset from the chunk's start, then the entries.</summary>
    private static byte[] Chunk(byte[][] entries)
    {
        var data = new byte[16 + 4 * entries.Length + entries.Sum(e => e.Length)];
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(12), entries.Length - 1);
        int at = 16 + 4 * entries.Length;
        for (int i = 0; i < entries.Length; i++)
        {
            BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(16 + 4 * i), at);
            entries[i].CopyTo(data, at);
            at += entries[i].Length;
        }
        return data;
    }

    /// <summary>A player file as PlayerModel.Layout reads it: the page (a skin table, the
    /// 22-object body, an empty block and more models: Claire's fifth is her ponytail), two motion
    /// sections, four texture banks (the first 32-aligned, holding the 256×256 face) and a tail.</summary>
    private static byte[] PlayerFile(bool claire, int entry)
    {
        var page = new ModelPage();
        page.Blocks.Add(ModelPageBlock.FromSkin(new SkinData([1, 0, 0])));
        page.Blocks.Add(ModelPageBlock.FromModel(Body(CharacterRig.Player)));
        page.Blocks.Add(new ModelPageBlock { Kind = ModelPageBlockKind.Empty });
        for (int i = 0; i < (claire ? 4 : 2); i++) page.Blocks.Add(ModelPageBlock.FromModel(Part(i + 1)));
        var pageBytes = page.ToBytes();

        using var file = new MemoryStream();
        using var writer = new BinaryWriter(file);
        writer.Write(pageBytes.Length);
        writer.Write(pageBytes);
        foreach (var motion in new[] { 48, 96 })
        {
            writer.Write(motion);
            writer.Write(Enumerable.Range(0, motion).Select(b => (byte)(b + entry)).ToArray());
        }

        uint global = PlayerModel.GlobalIndexOf(entry);
        byte[][] banks =
        [
            TextureEntry.FromPictures([Picture(256, 256, global, claire ? 30 : 70), Picture(32, 32, global + 1, 5)]).ToBytes(),
            TextureEntry.FromPictures([Picture(32, 32, global + 2, 10)]).ToBytes(),
            TextureEntry.FromPictures([Picture(32, 32, global + 3, 15)]).ToBytes(),
            TextureEntry.FromPictures([Picture(32, 32, global + 4, 20)]).ToBytes(),
        ];
        foreach (var (bank, i) in banks.Select((b, i) => (b, i)))
        {
            writer.Write(bank.Length | (i == 0 ? unchecked((int)0x80000000) : 0));
            if (i == 0) while (file.Position % 32 != 0) writer.Write((byte)0);
            writer.Write(bank);
        }
        writer.Write("TAIL"u8);
        writer.Flush();
        return file.ToArray();
    }

    /// <summary>Which object of each rig is above which: root, pelvis, spine, torso, neck, head,
    /// then the arms (through a collar) and legs (down to a toe); the NPC's head carries four
    /// more objects and its wrists a hand.</summary>
    private static readonly int[] PlayerParents = [-1, 0, 1, 2, 3, 4, 3, 6, 7, 8, 3, 10, 11, 12, 1, 14, 15, 16, 1, 18, 19, 20];
    private static readonly int[] NpcParents = [-1, 0, 1, 2, 3, 4, 5, 5, 5, 5, 3, 3, 10, 12, 13, 14, 11, 16, 17, 1, 19, 20, 21, 1, 23, 24, 25];

    /// <summary>A standing body on the rig's skeleton (Y up), with one small textured mesh on the
    /// pelvis that gives the converter its material and strip winding.</summary>
    private static NjModel Body(CharacterRig rig)
    {
        var parents = rig.Objects == 22 ? PlayerParents : NpcParents;
        var world = new Vector3?[rig.Objects];
        world[0] = Vector3.Zero;
        world[rig.Pelvis] = new(0, 1000, 0);
        world[rig.Neck] = new(0, 1500, 0);
        foreach (var (side, x) in new[] { (0, -1f), (1, 1f) })
        {
            var (shoulder, elbow, wrist, hip, knee, ankle) = side == 0
                ? (rig.RightShoulder, rig.RightElbow, rig.RightWrist, rig.RightHip, rig.RightKnee, rig.RightAnkle)
                : (rig.LeftShoulder, rig.LeftElbow, rig.LeftWrist, rig.LeftHip, rig.LeftKnee, rig.LeftAnkle);
            world[shoulder] = new(200 * x, 1450, 0);
            world[elbow] = new(220 * x, 1180, 0);
            world[wrist] = new(230 * x, 930, 0);
            world[hip] = new(100 * x, 950, 0);
            world[knee] = new(100 * x, 500, 20);
            world[ankle] = new(100 * x, 80, 0);
        }
        // Objects without a joint of their own sit a little above their parent.
        for (int i = 1; i < rig.Objects; i++) world[i] ??= world[parents[i]] + new Vector3(0, 50, 0);

        var model = new NjModel { Textures = ["body"] };
        for (int i = 0; i < rig.Objects; i++)
            model.Objects.Add(new NjObject
            {
                Position = world[i]!.Value - (parents[i] < 0 ? Vector3.Zero : world[parents[i]]!.Value),
                Child = Array.IndexOf(parents, i),
                Sibling = i == 0 ? -1 : Array.FindIndex(parents, i + 1, p => p == parents[i]),
            });
        model.Objects[rig.Pelvis].Model = Mesh(60);
        return model;
    }

    /// <summary>A one-object model of one small mesh (a face part, the ponytail...).</summary>
    private static NjModel Part(int n)
    {
        var model = new NjModel { Textures = [$"part{n}"] };
        model.Objects.Add(new NjObject { Model = Mesh(10 * n) });
        return model;
    }

    /// <summary>One triangle: material, texture 0, a UV strip.</summary>
    private static NjChunkModel Mesh(float size) => new()
    {
        Vertices = [NjVertexChunk.Ps2([(new(0, 0, 0), Vector3.UnitZ), (new(size, 0, 0), Vector3.UnitZ), (new(0, size, 0), Vector3.UnitZ)])],
        Polygons =
        [
            NjPolyChunk.Material(0xFF80_8080, 0xFF40_4040),
            NjPolyChunk.Texture(0),
            NjStrip.Write(NjPolyChunk.StripUvhType, 0x02, [new NjStrip(false, [new(0, 0, 0), new(1, 255, 0), new(2, 0, 255)])]),
        ],
        Center = new(size / 3, size / 3, 0),
        Radius = size,
    };

    /// <summary>An 8-bit picture of image type 5: stripes of a grey ramp tinted by
    /// <paramref name="tint"/>.</summary>
    private static Tim2Picture Picture(int width, int height, uint globalIndex, int tint)
    {
        var pixels = new byte[width * height];
        for (int i = 0; i < pixels.Length; i++) pixels[i] = (byte)((i % width / 8 + i / width / 8) % 16 * 16);
        var palette = Enumerable.Range(0, 256).Select(c => (uint)(c | (c + tint) % 256 << 8 | (255 - c) << 16 | 0x80 << 24)).ToArray();
        return Tim2Picture.Create(new Tim2Picture(), globalIndex, width, height, pixels, palette);
    }

    /// <summary>A sine tone of these seconds at 22050 Hz, with short fades.</summary>
    private static short[] Tone(double hertz, double seconds, double level)
    {
        var samples = new short[(int)(22050 * seconds)];
        for (int i = 0; i < samples.Length; i++)
        {
            double fade = Math.Min(1, Math.Min(i, samples.Length - i) / 400.0);
            samples[i] = (short)(level * fade * Math.Sin(2 * Math.PI * hertz * i / 22050));
        }
        return samples;
    }
}
