using System.Buffers.Binary;

namespace Rentador.Formats.Models;

// A connected strip of vertices. The body is a sequence of strips, each a signed vertex
// count (negative means flipped) and the strip's indices. On the UV and UVH chunk variants
// each index is followed by U and V words. Every vertex after the first two may carry
// further per-vertex words, as many as the top two bits of the header give. The body is
// padded to a 4-byte boundary.
public sealed record NjStrip(bool Flipped, IReadOnlyList<NjStripVertex> Vertices)
{
    /// <summary>
    /// Only types 64 to 66 are read. A body shorter than its header promises throws.
    /// </summary>
    public static IReadOnlyList<NjStrip> Read(NjPolyChunk chunk)
    {
        if (chunk.Kind != NjPolyKind.Strip || chunk.Type > NjPolyChunk.StripUvhType)
        {
            throw new InvalidOperationException($"Chunk type {chunk.Type} is not a plain or UV strip.");
        }

        // Both UV variants carry the pair at the same place.
        bool uv = chunk.Type != NjPolyChunk.StripType;
        Span<byte> s = chunk.Body;

        ushort header = BinaryPrimitives.ReadUInt16LittleEndian(s);
        // Header 0x8003 means three strips, where every vertex from the third on is followed by
        // two extra words (4 bytes).
        int count = header & 0x3FFF;
        int userWords = header >> 14;
        int offset = 2;

        List<NjStrip> strips = new(count);
        for (int k = 0; k < count; k++)
        {
            short length = BinaryPrimitives.ReadInt16LittleEndian(s[offset..]);
            offset += 2;

            List<NjStripVertex> vertices = new(Math.Abs(length));
            for (int n = 0; n < Math.Abs(length); n++)
            {
                ushort index = BinaryPrimitives.ReadUInt16LittleEndian(s[offset..]);
                offset += 2;

                short u = 0, v = 0;
                if (uv)
                {
                    u = BinaryPrimitives.ReadInt16LittleEndian(s[offset..]);
                    v = BinaryPrimitives.ReadInt16LittleEndian(s[(offset + 2)..]);
                    offset += 4;
                }

                // User bytes are copied out, so edited vertices do not share the chunk body.
                byte[] user = n >= 2 ? s.Slice(offset, userWords * 2).ToArray() : [];
                offset += n >= 2 ? userWords * 2 : 0;

                vertices.Add(new NjStripVertex(index, u, v, user));
            }

            strips.Add(new NjStrip(length < 0, vertices));
        }

        return strips;
    }

    public static NjPolyChunk Write(byte type, byte headBits, IReadOnlyList<NjStrip> strips)
    {
        // Every type except the plain strip gets U and V words.
        bool uv = type != NjPolyChunk.StripType;

        // One trailing word per extra word of per-vertex attributes.
        int userWords = strips.SelectMany(s => s.Vertices.Skip(2)).Select(v => v.User.Length / 2).DefaultIfEmpty(0).Max();

        using MemoryStream ms = new();
        using BinaryWriter w = new(ms);

        // The strip count must stay below 16384 and the user words at most 3, or bits spill or
        // drop from this header word.
        w.Write((ushort)(strips.Count | userWords << 14));
        foreach (NjStrip strip in strips)
        {
            w.Write((short)(strip.Flipped ? -strip.Vertices.Count : strip.Vertices.Count));
            for (int n = 0; n < strip.Vertices.Count; n++)
            {
                var vertex = strip.Vertices[n];
                w.Write(vertex.Index);
                if (uv)
                {
                    w.Write(vertex.U);
                    w.Write(vertex.V);
                }

                // User bytes of the first two vertices are dropped, and shorter arrays are
                // zero-filled up to the widest.
                if (n >= 2)
                {
                    byte[] user = new byte[userWords * 2];
                    vertex.User.CopyTo(user, 0);
                    w.Write(user);
                }
            }
        }

        // Reading ignores this padding. One plain strip of three vertices is 10 bytes, padded to
        // 12.
        while (ms.Length % 4 != 0)
        {
            w.Write((byte)0);
        }

        return new NjPolyChunk(type, headBits, ms.ToArray());
    }
}

public sealed record NjStripVertex(ushort Index, short U, short V, byte[] User)
{
    // Creates a vertex with no per-vertex attributes, for writing a strip that does not
    // carry any.
    public NjStripVertex(ushort index, short u, short v) : this(index, u, v, []) { }
}
