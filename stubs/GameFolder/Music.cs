// Stand-in for the game's install folder: the music part.
using System.IO.Compression;
using Rentador.Formats;
using Rentador.Formats.Models;

namespace Rentador.Stubs;

/// <summary>
/// BGM1.AFS and BGM2.AFS (tracks as looped ADX tones, placeholders where a disc lacks a track),
/// ADV.AFS (title picture, title call), and the library's music, title calls and title background.
/// </summary>
public static class StandInMusic
{
    private const int Rate = 22050;

    /// <summary>Entries holding a track on each disc; the rest, up to 8, are placeholders
    /// (music.json: calm 1-3, danger 4-6, safe 7-8; 3 and 6 on disc 1 only, 8 on disc 2 only).</summary>
    private static readonly int[][] Tracks = [[1, 2, 3, 4, 5, 6, 7], [1, 2, 4, 5, 7, 8]];

    /// <summary>An entry no larger than Music.PlaceholderSize: not a track.</summary>
    private static readonly byte[] Placeholder = new byte[32];

    public static void Write(string dir)
    {
        for (int disc = 1; disc <= 2; disc++)
        {
            var entries = Enumerable.Range(0, 9).Select(t => Tracks[disc - 1].Contains(t) ? Track(t) : Placeholder).ToList();
            AfsWriter.Write(entries, Path.Combine(dir, $"BGM{disc}.AFS"));
        }

        // ADV.AFS: 0 and 1 stand for the other title files; 2 the title picture (a TIM2 record
        // whose first picture is the title screen); 3 the title call, played once.
        var title = Tim2Picture.Create(new Tim2Picture(), 0, 128, 96, Enumerable.Range(0, 128 * 96).Select(i => (byte)(i % 128 / 8)).ToArray(),
            [.. Enumerable.Range(0, 16).Select(i => (uint)(i * 16 | i * 8 << 8 | 0x80 << 24))]);
        var logo = Tim2Picture.Create(new Tim2Picture(), 1, 16, 16, new byte[256], [0x8000_00FFu]);
        var call = Tone(0.8, 600, 6000, 1);
        AfsWriter.Write([Placeholder, Placeholder, TextureEntry.FromPictures([title, logo]).ToBytes(), Adx.Encode(call, Rate)], Path.Combine(dir, "ADV.AFS"));
    }

    /// <summary>data/bgm/GAME/TAG/NAME.ogg loose and in datapacks/stand-in.zip, data/title/NAME.ogg and
    /// data/title/bg.png. The pack repeats ost/calm/rain (the loose one wins), a "recv" track and a
    /// template.ogg are there to be skipped; game "extra" is only in the pack.</summary>
    public static void WriteLibrary(string dir)
    {
        var loose = new Dictionary<string, string>
        {
            ["data/bgm/ost/calm/rain.ogg"] = "calm",
            ["data/bgm/ost/danger/chase.ogg"] = "danger",
            ["data/bgm/recv/calm/own.ogg"] = "calm",
            ["data/title/welcome.ogg"] = "call",
            ["data/title/template.ogg"] = "call",
        };
        foreach (var (path, clip) in loose)
        {
            var file = Path.Combine(dir, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllBytes(file, Clip(clip));
        }

        // An 80 x 48 gradient, wider than the title picture's 4:3 so Picture.Fill trims it.
        var rgba = new byte[80 * 48 * 4];
        for (int i = 0; i < 80 * 48; i++)
            (rgba[i * 4], rgba[i * 4 + 1], rgba[i * 4 + 2], rgba[i * 4 + 3]) = ((byte)(i % 80 * 3), (byte)(i / 80 * 5), 96, 255);
        File.WriteAllBytes(Path.Combine(dir, "data/title/bg.png"), Png.Encode(80, 48, rgba));

        var packs = Directory.CreateDirectory(Path.Combine(dir, "datapacks")).FullName;
        using var zip = ZipFile.Open(Path.Combine(packs, "stand-in.zip"), ZipArchiveMode.Create);
        foreach (var (entry, clip) in new[]
        {
            ("data/bgm/ost/calm/rain.ogg", "safe"),
            ("data/bgm/ost/safe/rest.ogg", "safe"),
            ("data/bgm/extra/danger/hall.ogg", "danger"),
            ("data/title/greeting.ogg", "call"),
        })
        {
            using var stream = zip.CreateEntry(entry).Open();
            stream.Write(Clip(clip));
        }
    }

    /// <summary>A committed Ogg Vorbis clip (clips/*.ogg, embedded): calm (stereo, 1.5 s), danger
    /// (mono, 1 s), safe (stereo, 2 s), call (mono, 1 s).</summary>
    public static byte[] Clip(string name)
    {
        using var stream = typeof(StandInMusic).Assembly.GetManifestResourceStream($"clips/{name}.ogg")!;
        using var bytes = new MemoryStream();
        stream.CopyTo(bytes);
        return bytes.ToArray();
    }

    /// <summary>Track t: a looped half-second tone of its own pitch, odd tracks stereo.</summary>
    private static byte[] Track(int t) => Adx.Encode(Tone(0.5, 110 * (t + 1), 4200, t % 2 + 1), Rate, loop: true);

    private static short[][] Tone(double seconds, double hertz, double amplitude, int channels)
    {
        var pcm = Enumerable.Range(0, (int)(seconds * Rate)).Select(i => (short)(amplitude * Math.Sin(2 * Math.PI * hertz * i / Rate))).ToArray();
        return [.. Enumerable.Repeat(pcm, channels)];
    }
}
