/*
 * Reads and writes an MLB chunk model. The layout is a 16-byte header with "MDL" magic, status,
 * header size, object count and two offsets, followed by a body holding a texture name table, an
 * array of 52-byte object records and the chunk meshes those records point to. Every stored offset
 * counts from the end of the declared header. Read tracks the highest body byte it used so the
 * trailing bytes survive as EndPadding. ToBytes writes zeroed placeholders for the header offsets,
 * the object array and each mesh record, then seeks back to fill them once the offsets are known.
 */
using System.Buffers.Binary;
using System.Numerics;
using System.Text;

namespace Rentador.Formats.Models;

/// <summary>An MLB model: "MDL" magic plus a status byte. Only chunk models are read.</summary>
public sealed class NjModel
{
    /// <summary>
    /// An object record is flags, model offset, position, three angle ints, scale, child and
    /// sibling: 4+4+12+12+12+4+4 = 52. A model record is vertex offset, polygon offset, a center
    /// vector and a radius: 24.
    /// </summary>
    const int HeaderSize = 16, ObjectSize = 52, ModelSize = 24, VertexAlignment = 64;

    /// <summary>
    /// 0xbc has the 0x80 chunk bit set, so a newly built model passes IsChunk.
    /// </summary>
    public byte Status { get; set; } = 0xbc;
    public List<NjObject> Objects { get; } = new();
    /// <summary>
    /// Null is stored as a texture offset of -1. An empty list still writes a table with zero
    /// entries.
    /// </summary>
    public List<string>? Textures { get; set; } = new();
    /// <summary>Bytes between the 16-byte header and the declared header size.</summary>
    internal byte[] ExtraHeader { get; set; } = Array.Empty<byte>();
    /// <summary>Bytes between the last used byte (aligned to 4) and the end of the file. Null = align to 64 and add 64 zero bytes.</summary>
    internal int? EndPadding { get; set; }

    public bool IsChunk => (Status & 0x80) != 0;

    public static bool IsModel(ReadOnlySpan<byte> data) =>
        data.Length >= HeaderSize && data[0] == (byte)'M' && data[1] == (byte)'D' && data[2] == (byte)'L';

    /// <summary>An MLB chunk model: "MDL" magic with the chunk bit set in the status byte.</summary>
    public static bool IsChunkModel(ReadOnlySpan<byte> data) => IsModel(data) && (data[3] & 0x80) != 0;

    public static NjModel Read(ReadOnlySpan<byte> data)
    {
        if (!IsModel(data)) throw new InvalidDataException("Not an MLB model (no MDL magic).");
        var model = new NjModel { Status = data[3] };
        if (!model.IsChunk) throw new InvalidDataException($"Basic models are not supported (status 0x{data[3]:X2}).");
        // Header layout: ushort header size at 4, ushort object count at 6, then the texture and
        // object offsets as int32, with -1 meaning absent.
        var headerSize = BinaryPrimitives.ReadUInt16LittleEndian(data[4..]);
        var count = BinaryPrimitives.ReadUInt16LittleEndian(data[6..]);
        var texOffset = BinaryPrimitives.ReadInt32LittleEndian(data[8..]);
        var objOffset = BinaryPrimitives.ReadInt32LittleEndian(data[12..]);
        // Every link in the file names an object by its offset; the array sits at a fixed one.
        int Index(int offset)
        {
            if (offset == -1) return -1;
            // Example: objOffset 0x20 and link 0x54 give delta 52, so the link names object 1. A
            // delta that is not a multiple of 52 or lands past the count throws.
            var delta = offset - objOffset;
            if (delta < 0 || delta % ObjectSize != 0 || delta / ObjectSize >= count)
                throw new InvalidDataException($"Object link 0x{offset:X} is not an object of the array.");
            return delta / ObjectSize;
        }
        // A declared header size below 16 makes this slice throw.
        model.ExtraHeader = data[HeaderSize..headerSize].ToArray();
        var body = data[headerSize..];
        int end = 0; // highest byte used anywhere outside the padding run

        if (texOffset == -1)
        {
            model.Textures = null;
        }
        else
        {
            // The texture header is a pointer to the entries and an entry count. Each 12-byte
            // entry holds a name offset and two ints.
            var table = I32(body, texOffset);
            var n = I32(body, texOffset + 4);
            for (int i = 0; i < n; i++)
            {
                var entry = table + i * 12;
                // ToBytes writes both attribute ints as zero, so nonzero values could not be
                // written back and are refused here.
                if (I32(body, entry + 4) != 0 || I32(body, entry + 8) != 0)
                    throw new InvalidDataException($"Texture {i} has attributes set.");
                model.Textures!.Add(ReadString(body, I32(body, entry)));
                // The name's end includes its terminator. ASCII gives one byte per character, so
                // Length counts bytes.
                end = Math.Max(end, I32(body, entry) + model.Textures[^1].Length + 1);
            }
            end = Math.Max(end, table + n * 12);
        }

        if (objOffset == -1)
        {
            // Example: a 200-byte file with a 16-byte header and end 170 aligns to 172, leaving
            // EndPadding 12.
            model.EndPadding = data.Length - headerSize - Align(end, 4);
            return model;
        }
        end = Math.Max(end, objOffset + count * ObjectSize);

        // Meshes are keyed by offset, so objects that share a model offset share one NjChunkModel
        // instance. ToBytes then writes that instance once.
        var meshes = new Dictionary<int, NjChunkModel>();
        for (int i = 0; i < count; i++)
        {
            var at = objOffset + i * ObjectSize;
            var obj = body[at..];
            var modelOffset = I32(obj, 4);
            NjChunkModel? mesh = null;
            if (modelOffset != -1 && !meshes.TryGetValue(modelOffset, out mesh))
                meshes[modelOffset] = mesh = ReadChunkModel(body, modelOffset, ref end);
            model.Objects.Add(new NjObject
            {
                EvalFlags = BinaryPrimitives.ReadUInt32LittleEndian(obj),
                Model = mesh,
                Position = ReadVector(obj[8..]),
                Angle = (I32(obj, 20), I32(obj, 24), I32(obj, 28)),
                Scale = ReadVector(obj[32..]),
                Child = Index(I32(obj, 44)),
                Sibling = Index(I32(obj, 48)),
            });
        }
        model.EndPadding = data.Length - headerSize - Align(end, 4);
        return model;
    }

    static NjChunkModel ReadChunkModel(ReadOnlySpan<byte> body, int at, ref int end)
    {
        var vertOffset = I32(body, at);
        var polyOffset = I32(body, at + 4);
        var radius = BinaryPrimitives.ReadSingleLittleEndian(body[(at + 20)..]);
        // Zero and NaN also fail this test. The radius is kept as a positive value and negated
        // again on write.
        if (!(radius < 0)) throw new InvalidDataException($"Model at 0x{at:X} has radius {radius} (the game relocates only negative ones).");
        var mesh = new NjChunkModel { Center = ReadVector(body[(at + 8)..]), Radius = -radius };
        end = Math.Max(end, at + ModelSize);

        if (vertOffset == -1)
        {
            mesh.Vertices = null;
        }
        else
        {
            int p = vertOffset;
            // A vertex chunk is a type byte, a head-bits byte, a ushort count of 4-byte words,
            // then the body. Example: count 3 gives a 12-byte body, so the next chunk starts at
            // p+16. A 0xff type ends the list.
            while (body[p] != 0xff)
            {
                var count = BinaryPrimitives.ReadUInt16LittleEndian(body[(p + 2)..]);
                mesh.Vertices!.Add(new NjVertexChunk(body[p], body[p + 1], body[(p + 4)..(p + 4 + count * 4)].ToArray()));
                p += 4 + count * 4;
            }
            // The three bytes after the 0xff terminator are kept verbatim so ToBytes can reproduce
            // them.
            mesh.VertexEnd = body[(p + 1)..(p + 4)].ToArray();
            end = Math.Max(end, p + 4);
        }

        if (polyOffset == -1)
        {
            mesh.Polygons = null;
        }
        else
        {
            int p = polyOffset;
            while (body[p] != 0xff)
            {
                var type = body[p];
                var bits = body[p + 1];
                int bodySize;
                // Null and Bits chunks are 2 bytes. A Tiny chunk is 2 bytes plus a 2-byte body.
                // Material, Volume and Strip carry a ushort count of 2-byte units, so a Strip with
                // count 5 spans 4+10 bytes.
                switch (NjPolyChunk.KindOf(type))
                {
                    case NjPolyKind.Null: bodySize = 0; p += 2; break;
                    case NjPolyKind.Bits: bodySize = 0; p += 2; break; // bits is the chunk's entire body
                    case NjPolyKind.Tiny: bodySize = 2; p += 2; break;
                    case NjPolyKind.Material or NjPolyKind.Volume or NjPolyKind.Strip:
                        bodySize = BinaryPrimitives.ReadUInt16LittleEndian(body[(p + 2)..]) * 2; p += 4; break;
                    default: throw new InvalidDataException($"Unknown polygon chunk type {type} at 0x{p:X}.");
                }
                mesh.Polygons!.Add(new NjPolyChunk(type, bits, body[p..(p + bodySize)].ToArray()));
                p += bodySize;
            }
            // Only the single byte after the 0xff terminator is kept, and the list ends there.
            mesh.PolygonEnd = body[p + 1];
            end = Math.Max(end, p + 2);
        }

        return mesh;
    }

    /// <summary>Serialize. Vertex chunks are aligned to 64 counting from <paramref name="pageOffset"/>, where this model will sit in the running file.</summary>
    public byte[] ToBytes(int pageOffset = 0)
    {
        using var ms = new MemoryStream();
        int headerSize = HeaderSize + ExtraHeader.Length;
        // Rel gives the body-relative offset, the same base Read uses.
        int Rel() => (int)ms.Position - headerSize;
        using var bw = new BinaryWriter(ms);

        bw.Write("MDL"u8);
        bw.Write(Status);
        // The header size includes ExtraHeader, so Read's slice from 16 to this value recovers it.
        bw.Write((ushort)headerSize);
        bw.Write((ushort)Objects.Count);
        // These placeholders are patched at position 8 after all offsets are known.
        bw.Write(0); bw.Write(0); // texture and object offsets, patched in below
        bw.Write(ExtraHeader);

        int texOffset = -1;
        if (Textures != null)
        {
            texOffset = Rel();
            var names = Textures.Select(t => Encoding.ASCII.GetBytes(t + "\0")).ToArray();
            // Entries start 8 bytes after the table header and names follow the entries. Example:
            // texOffset 0 with two textures puts the entries at 8 and the first name at 32.
            bw.Write(texOffset + 8);
            bw.Write(Textures.Count);
            int at = texOffset + 8 + 12 * Textures.Count;
            foreach (var name in names) { bw.Write(at); bw.Write(0L); at += name.Length; }
            foreach (var name in names) bw.Write(name);
            Pad(bw, 4);
        }

        // With no objects the offset is -1, and Read then stops without reading meshes.
        int objOffset = Objects.Count == 0 ? -1 : Rel();
        long linksAt = ms.Position;
        bw.Write(new byte[Objects.Count * ObjectSize]); // the object array, filled in once the models are written
        // Reference equality writes a shared mesh instance once. Two separate but equal meshes are
        // each written.
        var mapped = new Dictionary<NjChunkModel, int>(ReferenceEqualityComparer.Instance);

        // Models: vertex chunks are aligned to 64 in the running file.
        foreach (var obj in Objects)
        {
            // Objects with no model, or whose model instance was already written, add no record.
            if (obj.Model == null || mapped.ContainsKey(obj.Model)) continue;
            var mesh = obj.Model;
            Pad(bw, 4);
            mapped[mesh] = Rel();
            long record = ms.Position;
            bw.Write(new byte[ModelSize]);
            var vertOffset = -1;
            if (mesh.Vertices != null)
            {
                while ((pageOffset + ms.Position) % VertexAlignment != 0) bw.Write((byte)0);
                vertOffset = Rel();
                foreach (var chunk in mesh.Vertices)
                {
                    bw.Write(chunk.Type);
                    bw.Write(chunk.HeadBits);
                    // The word count is the body length divided by 4, the inverse of Read's count
                    // * 4.
                    bw.Write((ushort)(chunk.Body.Length / 4));
                    bw.Write(chunk.Body);
                }
                bw.Write((byte)0xff);
                bw.Write(mesh.VertexEnd);
            }
            var polyOffset = -1;
            if (mesh.Polygons != null)
            {
                polyOffset = Rel();
                foreach (var chunk in mesh.Polygons)
                {
                    bw.Write(chunk.Type);
                    bw.Write(chunk.HeadBits);
                    // Only these kinds carry a size field, matching the chunk sizes Read's switch
                    // expects.
                    if (chunk.Kind is NjPolyKind.Material or NjPolyKind.Volume or NjPolyKind.Strip)
                        bw.Write((ushort)(chunk.Body.Length / 2));
                    bw.Write(chunk.Body);
                }
                bw.Write((byte)0xff);
                bw.Write(mesh.PolygonEnd);
            }
            long after = ms.Position;
            // Seeks back to the zeroed model record to fill in the offsets, center and radius.
            ms.Position = record;
            bw.Write(vertOffset);
            bw.Write(polyOffset);
            WriteVector(bw, mesh.Center);
            // Negated back to the negative value Read requires.
            bw.Write(-mesh.Radius);
            ms.Position = after;
        }

        // The object array.
        long end = ms.Position;
        ms.Position = linksAt;
        foreach (var obj in Objects)
        {
            bw.Write(obj.EvalFlags);
            bw.Write(obj.Model == null ? -1 : mapped[obj.Model]);
            WriteVector(bw, obj.Position);
            bw.Write(obj.Angle.X);
            bw.Write(obj.Angle.Y);
            bw.Write(obj.Angle.Z);
            WriteVector(bw, obj.Scale);
            // Converts the index back to an offset, the inverse of Read's Index.
            bw.Write(obj.Child == -1 ? -1 : objOffset + obj.Child * ObjectSize);
            bw.Write(obj.Sibling == -1 ? -1 : objOffset + obj.Sibling * ObjectSize);
        }
        ms.Position = 8;
        bw.Write(texOffset);
        bw.Write(objOffset);
        ms.Position = end;
        if (EndPadding is { } pad)
        {
            // This padding counts from the body start, as Read measures it.
            while (Rel() % 4 != 0) bw.Write((byte)0);
            bw.Write(new byte[pad]);
        }
        else
        {
            // Without a recorded padding, the stream aligns to 64 from its start and 64 zero bytes
            // follow.
            Pad(bw, VertexAlignment);
            bw.Write(new byte[VertexAlignment]);
        }
        bw.Flush();
        return ms.ToArray();
    }

    /// <summary>Parent index of each object, -1 for roots.</summary>
    public int[] Parents()
    {
        var parents = Enumerable.Repeat(-1, Objects.Count).ToArray();
        // A child that is already linked keeps its first parent and ends that sibling walk, so a
        // looping chain cannot repeat forever.
        var linked = new bool[Objects.Count];
        for (int i = 0; i < Objects.Count; i++)
            for (int c = Objects[i].Child; c != -1 && !linked[c]; c = Objects[c].Sibling)
            {
                linked[c] = true;
                parents[c] = i;
            }
        return parents;
    }

    /// <summary>Objects in depth-first order from object 0, child before sibling.</summary>
    public IEnumerable<int> TreeOrder()
    {
        if (Objects.Count == 0) yield break;
        var stack = new Stack<int>();
        var visited = new bool[Objects.Count];
        stack.Push(0);
        while (stack.Count > 0)
        {
            var i = stack.Pop();
            // Visited stops shared or looping links from yielding an object twice. The child is
            // pushed last, so it pops first.
            if (visited[i]) continue;
            visited[i] = true;
            yield return i;
            if (Objects[i].Sibling != -1) stack.Push(Objects[i].Sibling);
            if (Objects[i].Child != -1) stack.Push(Objects[i].Child);
        }
    }

    /// <summary>Each object's position summed along its parents, ignoring rotation and scale.</summary>
    public Vector3[] BindPositions()
    {
        var positions = new Vector3[Objects.Count];
        var parents = Parents();
        // Each parent is yielded before the children in its chain, so its position is already
        // summed. Objects unreachable from object 0 stay at zero.
        foreach (var i in TreeOrder())
            positions[i] = (parents[i] == -1 ? Vector3.Zero : positions[parents[i]]) + Objects[i].Position;
        return positions;
    }

    static void Pad(BinaryWriter bw, int alignment)
    {
        // Flushes so BaseStream.Position counts every byte written through the writer.
        bw.Flush();
        while (bw.BaseStream.Position % alignment != 0) bw.Write((byte)0);
    }

    /// <summary>
    /// Rounds up to a multiple. Example: 170 with alignment 4 gives 172.
    /// </summary>
    static int Align(int value, int alignment) => (value + alignment - 1) / alignment * alignment;

    static int I32(ReadOnlySpan<byte> s, int at) => BinaryPrimitives.ReadInt32LittleEndian(s[at..]);

    static string ReadString(ReadOnlySpan<byte> s, int at)
    {
        // If there is no terminator, IndexOf returns -1 and the Slice throws.
        var len = s[at..].IndexOf((byte)0);
        return Encoding.ASCII.GetString(s.Slice(at, len));
    }

    static Vector3 ReadVector(ReadOnlySpan<byte> s) => new(
        BinaryPrimitives.ReadSingleLittleEndian(s),
        BinaryPrimitives.ReadSingleLittleEndian(s[4..]),
        BinaryPrimitives.ReadSingleLittleEndian(s[8..]));

    static void WriteVector(BinaryWriter bw, Vector3 v) { bw.Write(v.X); bw.Write(v.Y); bw.Write(v.Z); }
}
