/*
 * Keeps a polygon chunk as its type byte, head bits and raw body, sorts the type into a kind by
 * range, and builds texture and material chunks from values.
 */
using System.Buffers.Binary;

namespace Rentador.Formats.Models;

public sealed record NjPolyChunk(byte Type, byte HeadBits, byte[] Body)
{
    public const byte StripType = 64;
    public const byte StripUvnType = 65;
    public const byte StripUvhType = 66;
    public const byte TextureType = 8;
    public const byte MaterialDiffuseAmbientType = 19;

    public NjPolyKind Kind => KindOf(Type);

    /// <summary>
    /// Arms are tested top-down, so each covers from the prior bound up: 5 is Bits, 20 Material, 60
    /// Volume, 65 Strip, and 76 or above Unknown.
    /// </summary>
    public static NjPolyKind KindOf(byte type) => type switch
    {
        0 => NjPolyKind.Null,
        < 8 => NjPolyKind.Bits,
        < 16 => NjPolyKind.Tiny,
        < 32 => NjPolyKind.Material,
        < 56 => NjPolyKind.Unknown,
        < 64 => NjPolyKind.Volume,
        < 76 => NjPolyKind.Strip,
        _ => NjPolyKind.Unknown,
    };

    public int TinyValue => BinaryPrimitives.ReadUInt16LittleEndian(Body);
    /// <summary>
    /// Keeps the low 12 bits; Texture puts the filter at bit 14, so id 5 with filter 1 stores
    /// 0x4005 and reads back as 5.
    /// </summary>
    public int TextureId => TinyValue & 0xFFF;

    public IReadOnlyList<NjStrip> Strips() => NjStrip.Read(this);

    public static NjPolyChunk Texture(int id, byte headBits = 0x34, int filter = 1) =>
        new(TextureType, headBits, BitConverter.GetBytes((ushort)(id | (filter << 14))));

    public static NjPolyChunk Material(uint diffuse, uint ambient, byte headBits = 0x25)
    {
        byte[] b = new byte[8];
        WriteColor(b, diffuse);
        WriteColor(b.AsSpan(4), ambient);
        return new NjPolyChunk(MaterialDiffuseAmbientType, headBits, b);
    }

    private static void WriteColor(Span<byte> s, uint argb) =>
        BinaryPrimitives.WriteUInt32LittleEndian(s, argb);
}
