/*
 * Groups a model's vertex and polygon chunks with a bounding center and radius; VertexCount sums
 * every vertex chunk's Count, or gives 0 if Vertices is null.
 */
using System.Numerics;

namespace Rentador.Formats.Models;

public sealed class NjChunkModel
{
    public List<NjVertexChunk> Vertices { get; set; } = [];
    public List<NjPolyChunk> Polygons { get; set; } = [];

    public Vector3 Center { get; set; }
    public float Radius { get; set; }

    internal byte[] VertexEnd { get; set; } = new byte[3];
    internal byte PolygonEnd { get; set; }

    public int VertexCount => Vertices?.Sum(v => v.Count) ?? 0;
}
