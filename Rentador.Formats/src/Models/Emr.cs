using System.Buffers.Binary;
using System.Numerics;

namespace Rentador.Formats.Models;

/// <summary>A RE2 character armature: joint offsets and a child list per joint. Joint 0 is the root.</summary>
public sealed class Emr
{
    /// <summary>Offset (joint - parent) per joint, raw units.</summary>
    public required Vector3[] Offsets { get; init; }
    public required int[][] Children { get; init; }

    public int Count => Offsets.Length;

    /// <summary>The offset of the child table, the joint count at 4, then three shorts per joint from 8. The child table holds a count and a start per joint; the child indices are bytes at the table plus that start.</summary>
    public static Emr Read(ReadOnlySpan<byte> data)
    {
        // Only the low 16 bits of the child table offset are read.
        var list = BinaryPrimitives.ReadUInt16LittleEndian(data);
        var count = BinaryPrimitives.ReadUInt16LittleEndian(data[4..]);
        var offsets = new Vector3[count];
        var children = new int[count][];
        for (int i = 0; i < count; i++)
        {
            var at = 8 + i * 6;
            offsets[i] = new Vector3(BinaryPrimitives.ReadInt16LittleEndian(data[at..]), BinaryPrimitives.ReadInt16LittleEndian(data[(at + 2)..]), BinaryPrimitives.ReadInt16LittleEndian(data[(at + 4)..]));
            // Each joint has a 4-byte entry: the count, then the start relative to the table.
            var n = BinaryPrimitives.ReadInt16LittleEndian(data[(list + i * 4)..]);
            var start = BinaryPrimitives.ReadInt16LittleEndian(data[(list + i * 4 + 2)..]);
            // Child indices are single bytes, so only joints 0 to 255 can be named as children.
            children[i] = data.Slice(list + start, n).ToArray().Select(b => (int)b).ToArray();
        }
        return new Emr { Offsets = offsets, Children = children };
    }

    /// <summary>Each joint's position, summed from the root along its parents.</summary>
    public Vector3[] RestPositions()
    {
        var positions = new Vector3[Count];
        var parents = Parents();
        // Breadth-first from joint 0, so a parent's position is set before its children's.
        // Unreachable joints stay at zero, and queued stops repeats and cycles.
        var order = new List<int> { 0 };
        var queued = new bool[Count];
        queued[0] = true;
        for (int i = 0; i < order.Count; i++)
            foreach (var child in Children[order[i]])
                if (!queued[child])
                {
                    queued[child] = true;
                    order.Add(child);
                }
        foreach (var joint in order)
            positions[joint] = (parents[joint] == -1 ? Vector3.Zero : positions[parents[joint]]) + Offsets[joint];
        return positions;
    }

    public int[] Parents()
    {
        var parents = Enumerable.Repeat(-1, Count).ToArray();
        for (int joint = 0; joint < Count; joint++)
            foreach (var child in Children[joint]) parents[child] = joint;
        return parents;
    }
}
