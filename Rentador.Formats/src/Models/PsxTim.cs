/*
 * Decodes a TIM image with 4- or 8-bit indexed pixels and a required CLUT block. Read checks the
 * header and copies each CLUT into its own ushort array. It then skips the CLUT block by its
 * stored length to reach the image block and widens the packed data to one index byte per pixel.
 * Rgba maps an index through a chosen CLUT to packed RGBA.
 */
using System.Buffers.Binary;

namespace Rentador.Formats.Models;

public sealed class PsxTim
{
    public required int BitsPerPixel { get; init; }
    public required int Width { get; init; }
    public required int Height { get; init; }
    public required byte[] Pixels { get; init; }
    public required ushort[][] Cluts { get; init; }
    public required int ClutColors { get; init; }
    public required int ClutY { get; init; }

    public static PsxTim Read(ReadOnlySpan<byte> data)
    {
        if (BinaryPrimitives.ReadUInt32LittleEndian(data) != 0x10)
            throw new InvalidDataException("Not a TIM image.");
        uint flags = BinaryPrimitives.ReadUInt32LittleEndian(data[4..]);
        // Only the low two flag bits pick the depth: 0 is 4 bpp and 1 is 8 bpp. Bit 3 must be set
        // to mark a CLUT.
        int bpp = (flags & 3) switch { 0 => 4, 1 => 8, _ => throw new NotSupportedException($"TIM pixel mode {flags & 3} is not supported.") };
        if ((flags & 8) == 0)
            throw new NotSupportedException("TIM without a CLUT.");
        int at = 8;
        // The CLUT block holds an int32 length at 0, y at 6, colors per CLUT at 8, CLUT count at
        // 10 and entries from 12. The length is added as-is to reach the image block, so it covers
        // this header.
        int clutBytes = BinaryPrimitives.ReadInt32LittleEndian(data[at..]);
        int clutY = BinaryPrimitives.ReadUInt16LittleEndian(data[(at + 6)..]);
        int clutColors = BinaryPrimitives.ReadUInt16LittleEndian(data[(at + 8)..]);
        int clutCount = BinaryPrimitives.ReadUInt16LittleEndian(data[(at + 10)..]);
        if ((long)clutCount * clutColors * 2 > data.Length - at - 12)
            throw new InvalidDataException("TIM CLUT exceeds the file.");
        var cluts = new ushort[clutCount][];
        for (int c = 0; c < clutCount; c++)
        {
            cluts[c] = new ushort[clutColors];
            for (int i = 0; i < clutColors; i++)
                cluts[c][i] = BinaryPrimitives.ReadUInt16LittleEndian(data[(at + 12 + (c * clutColors + i) * 2)..]);
        }
        at += clutBytes;
        ushort w16 = BinaryPrimitives.ReadUInt16LittleEndian(data[(at + 8)..]);
        ushort height = BinaryPrimitives.ReadUInt16LittleEndian(data[(at + 10)..]);
        // Width is stored in 16-bit units, so 32 units are 128 pixels at 4 bpp or 64 at 8 bpp.
        int width = w16 * 16 / bpp;
        if ((long)w16 * 2 * height > data.Length - at - 12)
            throw new InvalidDataException("TIM image data exceeds the file.");
        var pixels16 = data.Slice(at + 12, w16 * 2 * height);
        var pixels = new byte[width * height];
        for (int i = 0; i < pixels.Length && i * bpp / 8 < pixels16.Length; i++)
            pixels[i] = bpp == 8 ? pixels16[i] : (byte)(pixels16[i / 2] >> i % 2 * 4 & 0xF);
        return new PsxTim { BitsPerPixel = bpp, Width = width, Height = height, Pixels = pixels, Cluts = cluts, ClutColors = clutColors, ClutY = clutY };
    }

    /// <summary>Pixel as RGBA; a CLUT color value of 0 is transparent.</summary>
    public uint Rgba(int x, int y, int clut)
    {
        ushort color = Cluts[Math.Clamp(clut, 0, Cluts.Length - 1)][Pixels[y * Width + x]];
        if (color == 0)
            return 0;
        // Each channel is 5 bits, with red lowest and blue at bits 10-14, scaled to 0-255 (31
        // gives 255, 16 gives 131). Red lands in the low byte, and alpha is 0xFF for every
        // non-zero color.
        uint r = (uint)(color & 31) * 255 / 31, g = (uint)(color >> 5 & 31) * 255 / 31, b = (uint)(color >> 10 & 31) * 255 / 31;
        return r | g << 8 | b << 16 | 0xFF000000;
    }

    /// <summary>
    /// This is 1024 divided by the depth: 256 at 4 bpp and 128 at 8 bpp.
    /// </summary>
    public int PageWidth => 1024 / BitsPerPixel;
}
