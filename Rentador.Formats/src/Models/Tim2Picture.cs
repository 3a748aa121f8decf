using System.Buffers.Binary;

namespace Rentador.Formats.Models;

/// <summary>One picture of a TIM2 file: its header, its image and its colour table.</summary>
/// <remarks>
/// The header is 48 bytes or more (little-endian): total, CLUT and image sizes (32 bits each),
/// header size and colour count (16 bits), picture format, mipmap count, CLUT type, image type
/// (bytes), width and height (16 bits), then the GS registers TEX0, TEX1 (64 bits each), TEXA and
/// TEXCLUT (32 bits each). The image follows the header and the colour table follows the image.
/// A new picture is an empty 8-bit indexed one, the plainest template for <see cref="Create"/>.
/// </remarks>
public sealed class Tim2Picture
{
    private const int HeaderSize = 48;

    private byte[] header = NewHeader();
    private byte[] image = [];
    private byte[] clut = [];

    public int Width => BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(20));

    public int Height => BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(22));

    /// <summary>1-3 16-, 24- and 32-bit colour; 4 and 5 4- and 8-bit indices.</summary>
    public int ImageType => header[19];

    /// <summary>
    /// A picture of the template's kind with new pixels (8-bit indices) and 256 colours
    /// (<c>R | G &lt;&lt; 8 | B &lt;&lt; 16 | A &lt;&lt; 24</c>, alpha 0x80 opaque).
    /// <paramref name="globalIndex"/>, the picture's number among the game's textures, is kept in
    /// TEX0's low word, whose console GS addresses the PC release has no use for.
    /// </summary>
    /// <remarks>
    /// The template's mipmaps and extended header are not carried over. The colours are stored as
    /// 32-bit ones in the template's CLUT storage mode: in mode 1 (bit 7 of the CLUT type clear)
    /// the second and third eight of every 32 colours trade places.
    /// </remarks>
    public static Tim2Picture Create(Tim2Picture template, uint globalIndex, int width, int height, byte[] pixels, uint[] palette)
    {
        var header = template.header[..HeaderSize];
        var clut = new byte[256 * 4];
        bool swizzled = (template.header[18] & 0x80) == 0;
        for (int i = 0; i < 256; i++)
        {
            int at = swizzled ? (i & ~0x18) | (i & 0x08) << 1 | (i & 0x10) >> 1 : i;
            BinaryPrimitives.WriteUInt32LittleEndian(clut.AsSpan(at * 4), i < palette.Length ? palette[i] : 0);
        }

        BinaryPrimitives.WriteUInt32LittleEndian(header, (uint)(HeaderSize + pixels.Length + clut.Length));
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(4), (uint)clut.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(8), (uint)pixels.Length);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(12), HeaderSize);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(14), 256);
        header[17] = 1;
        header[18] = (byte)(header[18] & 0x80 | 3);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(20), (ushort)width);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(22), (ushort)height);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(24), globalIndex);
        return new Tim2Picture { header = header, image = [.. pixels], clut = clut };
    }

    /// <summary>The pictures of a TIM2 file: "TIM2", version, alignment format (1 = 128 bytes,
    /// else 16), picture count (16 bits), 8 reserved bytes, then the pictures.</summary>
    internal static List<Tim2Picture> ReadFile(ReadOnlySpan<byte> data)
    {
        int count = BinaryPrimitives.ReadUInt16LittleEndian(data[6..]);
        int at = data[5] == 1 ? 128 : 16;
        var pictures = new List<Tim2Picture>(count);
        for (int p = 0; p < count; p++)
        {
            var picture = data[at..];
            int total = (int)BinaryPrimitives.ReadUInt32LittleEndian(picture);
            int clutSize = (int)BinaryPrimitives.ReadUInt32LittleEndian(picture[4..]);
            int imageSize = (int)BinaryPrimitives.ReadUInt32LittleEndian(picture[8..]);
            int headerSize = BinaryPrimitives.ReadUInt16LittleEndian(picture[12..]);
            pictures.Add(new Tim2Picture
            {
                header = picture[..headerSize].ToArray(),
                image = picture.Slice(headerSize, imageSize).ToArray(),
                clut = picture.Slice(headerSize + imageSize, clutSize).ToArray(),
            });
            at += total;
        }
        return pictures;
    }

    /// <summary>A version 4 TIM2 file of these pictures, 16-byte aligned.</summary>
    internal static byte[] WriteFile(IReadOnlyList<Tim2Picture> pictures)
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write("TIM2"u8);
        writer.Write((byte)4);
        writer.Write((byte)0);
        writer.Write((ushort)pictures.Count);
        writer.Write(0L);
        foreach (var picture in pictures)
        {
            writer.Write(picture.header);
            writer.Write(picture.image);
            writer.Write(picture.clut);
        }
        return stream.ToArray();
    }

    private static byte[] NewHeader()
    {
        var header = new byte[HeaderSize];
        BinaryPrimitives.WriteUInt32LittleEndian(header, HeaderSize);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(12), HeaderSize);
        header[17] = 1;
        header[18] = 3;
        header[19] = 5;
        return header;
    }
}
