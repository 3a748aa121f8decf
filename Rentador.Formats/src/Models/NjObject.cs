/*
 * Holds one node's evaluation flags, optional model, position, integer angle triple and scale,
 * with Child and Sibling both starting at -1 and Scale at one.
 */
using System.Numerics;

namespace Rentador.Formats.Models;

public sealed class NjObject
{
    public const uint EvalHide = 0x00000008;
    public const uint EvalNoSkin = 0x20000000;

    public uint EvalFlags { get; set; }
    public NjChunkModel Model { get; set; }
    public Vector3 Position { get; set; }
    public (int X, int Y, int Z) Angle { get; set; }
    public Vector3 Scale { get; set; } = Vector3.One;

    public int Child { get; set; } = -1;
    public int Sibling { get; set; } = -1;
}
