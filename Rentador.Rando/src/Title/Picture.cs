using Rentador.Formats;
using Rentador.Formats.Models;

namespace Rentador.Rando.Title;

/// <summary>
/// Turns a PNG into a picture of the game's: scaled to fill the template's size (the overhang cut
/// off evenly), a line of text along the bottom, then 256 colours.
/// </summary>
internal static class Picture
{
    /// <summary>The template's picture redrawn from <paramref name="png"/>, with <paramref name="text"/> on it.</summary>
    public static Tim2Picture Make(Tim2Picture template, uint globalIndex, ReadOnlySpan<byte> png, string text)
    {
        var rgba = Fill(png, template.Width, template.Height);
        Write(rgba, template.Width, template.Height, text);
        var (pixels, palette) = Index(rgba);
        return Tim2Picture.Create(template, globalIndex, template.Width, template.Height, pixels, palette);
    }

    /// <summary>The PNG scaled to cover width × height, each pixel the mean of the block it covers,
    /// transparency laid over black.</summary>
    private static byte[] Fill(ReadOnlySpan<byte> png, int width, int height)
    {
        var (w, h, source) = Png.Decode(png);
        double scale = Math.Max((double)width / w, (double)height / h);
        double left = (w - width / scale) / 2, top = (h - height / scale) / 2;
        var rgba = new byte[width * height * 4];
        for (int y = 0; y < height; y++)
        {
            var (y0, y1) = Span(top, y, scale, h);
            for (int x = 0; x < width; x++)
            {
                var (x0, x1) = Span(left, x, scale, w);
                long r = 0, g = 0, b = 0;
                for (int sy = y0; sy < y1; sy++)
                    for (int sx = x0; sx < x1; sx++)
                    {
                        int at = (sy * w + sx) * 4, a = source[at + 3];
                        r += source[at] * a; g += source[at + 1] * a; b += source[at + 2] * a;
                    }
                long n = (long)(y1 - y0) * (x1 - x0) * 255;
                int to = (y * width + x) * 4;
                rgba[to] = (byte)(r / n); rgba[to + 1] = (byte)(g / n); rgba[to + 2] = (byte)(b / n); rgba[to + 3] = 255;
            }
        }
        return rgba;

        // The source pixels under destination pixel i: at least one, inside the source.
        static (int, int) Span(double start, int i, double scale, int size)
        {
            int from = Math.Clamp((int)(start + i / scale), 0, size - 1);
            return (from, Math.Clamp((int)(start + (i + 1) / scale), from + 1, size));
        }
    }

    /// <summary>White capitals with a black shadow, centred on the bottom; a character the font
    /// lacks leaves a gap.</summary>
    private static void Write(byte[] rgba, int width, int height, string text)
    {
        text = text.ToUpperInvariant();
        int size = Math.Max(1, height / 96);
        int left = (width - (text.Length * 6 - 1) * size) / 2, top = height - 9 * size;
        foreach (var (shift, colour) in new[] { (size, (byte)0), (0, (byte)255) })
            for (int i = 0; i < text.Length; i++)
            {
                int glyph = Glyphs.IndexOf(text[i]);
                if (glyph < 0) continue;
                for (int column = 0; column < 5; column++)
                    for (int row = 0; row < 7; row++)
                        if ((Columns[glyph * 5 + column] >> row & 1) != 0)
                            Dot(left + (i * 6 + column) * size + shift, top + row * size + shift, colour);
            }

        void Dot(int x, int y, byte colour)
        {
            for (int dy = 0; dy < size; dy++)
                for (int dx = 0; dx < size; dx++)
                    if (x + dx >= 0 && x + dx < width && y + dy >= 0 && y + dy < height)
                        rgba.AsSpan(((y + dy) * width + x + dx) * 4, 3).Fill(colour);
        }
    }

    /// <summary>8-bit indices and up to 256 opaque colours: the most used colours at 5 bits a
    /// channel, each pixel taking the nearest of them.</summary>
    private static (byte[] Pixels, uint[] Palette) Index(byte[] rgba)
    {
        static int Key(byte[] p, int at) => p[at] >> 3 | p[at + 1] >> 3 << 5 | p[at + 2] >> 3 << 10;
        static (int R, int G, int B) Rgb(int key) => ((key & 31) * 255 / 31, (key >> 5 & 31) * 255 / 31, (key >> 10 & 31) * 255 / 31);

        var counts = new Dictionary<int, int>();
        for (int at = 0; at < rgba.Length; at += 4)
            counts[Key(rgba, at)] = counts.GetValueOrDefault(Key(rgba, at)) + 1;
        int[] colours = [.. counts.OrderByDescending(c => c.Value).ThenBy(c => c.Key).Take(256).Select(c => c.Key)];
        var rgb = colours.Select(Rgb).ToArray();

        var nearest = new Dictionary<int, byte>();
        var pixels = new byte[rgba.Length / 4];
        for (int i = 0; i < pixels.Length; i++)
        {
            int key = Key(rgba, i * 4);
            if (!nearest.TryGetValue(key, out var index))
            {
                var (r, g, b) = Rgb(key);
                nearest[key] = index = (byte)Enumerable.Range(0, rgb.Length)
                    .MinBy(j => (rgb[j].R - r) * (rgb[j].R - r) + (rgb[j].G - g) * (rgb[j].G - g) + (rgb[j].B - b) * (rgb[j].B - b));
            }
            pixels[i] = index;
        }
        // Alpha 0x80 is opaque to the game.
        return (pixels, [.. rgb.Select(c => (uint)(c.R | c.G << 8 | c.B << 16) | 0x8000_0000u)]);
    }

    private const string Glyphs = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789-.:";

    /// <summary>A 5 × 7 font, five columns a glyph, the top row in bit 0.</summary>
    private static readonly byte[] Columns =
    [
        0x7E, 0x11, 0x11, 0x11, 0x7E, 0x7F, 0x49, 0x49, 0x49, 0x36, 0x3E, 0x41, 0x41, 0x41, 0x22,
        0x7F, 0x41, 0x41, 0x22, 0x1C, 0x7F, 0x49, 0x49, 0x49, 0x41, 0x7F, 0x09, 0x09, 0x01, 0x01,
        0x3E, 0x41, 0x41, 0x51, 0x32, 0x7F, 0x08, 0x08, 0x08, 0x7F, 0x00, 0x41, 0x7F, 0x41, 0x00,
        0x20, 0x40, 0x41, 0x3F, 0x01, 0x7F, 0x08, 0x14, 0x22, 0x41, 0x7F, 0x40, 0x40, 0x40, 0x40,
        0x7F, 0x02, 0x04, 0x02, 0x7F, 0x7F, 0x04, 0x08, 0x10, 0x7F, 0x3E, 0x41, 0x41, 0x41, 0x3E,
        0x7F, 0x09, 0x09, 0x09, 0x06, 0x3E, 0x41, 0x51, 0x21, 0x5E, 0x7F, 0x09, 0x19, 0x29, 0x46,
        0x46, 0x49, 0x49, 0x49, 0x31, 0x01, 0x01, 0x7F, 0x01, 0x01, 0x3F, 0x40, 0x40, 0x40, 0x3F,
        0x1F, 0x20, 0x40, 0x20, 0x1F, 0x7F, 0x20, 0x18, 0x20, 0x7F, 0x63, 0x14, 0x08, 0x14, 0x63,
        0x03, 0x04, 0x78, 0x04, 0x03, 0x61, 0x51, 0x49, 0x45, 0x43,
        0x3E, 0x51, 0x49, 0x45, 0x3E, 0x00, 0x42, 0x7F, 0x40, 0x00, 0x42, 0x61, 0x51, 0x49, 0x46,
        0x21, 0x41, 0x45, 0x4B, 0x31, 0x18, 0x14, 0x12, 0x7F, 0x10, 0x27, 0x45, 0x45, 0x45, 0x39,
        0x3C, 0x4A, 0x49, 0x49, 0x30, 0x01, 0x71, 0x09, 0x05, 0x03, 0x36, 0x49, 0x49, 0x49, 0x36,
        0x06, 0x49, 0x49, 0x29, 0x1E,
        0x08, 0x08, 0x08, 0x08, 0x08, 0x00, 0x60, 0x60, 0x00, 0x00, 0x00, 0x36, 0x36, 0x00, 0x00,
    ];
}
