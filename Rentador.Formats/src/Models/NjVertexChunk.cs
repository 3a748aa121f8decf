/*
 * Wraps a vertex chunk as type, head bits and raw body, whose first two little-endian words give
 * an index offset and a vertex count. For the PS2 type, Ps2 lays out position and normal pairs and
 * Ps2Vertices reads them back at the same offsets.
 */
using System.Buffers.Binary;
using System.Numerics;

namespace Rentador.Formats.Models;

public sealed record NjVertexChunk(byte Type, byte HeadBits, byte[] Body)
{
    public const byte Ps2Type = 51;

    private const int Ps2Padding = 56;

    public int IndexOffset => BinaryPrimitives.ReadUInt16LittleEndian(Body);
    public int Count => BinaryPrimitives.ReadUInt16LittleEndian(Body.AsSpan(2));

    public bool IsPs2 => Type == Ps2Type;

    public IEnumerable<(Vector3 Position, Vector3 Normal)> Ps2Vertices()
    {
        // Because this is an iterator, the check runs on first enumeration, not when Ps2Vertices
        // is called.
        if (!IsPs2)
        {
            throw new InvalidOperationException($"Vertex chunk type {Type} is not the PS2 type.");
        }

        for (int n = 0; n < Count; n++)
        {
            // Records start after the header and 56 padding bytes, 32 bytes each with the normal
            // at +16; vertex 2 starts at 60 + 64 = 124.
            int b = Ps2Padding + 4 + n * 32;
            yield return (ReadVector(Body.AsSpan(b)), ReadVector(Body.AsSpan(b + 16)));
        }
    }

    public static NjVertexChunk Ps2(IReadOnlyList<(Vector3 Position, Vector3 Normal)> vertices, int indexOffset = 0)
    {
        byte[] body = new byte[Ps2Padding + 4 + vertices.Count * 32];
        // Both header words are cast to ushort, so values above 65535 keep only their low 16 bits.
        BinaryPrimitives.WriteUInt16LittleEndian(body, (ushort)indexOffset);
        BinaryPrimitives.WriteUInt16LittleEndian(body.AsSpan(2), (ushort)vertices.Count);
        for (int n = 0; n < vertices.Count; n++)
        {
            int b = Ps2Padding + 4 + n * 32;
            WriteVector(body.AsSpan(b), vertices[n].Position);
            WriteVector(body.AsSpan(b + 16), vertices[n].Normal);
        }

        return new NjVertexChunk(Ps2Type, 0, body);
    }

    // Each vector is written with w fixed at 1.0.
    private static Vector3 ReadVector(ReadOnlySpan<byte> s) => new(
        BinaryPrimitives.ReadSingleLittleEndian(s),
        BinaryPrimitives.ReadSingleLittleEndian(s[4..]),
        BinaryPrimitives.ReadSingleLittleEndian(s[8..]));

    private static void WriteVector(Span<byte> s, Vector3 v)
    {
        BinaryPrimitives.WriteSingleLittleEndian(s, v.X);
        BinaryPrimitives.WriteSingleLittleEndian(s[4..], v.Y);
        BinaryPrimitives.WriteSingleLittleEndian(s[8..], v.Z);
        BinaryPrimitives.WriteSingleLittleEndian(s[12..], 1f);
    }
}
