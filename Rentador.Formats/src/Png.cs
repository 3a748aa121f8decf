/*
 * Converts between PNG bytes and flat RGBA buffers of four bytes per pixel in row order. Encode
 * writes the signature, an RGBA IHDR, a single IDAT of zlib-compressed rows and an empty IEND, and
 * WriteChunk frames and CRC-stamps each chunk using CrcTable. Decode walks the chunks, keeps the
 * header fields, palette and tRNS bytes, and joins the IDAT payloads. It then inflates them,
 * undoes each row's filter and expands every sample to RGBA.
 */
using System.Buffers.Binary;
using System.IO.Compression;

namespace Rentador.Formats;

/// <summary>Reads and writes PNGs.</summary>
/// <remarks>
/// Writes eight-bit RGBA; reads eight-bit grayscale, grayscale-with-alpha, RGB, RGBA and indexed images.
/// </remarks>
public static class Png
{
    /// <summary>
    /// Encode writes this first and Decode requires it at the start, so chunk parsing begins at
    /// offset 8.
    /// </summary>
    private static ReadOnlySpan<byte> Signature => [137, 80, 78, 71, 13, 10, 26, 10];

    /// <summary>
    /// Precomputes one CRC-32 step per input byte value (eight shift-and-xor rounds each), so
    /// WriteChunk can process a whole byte with one lookup.
    /// </summary>
    private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
    {
        var crc = (uint)n;
        for (var i = 0; i < 8; i++)
        {
            crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
        }

        return crc;
    }).ToArray();

    /// <summary>Encodes RGBA with eight bits per channel.</summary>
    public static byte[] Encode(int width, int height, ReadOnlySpan<byte> rgba)
    {
        using var output = new MemoryStream();
        output.Write(Signature);

        // Width and height are big-endian, bit depth is 8 and colour type is 6 (RGBA); the last
        // three bytes stay zero, for deflate, standard filtering and no interlace.
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8;
        header[9] = 6;
        WriteChunk(output, "IHDR", header);

        using var raw = new MemoryStream();
        // leaveOpen keeps raw usable after the zlib stream is disposed. Disposing at the end of
        // this block flushes the last deflate block, so raw is read only afterwards.
        using (var zlib = new ZLibStream(raw, CompressionLevel.Optimal, leaveOpen: true))
        {
            for (var y = 0; y < height; y++)
            {
                // Each scanline starts with filter type 0 (None), so the row bytes go in
                // unchanged; rgba needs at least width * height * 4 bytes.
                zlib.WriteByte(0);
                zlib.Write(rgba.Slice(y * width * 4, width * 4));
            }
        }

        WriteChunk(output, "IDAT", raw.ToArray());
        WriteChunk(output, "IEND", ReadOnlySpan<byte>.Empty);
        return output.ToArray();
    }

    /// <summary>Decodes a non-interlaced PNG with eight-bit samples into RGBA.</summary>
    public static (int Width, int Height, byte[] Rgba) Decode(ReadOnlySpan<byte> png)
    {
        if (!png.StartsWith(Signature))
        {
            throw new InvalidDataException("Not a PNG file.");
        }

        int width = 0, height = 0, bitDepth = 0, colourType = 0;
        var palette = Array.Empty<byte>();
        var transparency = Array.Empty<byte>();

        using var idat = new MemoryStream();

        // A chunk is a 4-byte length, a 4-byte type, the data and a 4-byte CRC, hence the step of
        // 12 + length; the CRC is not checked. Other chunk types, IEND included, are skipped, and
        // the loop runs until fewer than 8 bytes remain.
        for (var at = 8; at + 8 <= png.Length;)
        {
            var length = BinaryPrimitives.ReadInt32BigEndian(png[at..]);
            if (length < 0 || length > png.Length - at - 8)
            {
                throw new InvalidDataException("Truncated PNG chunk.");
            }

            var type = System.Text.Encoding.ASCII.GetString(png.Slice(at + 4, 4));
            var data = png.Slice(at + 8, length);

            switch (type)
            {
                case "IHDR":
                    if (data.Length < 13)
                    {
                        throw new InvalidDataException("Truncated PNG header.");
                    }

                    width = BinaryPrimitives.ReadInt32BigEndian(data);
                    height = BinaryPrimitives.ReadInt32BigEndian(data[4..]);
                    bitDepth = data[8];
                    colourType = data[9];

                    if (data[12] != 0)
                    {
                        throw new NotSupportedException("Interlaced PNGs are not supported.");
                    }
                    break;

                case "PLTE":
                    palette = data.ToArray();
                    break;

                case "tRNS":
                    transparency = data.ToArray();
                    break;

                // Image data may be split over several IDAT chunks, and they are joined in file
                // order into one zlib stream.
                case "IDAT":
                    idat.Write(data);
                    break;
            }

            at += 12 + length;
        }

        // Only eight-bit samples are read, whatever the colour type.
        if (bitDepth != 8)
        {
            throw new NotSupportedException($"PNG bit depth {bitDepth} is not supported.");
        }

        var channels = colourType switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => throw new NotSupportedException($"PNG colour type {colourType}.") };

        // This bound on width * height * 4 also keeps height * stride and the RGBA array below in
        // int range, since channels is at most 4.
        if (width <= 0 || height <= 0 || (long)width * height * 4 > Array.MaxLength)
        {
            throw new InvalidDataException($"Bad PNG dimensions {width}x{height}.");
        }

        idat.Position = 0;
        using var stream = new ZLibStream(idat, CompressionMode.Decompress);

        var stride = width * channels;
        var image = new byte[height * stride];
        var previous = new byte[stride];
        // A packed row is one filter-type byte followed by stride filtered bytes. previous starts
        // at all zeros, which stands in for the row above the first.
        var packed = new byte[stride + 1];

        for (var y = 0; y < height; y++)
        {
            stream.ReadExactly(packed.AsSpan());
            var row = image.AsSpan(y * stride, stride);

            for (var x = 0; x < stride; x++)
            {
                // a is the same channel one pixel to the left, b is the byte above and c the byte
                // above-left; anything left of the first pixel counts as zero.
                var a = x >= channels ? row[x - channels] : 0;
                var b = previous[x];
                var c = x >= channels ? previous[x - channels] : 0;

                // The byte cast wraps the sum modulo 256: with Sub, a stored 10 after a left byte
                // of 250 gives 260, which becomes 4. Average floors.
                row[x] = (byte)(packed[1 + x] + packed[0] switch
                {
                    0 => 0,
                    1 => a,
                    2 => b,
                    3 => (a + b) / 2,
                    4 => Paeth(a, b, c),
                    _ => throw new InvalidDataException("Bad PNG filter."),
                });
            }

            // The unfiltered row, not the packed one, is the reference for the next row's Up,
            // Average and Paeth.
            row.CopyTo(previous);
        }

        var rgba = new byte[width * height * 4];

        for (var i = 0; i < width * height; i++)
        {
            var sample = image.AsSpan(i * channels, channels);
            var pixel = rgba.AsSpan(i * 4, 4);

            switch (colourType)
            {
                case 0:
                    pixel[0] = pixel[1] = pixel[2] = sample[0];
                    pixel[3] = 255;
                    break;

                case 2:
                    sample.CopyTo(pixel);
                    pixel[3] = 255;
                    break;

                case 3:
                    if (sample[0] * 3 + 3 > palette.Length)
                    {
                        throw new InvalidDataException("PNG palette index out of range.");
                    }

                    palette.AsSpan(sample[0] * 3, 3).CopyTo(pixel);
                    // tRNS gives an alpha per palette index, and indices past its end are opaque.
                    pixel[3] = sample[0] < transparency.Length ? transparency[sample[0]] : (byte)255;
                    break;

                case 4:
                    pixel[0] = pixel[1] = pixel[2] = sample[0];
                    pixel[3] = sample[1];
                    break;

                case 6:
                    sample.CopyTo(pixel);
                    break;
            }
        }

        return (width, height, rgba);
    }

    /// <summary>
    /// Returns whichever of a, b or c lies closest to a + b - c, preferring a, then b, then c on
    /// ties. For a = 10, b = 20 and c = 15, p is 15, so c wins with distance 0.
    /// </summary>
    private static int Paeth(int a, int b, int c)
    {
        var p = a + b - c;
        var pa = Math.Abs(p - a);
        var pb = Math.Abs(p - b);
        var pc = Math.Abs(p - c);
        return pa <= pb && pa <= pc ? a : (pb <= pc ? b : c);
    }

    private static void WriteChunk(Stream stream, string type, ReadOnlySpan<byte> data)
    {
        Span<byte> length = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(length, data.Length);
        stream.Write(length);

        var name = System.Text.Encoding.ASCII.GetBytes(type);
        stream.Write(name);
        stream.Write(data);

        // The CRC covers the type and data but not the length. It starts at all ones, is inverted
        // at the end, and is written through the reused length buffer.
        uint crc = 0xFFFFFFFF;

        foreach (var b in name)
        {
            crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        }

        foreach (var b in data)
        {
            crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        }

        BinaryPrimitives.WriteUInt32BigEndian(length, crc ^ 0xFFFFFFFF);
        stream.Write(length);
    }
}
