/*
 * Round-trips the audio and texture formats. ADX and VAG are encoded and decoded, sound packs are
 * built and parsed, a sound archive is searched by its key list, and TIM2 texture entries are
 * written and reread. The waves are synthetic sines. Both codecs are lossy, so decoded samples are
 * compared by RMS error against a threshold of 200 rather than for equality.
 */
using System.Buffers.Binary;
using Rentador.Formats;
using Rentador.Formats.Models;

namespace Rentador.Tests;

public class MediaTests
{
    /// <summary>
    /// Samples amplitude·sin(i·step) for i from 0, truncated to short; the amplitudes used here
    /// stay within short's range.
    /// </summary>
    private static short[] Wave(int length, double step, int amplitude) =>
        [.. Enumerable.Range(0, length).Select(i => (short)(amplitude * Math.Sin(i * step)))];

    /// <summary>
    /// Zip stops at the shorter array, so decoded samples beyond the original length are not
    /// compared.
    /// </summary>
    private static double Rms(short[] a, short[] b) => Math.Sqrt(a.Zip(b, (x, y) => (double)(x - y) * (x - y)).Average());

    [Theory]
    [InlineData(1, false)]
    [InlineData(2, true)]
    public void AdxEncodesWhatAdxInfoAndDecodeReadBack(int count, bool loop)
    {
        // Channel c steps by 0.05 + 0.07c, so the two channels of the stereo case carry different
        // waves.
        short[][] channels = [.. Enumerable.Range(0, count).Select(c => Wave(1000, 0.05 + c * 0.07, 12000))];
        byte[] adx = Adx.Encode(channels, 22050, loop);

        // The header alone gives the channel count, rate, sample count and loop flag.
        Assert.Equal(new AdxInfo(count, 22050, 1000, loop), AdxInfo.Read(adx));
        var (decoded, rate) = Adx.Decode(adx);
        Assert.Equal(22050, rate);
        Assert.Equal(count, decoded.Length);
        for (int c = 0; c < count; c++)
        {
            Assert.Equal(1000, decoded[c].Length);
            Assert.True(Rms(channels[c], decoded[c]) < 200);
        }
    }

    [Fact]
    public void VagRoundTripsAndEndsOnTheFlaggedBlock()
    {
        short[] wave = Wave(100, 0.1, 8000);
        byte[] vag = Vag.Encode(wave);

        // 100 samples fill four 28-sample blocks; only the last carries the end flag.
        Assert.Equal(64, vag.Length);
        Assert.Equal([0, 0, 0, 1], Enumerable.Range(0, 4).Select(b => vag[b * 16 + 1] & 1));
        // Decoding starts at its offset and stops at the flagged block, not at the data's end.
        byte[] pcm = [.. new byte[16], .. vag, .. Enumerable.Repeat((byte)0x77, 32)];
        short[] decoded = Vag.Decode(pcm, 16);
        // Four whole blocks decode to 4 × 28 = 112 samples; the 32 trailing 0x77 bytes are never
        // read.
        Assert.Equal(112, decoded.Length);
        Assert.True(Rms(wave, decoded) < 200);
    }

    [Fact]
    public void SoundPackBuildAndParseKeepBanksInOrder()
    {
        // The banks are out of type and number order, which shows that Parse keeps the given
        // order.
        List<SoundBank> banks = [new(2, 4, new byte[] { 1, 2, 3 }), new(1, 0, new byte[20]), new(2, 3, new byte[] { 9 })];
        byte[] pack = SoundPacks.Build(banks);
        var parsed = SoundPacks.Parse(pack);

        Assert.Equal(banks.Select(b => (b.Type, b.BankNo, b.Data.ToArray())), parsed.Select(b => (b.Type, b.BankNo, b.Data.ToArray())));
        // Rebuilding the parsed banks reproduces the same bytes.
        Assert.Equal(pack, SoundPacks.Build(parsed));
    }

    [Fact]
    public void SoundArchiveFindsPacksByKey()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        byte[] pack = SoundPacks.Build([new(2, 3, new byte[] { 5 })]);
        // Key list last: room 70A0's pack, then Claire's.
        AfsWriter.Write([pack, pack, [0xA0, 0x70, 0xF0, 0xFF]], Path.Combine(dir, "SOUND2.AFS"));

        using var disc = SoundPacks.Open(new GameData(dir), 2);
        Assert.Equal("SOUND2", disc.Name);
        // The four key bytes read as little-endian 0x70A0 and 0xFFF0.
        Assert.Equal([(ushort)0x70A0, 0xFFF0], disc.Keys);
        Assert.Equal(0, disc.IndexOf(new RoomId(7, 0x0A, 0)));
        // A room id that differs only in its last part has no key, so it has no pack.
        Assert.Null(disc.ReadRoom(new RoomId(7, 0x0A, 1)));
        Directory.Delete(dir, true);
    }

    [Fact]
    public void TextureEntryRoundTripsAndCreateKeepsTheTemplatesType()
    {
        // A grey ramp with the top bit set on every colour, so each of the 256 entries is
        // distinct.
        uint[] palette = [.. Enumerable.Range(0, 256).Select(i => (uint)i * 0x010101 | 0x80000000)];
        var first = Tim2Picture.Create(new Tim2Picture(), 1, 4, 2, new byte[8], palette);
        // The first picture is read back so the second can be created from it as a template.
        var template = TextureEntry.Read(TextureEntry.FromPictures([first]).ToBytes()).Pictures.Single();
        var second = Tim2Picture.Create(template, 2, 2, 2, [1, 2, 3, 4], palette);
        byte[] bytes = TextureEntry.FromPictures([first, second]).ToBytes();

        var read = TextureEntry.Read(bytes);
        // Both pictures read back with image type 5, the second taking it from the template.
        Assert.Equal([(4, 2, 5), (2, 2, 5)], read.Pictures.Select(p => (p.Width, p.Height, p.ImageType)));
        Assert.Equal(bytes, read.ToBytes());
        // The last picture's colours end just before the 32-byte end record; in CLUT mode 1
        // colour 8 is stored in slot 16.
        int clut = bytes.Length - 32 - 1024;
        // The palette takes 256 × 4 = 1024 bytes, so clut is its start and slot 16 lies 64 bytes
        // in.
        Assert.Equal(palette[8], BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(clut + 16 * 4)));
    }
}
