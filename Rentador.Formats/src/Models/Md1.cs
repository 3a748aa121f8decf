/*
 * Parses a little-endian model blob into parts: an int32 descriptor count sits at byte 8, and all
 * descriptor and table offsets are relative to the body that starts at byte 12. Descriptors are
 * 28-byte records taken in consecutive pairs, the first for triangles and the second for quads.
 * Each pair yields one Md1Part whose polygons index that part's own vertex and normal tables.
 */
using System.Buffers.Binary;
using System.Numerics;

namespace Rentador.Formats.Models;

public sealed class Md1
{
    public required IReadOnlyList<Md1Part> Parts { get; init; }

    public static Md1 Read(ReadOnlySpan<byte> data)
    {
        int count = BinaryPrimitives.ReadInt32LittleEndian(data[8..]);
        var body = data[12..];
        var parts = new List<Md1Part>();
        // Only complete pairs are read. A count of 5 gives pairs 0 and 2 and leaves descriptor 4
        // unread, and a count below 2 gives no parts.
        for (int pair = 0; pair + 1 < count; pair += 2)
        {
            var triangles = Descriptor(body, pair);
            var quads = Descriptor(body, pair + 1);
            // The part's vertex and normal tables both come from the triangle descriptor, and the
            // quads index into them too.
            var vertices = Vectors(body, triangles.Vertices, triangles.VertexCount);
            var normals = Vectors(body, triangles.Normals, triangles.NormalCount);
            var polygons = new List<Md1Polygon>();
            for (int i = 0; i < triangles.Count; i++)
            {
                // Each 12-byte triangle record holds three (normal, vertex) uint16 pairs. Its
                // texture record gives the corner UVs as byte pairs at 0, 4 and 8, the CLUT at 2,
                // and the page in the low four bits of the uint16 at 6, so 0x001B there gives page
                // 11.
                var prim = body[(triangles.Primitives + i * 12)..];
                var tex = body[(triangles.Textures + i * 12)..];
                polygons.Add(new Md1Polygon(
                    [U16(prim, 2), U16(prim, 6), U16(prim, 10)],
                    [U16(prim, 0), U16(prim, 4), U16(prim, 8)],
                    [(tex[0], tex[1]), (tex[4], tex[5]), (tex[8], tex[9])],
                    U16(tex, 6) & 0xF,
                    U16(tex, 2)));
            }
            for (int i = 0; i < quads.Count; i++)
            {
                // Quads use 16-byte records with the same layout plus a fourth corner at offsets
                // 12 and 14.
                var prim = body[(quads.Primitives + i * 16)..];
                var tex = body[(quads.Textures + i * 16)..];
                polygons.Add(new Md1Polygon(
                    [U16(prim, 2), U16(prim, 6), U16(prim, 10), U16(prim, 14)],
                    [U16(prim, 0), U16(prim, 4), U16(prim, 8), U16(prim, 12)],
                    [(tex[0], tex[1]), (tex[4], tex[5]), (tex[8], tex[9]), (tex[12], tex[13])],
                    U16(tex, 6) & 0xF,
                    U16(tex, 2)));
            }
            parts.Add(new Md1Part(vertices, normals, polygons));
        }
        return new Md1 { Parts = parts };
    }

    private readonly record struct ObjectDescriptor(int Vertices, int VertexCount, int Normals, int NormalCount, int Primitives, int Count, int Textures);

    private static ObjectDescriptor Descriptor(ReadOnlySpan<byte> body, int index)
    {
        // Seven int32 fields make each descriptor 28 bytes, so descriptor 3 starts at body offset
        // 84.
        var d = body[(index * 28)..];
        return new ObjectDescriptor(I32(d, 0), I32(d, 4), I32(d, 8), I32(d, 12), I32(d, 16), I32(d, 20), I32(d, 24));
    }

    private static Vector3[] Vectors(ReadOnlySpan<byte> body, int offset, int count)
    {
        // The last vector's reads end at offset + count*8 - 2, so two vectors at offset 0 need 14
        // body bytes. Long arithmetic keeps large values from wrapping, and a count of 0 passes
        // with any offset.
        if (count < 0 || count > 0 && (offset < 0 || (long)offset + (long)count * 8 - 2 > body.Length))
            throw new InvalidDataException("MD1 vector table exceeds the file.");
        var vectors = new Vector3[count];
        for (int i = 0; i < count; i++)
        {
            var v = body[(offset + i * 8)..];
            // Entries are 8 bytes wide, but only the first three int16 values are kept.
            vectors[i] = new Vector3(BinaryPrimitives.ReadInt16LittleEndian(v),
                BinaryPrimitives.ReadInt16LittleEndian(v[2..]),
                BinaryPrimitives.ReadInt16LittleEndian(v[4..]));
        }
        return vectors;
    }

    private static int I32(ReadOnlySpan<byte> s, int at) => BinaryPrimitives.ReadInt32LittleEndian(s[at..]);
    private static int U16(ReadOnlySpan<byte> s, int at) => BinaryPrimitives.ReadUInt16LittleEndian(s[at..]);
}

/// <summary>A MD1 part: shared vertex/normal tables and the polygons drawn with them.</summary>
public sealed record Md1Part(Vector3[] Positions, Vector3[] Normals, IReadOnlyList<Md1Polygon> Polygons);

public sealed record Md1Polygon(
    int[] Vertices,
    int[] Normals,
    (byte U, byte V)[] Uvs,
    int Page,
    int Clut);
