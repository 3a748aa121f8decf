// Stand-in for the game's install folder: the library's characters (the user's own PLD models,
// faces, voice and hurt clips), as CharacterLibrary reads them.
using System.Buffers.Binary;
using Rentador.Formats;

namespace Rentador.Stubs;

public static partial class StandInCharacters
{
    /// <summary>The library's characters.</summary>
    private static readonly string[] LibraryIds = ["ana.guard", "ben.medic"];

    /// <summary>data/re2/pld0/ID/PL00.PLD and face.png, data/voice/ID/*.ogg and data/hurt/ID/0-3.ogg
    /// for each library character.</summary>
    public static void WriteLibrary(string dir)
    {
        string[] clips = ["call", "calm", "danger", "safe"];
        foreach (var (id, n) in LibraryIds.Select((id, n) => (id, n)))
        {
            var model = Directory.CreateDirectory(Path.Combine(dir, "data", "re2", "pld0", id)).FullName;
            File.WriteAllBytes(Path.Combine(model, "PL00.PLD"), PlayerPld(n));
            var face = new byte[32 * 32 * 4];
            for (int i = 0; i < face.Length; i++) face[i] = (byte)(i % 4 == 3 ? 255 : i % 4 == n ? 220 : i / 128 * 8);
            File.WriteAllBytes(Path.Combine(model, "face.png"), Png.Encode(32, 32, face));

            var voice = Directory.CreateDirectory(Path.Combine(dir, "data", "voice", id)).FullName;
            string[] lines = ["halt", "help", "over-here", "run"];
            for (int i = 0; i < lines.Length; i++) File.WriteAllBytes(Path.Combine(voice, lines[i] + ".ogg"), StandInMusic.Clip(clips[(i + n) % clips.Length]));
            var hurt = Directory.CreateDirectory(Path.Combine(dir, "data", "hurt", id)).FullName;
            for (int i = 0; i < 4; i++) File.WriteAllBytes(Path.Combine(hurt, $"{i}.ogg"), StandInMusic.Clip(clips[i]));
        }
    }

    /// <summary>The plainest PLD Pld.Read takes: a head naming the directory, the EMR armature
    /// (15 joints), the MD1 mesh (15 parts, one tetrahedron each) and an 8-bit TIM of two pages
    /// and two CLUTs, then the directory of four chunk offsets.</summary>
    public static byte[] PlayerPld(int variant)
    {
        byte[][] chunks = [new byte[8], Emr(), Md1(), Tim(variant)];
        var file = new List<byte>();
        var offsets = new int[4];
        for (int i = 0; i < 4; i++)
        {
            offsets[i] = file.Count;
            file.AddRange(chunks[i]);
            while (file.Count % 4 != 0) file.Add(0);
        }
        foreach (var offset in offsets) file.AddRange(BitConverter.GetBytes(offset));
        var pld = file.ToArray();
        BinaryPrimitives.WriteInt32LittleEndian(pld, pld.Length - 16);
        BinaryPrimitives.WriteInt32LittleEndian(pld.AsSpan(4), 4);
        return pld;
    }

    /// <summary>Joints (PSX axes: Y down, Z sideways): 0 waist, 1 hips, 2-4 and 5-7 the right and
    /// left leg, 8 the head, 9-11 and 12-14 the right and left arm; each with its offset from its
    /// parent.</summary>
    private static readonly (int Parent, short X, short Y, short Z)[] Joints =
    [
        (-1, 0, -1000, 0), (0, 0, 50, 0),
        (1, 0, 0, -100), (2, 20, 450, 0), (3, -20, 420, 0),
        (1, 0, 0, 100), (5, 20, 450, 0), (6, -20, 420, 0),
        (0, 0, -500, 0),
        (0, 0, -450, -200), (9, 0, 270, -20), (10, 0, 250, -10),
        (0, 0, -450, 200), (12, 0, 270, 20), (13, 0, 250, 10),
    ];

    /// <summary>The child-table offset, the joint count at 4, three shorts a joint from 8, then the
    /// table: a count and a start a joint, and the children as bytes.</summary>
    private static byte[] Emr()
    {
        int list = 8 + Joints.Length * 6;
        list = (list + 3) / 4 * 4;
        var data = new byte[list + Joints.Length * 4 + Joints.Length];
        BinaryPrimitives.WriteInt32LittleEndian(data, list);
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(4), Joints.Length);
        int start = Joints.Length * 4;
        for (int j = 0; j < Joints.Length; j++)
        {
            var (_, x, y, z) = Joints[j];
            BinaryPrimitives.WriteInt16LittleEndian(data.AsSpan(8 + j * 6), x);
            BinaryPrimitives.WriteInt16LittleEndian(data.AsSpan(10 + j * 6), y);
            BinaryPrimitives.WriteInt16LittleEndian(data.AsSpan(12 + j * 6), z);
            var children = Enumerable.Range(0, Joints.Length).Where(c => Joints[c].Parent == j).ToArray();
            BinaryPrimitives.WriteInt16LittleEndian(data.AsSpan(list + j * 4), (short)children.Length);
            BinaryPrimitives.WriteInt16LittleEndian(data.AsSpan(list + j * 4 + 2), (short)start);
            foreach (var c in children) data[list + start++] = (byte)c;
        }
        return data;
    }

    /// <summary>8 bytes, the descriptor count at 8, then the body: a pair of 28-byte descriptors a
    /// part (triangles; no quads), then each part's vertices, normals, triangles and their texture
    /// rows. Parts 0-7 draw on page 0, the rest on page 1.</summary>
    private static byte[] Md1()
    {
        const int parts = 15;
        short[][] corners = [[0, 0, 0, 0], [40, 0, 0, 0], [0, 80, 0, 0], [0, 0, 40, 0]];
        int[][] faces = [[0, 1, 2], [0, 3, 1], [0, 2, 3], [1, 3, 2]];
        using var body = new MemoryStream();
        using var w = new BinaryWriter(body);
        w.Write(new byte[parts * 2 * 28]);
        var descriptors = new List<int[]>();
        for (int p = 0; p < parts; p++)
        {
            int vertices = (int)body.Position;
            foreach (var c in corners) foreach (var v in c) w.Write(v);
            int normals = (int)body.Position;
            foreach (var c in corners) foreach (var v in c) w.Write((short)(v == 0 ? 0 : 4096));
            int primitives = (int)body.Position;
            foreach (var f in faces) foreach (var v in f) { w.Write((ushort)v); w.Write((ushort)v); }
            int textures = (int)body.Position;
            foreach (var f in faces)
            {
                w.Write((byte)0); w.Write((byte)0); w.Write((ushort)(p < 8 ? 0 : 1));
                w.Write((byte)60); w.Write((byte)0); w.Write((ushort)(p < 8 ? 0 : 1));
                w.Write((byte)0); w.Write((byte)60); w.Write((ushort)0);
            }
            descriptors.Add([vertices, corners.Length, normals, corners.Length, primitives, faces.Length, textures]);
            descriptors.Add([0, 0, 0, 0, 0, 0, 0]);
        }
        w.Flush();
        var data = new byte[12 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(8), descriptors.Count);
        body.ToArray().CopyTo(data, 12);
        for (int d = 0; d < descriptors.Count; d++)
            for (int f = 0; f < 7; f++)
                BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(12 + d * 28 + f * 4), descriptors[d][f]);
        return data;
    }

    /// <summary>Tag 0x10, flags 9 (8-bit, with CLUT), the CLUT block (two CLUTs of 256 colours)
    /// and a 256×64 image: two 128-pixel pages.</summary>
    private static byte[] Tim(int variant)
    {
        const int width = 256, height = 64, cluts = 2;
        using var data = new MemoryStream();
        using var w = new BinaryWriter(data);
        w.Write(0x10);
        w.Write(9);
        w.Write(12 + cluts * 256 * 2);
        w.Write((short)0); w.Write((short)480); w.Write((short)256); w.Write((short)cluts);
        for (int c = 0; c < cluts; c++)
            for (int i = 0; i < 256; i++)
                w.Write((ushort)(i == 0 ? 0 : (i / 8 & 31) | ((i + 64 * c + 32 * variant) / 8 & 31) << 5 | (31 - i / 8) << 10));
        w.Write(12 + width * height);
        w.Write((short)320); w.Write((short)0); w.Write((short)(width / 2)); w.Write((short)height);
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++) w.Write((byte)((x + y) % 255 + 1));
        w.Flush();
        return data.ToArray();
    }
}
