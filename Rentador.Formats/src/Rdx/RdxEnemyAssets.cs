using System;
using System.Collections.Generic;

namespace Rentador.Formats.Rdx;

/// <param name="Model">empty for "floating" enemies, which carry no own model</param>
public sealed record RdxEnemyAssets(int Index, RdxEnemy Entry, ReadOnlyMemory<byte> Model, ReadOnlyMemory<byte> Motion, IReadOnlyList<int> Textures)
{
    public int Type => Entry.Type;
    /// <summary>
    /// Bits 8 to 15 of Variant; 0x0312 gives 3.
    /// </summary>
    public int ModelVersion => (Entry.Variant >> 8) & 0xff;
    /// <summary>
    /// Bit 0 is the same test the layout uses to skip floating enemies.
    /// </summary>
    public bool HasModel => (Entry.Header & 1) != 0;
}
