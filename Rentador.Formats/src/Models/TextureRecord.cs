/*
 * Holds one record as a uint code plus filler and data byte arrays. Three code values are named as
 * constants, and a default filler is built once.
 */
using System.Buffers.Binary;

namespace Rentador.Formats.Models;

public sealed record TextureRecord(uint Code, byte[] Filler, byte[] Data)
{
    public const uint Tim2Code = 0x32_4D_49_54;
    public const uint PaletteCode = 0x00_49_4C_50;
    public const uint EndCode = 0xFF_FF_FF_FF;

    /// <summary>Default filler: 24 bytes alternating 0x43 and 0x44.</summary>
    public static readonly byte[] DefaultFiller = Enumerable.Range(0, 24).Select(i => (byte)(i % 2 == 0 ? 0x43 : 0x44)).ToArray();
}
