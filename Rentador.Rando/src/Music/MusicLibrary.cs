using System.IO.Compression;
using NVorbis;

namespace Rentador.Rando.Music;

/// <summary>
/// The user's own tracks, collected from a directory's loose files and the zip archives in its
/// datapacks folder.
///
/// Archives are read in place rather than extracted first.
/// </summary>
public sealed class MusicLibrary
{
    /// <summary>Ours. Tracks filed under it are not offered for import.</summary>
    public const string OwnGame = "recv";

    private struct Collected
    {
        public Dictionary<string, LibraryTrack> titles;
        public Dictionary<string, LibraryTrack> tracks;
    }

    private static readonly Dictionary<string, string> Names = new(StringComparer.OrdinalIgnoreCase)
    {
        ["recv"] = "Code: Veronica",
        ["re0"] = "RE0", ["re0_n64"] = "RE0 (N64)", ["re1"] = "RE1",
        ["re1_dc"] = "RE1 Director's Cut", ["re1.5"] = "RE1.5",
        ["re1r"] = "RE1 Remake", ["re2"] = "RE2", ["re2r"] = "RE2 Remake",
        ["re3"] = "RE3", ["re3r"] = "RE3 Remake", ["re4"] = "RE4", ["re4r"] = "RE4 Remake",
        ["re5"] = "RE5", ["re6"] = "RE6", ["re7"] = "RE7", ["re7_jack"] = "RE7 (Jack)", ["re8"] = "Village",
        ["redc"] = "Darkside Chronicles", ["reuc"] = "Umbrella Chronicles",
        ["resurv"] = "Survivor", ["reout"] = "Outbreak",
        ["rerev1"] = "Revelations", ["rerev2"] = "Revelations 2",
        ["dc1"] = "Dino Crisis", ["sh1"] = "Silent Hill",
    };

    public required string Directory { get; init; }
    public required IReadOnlyList<LibraryTrack> Tracks { get; init; }

    /// <summary>The title calls, keyed by their file name.</summary>
    public IReadOnlyList<LibraryTrack> TitleCalls { get; init; } = [];

    /// <summary>
    /// Distinct keeps first occurrences, so games come out in the ordinal order of Tracks.
    /// </summary>
    public IReadOnlyList<string> Games => Tracks.Select(t => t.Game).Distinct().ToList();

    /// <summary>
    /// Lookup ignores case; an unknown game shows as its folder name in upper case.
    /// </summary>
    public static string DisplayName(string game) =>
        Names.TryGetValue(game, out var name) ? name : game.ToUpperInvariant();

    /// <summary>
    /// Reads one directory laid out as data/bgm/&lt;game&gt;/&lt;tag&gt;/&lt;name&gt;.ogg and
    /// data/title/&lt;name&gt;.ogg, both loose and inside the zip archives of its datapacks folder.
    /// </summary>
    public static MusicLibrary? Open(string? directory)
    {
        if (string.IsNullOrEmpty(directory) || !System.IO.Directory.Exists(directory)) return null;

        var found = new Collected
        {
            tracks = new(StringComparer.OrdinalIgnoreCase),
            titles = new(StringComparer.OrdinalIgnoreCase)
        };

        // loose files first, so they win over packed ones of the same key
        foreach (var dir in new[] { "bgm", "title" })
        {
            // Paths are made relative to the directory so Add sees the data/bgm/... shape.
            var root = Path.Combine(directory, "data", dir);
            if (!System.IO.Directory.Exists(root)) continue;

            foreach (var path in System.IO.Directory.EnumerateFiles(root, "*.ogg", SearchOption.AllDirectories))
                Add(Path.GetRelativePath(directory, path), path, null, ref found);
        }

        // the released datapacks inside it; equal priority, first alphabetically wins
        var packs = Path.Combine(directory, "datapacks");
        if (System.IO.Directory.Exists(packs))
            foreach (var pack in System.IO.Directory.EnumerateFiles(packs, "*.zip").Order(StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    using var zip = ZipFile.OpenRead(pack);
                    // Every entry is offered and Add filters by path. The archive is reopened
                    // later in ReadOgg to read a track.
                    foreach (var entry in zip.Entries) Add(entry.FullName, pack, entry.FullName, ref found);
                }
                catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
                {
                    // a truncated or half-copied archive does not stop us from reading the rest
                }
            }

        // Null when nothing was found, so Find moves on to the next candidate.
        if (found.tracks.Count == 0 && found.titles.Count == 0) return null;

        return new MusicLibrary
        {
            Directory = directory,
            Tracks = found.tracks.Values
                    .OrderBy(t => t.Game, StringComparer.Ordinal).ThenBy(t => t.Tag, StringComparer.Ordinal).ThenBy(t => t.Name, StringComparer.Ordinal).ToList(),
            TitleCalls = found.titles.Values.OrderBy(t => t.Name, StringComparer.Ordinal).ToList()
        };
    }

    /// <summary>The remembered directory first, then a biorand folder in any start directory or one of its parents.</summary>
    public static MusicLibrary? Find(string? remembered, params string?[] starts)
    {
        if (Open(remembered) is { } found) return found;

        foreach (var start in starts)
        {
            // Climbs from each start to the file system root; a null or empty start is skipped.
            for (var dir = string.IsNullOrEmpty(start) ? null : new DirectoryInfo(start); dir is not null; dir = dir.Parent)
                foreach (var name in new[] { "biorand", "BioRand" })
                {
                    var candidate = Path.Combine(dir.FullName, name);
                    if (Open(candidate) is { } library) return library;
                }
        }

        return null;
    }

    public static byte[] ReadOgg(LibraryTrack track)
    {
        if (track.Entry is null) return File.ReadAllBytes(track.Source);

        using var zip = ZipFile.OpenRead(track.Source);
        // The entry name comes from the scan. If the archive changed since then, the lookup fails
        // with this exception.
        var entry = zip.GetEntry(track.Entry)
            ?? throw new FileNotFoundException($"{track.Entry} is not in {track.Source}.");
        using var stream = entry.Open();
        using var bytes = new MemoryStream();
        stream.CopyTo(bytes);
        return bytes.ToArray();
    }

    /// <summary>
    /// Decodes an Ogg Vorbis track to two channels of 16-bit samples at its own sample rate, scaled
    /// by <paramref name="gain"/>.
    /// </summary>
    public static (short[][] pcm, int rate) DecodeOgg(byte[] ogg, double gain = 1.0)
    {
        using var vorbis = new VorbisReader(new MemoryStream(ogg), closeOnDispose: true);
        var rate = vorbis.SampleRate;
        // a single channel is copied to both sides; everything else becomes stereo
        var channels = vorbis.Channels;
        var left = new List<short>();
        var right = new List<short>();
        // Room for 4096 frames of every channel, so each read can end on a whole frame.
        var buffer = new float[4096 * channels];

        int read;
        while ((read = vorbis.ReadSamples(buffer, 0, buffer.Length)) > 0)
        {
            // Walks one interleaved frame at a time. A trailing partial frame in a read is dropped
            // rather than read past read.
            for (var i = 0; i + channels <= read; i += channels)
            {
                // two channels pass straight through; any more are folded in at half level
                float l, r;
                if (channels == 1) l = r = buffer[i];
                else
                {
                    l = buffer[i];
                    r = buffer[i + 1];
                    for (var extra = 2; extra < channels; extra++)
                    {
                        // Every channel past the first two goes into both sides at half level. The
                        // sum can pass 1.0 and is clamped in ToShort.
                        l += buffer[i + extra] * 0.5f;
                        r += buffer[i + extra] * 0.5f;
                    }
                }
                left.Add(ToShort(l * gain));
                right.Add(ToShort(r * gain));
            }
        }

        return ([left.ToArray(), right.ToArray()], rate);
    }

    /// <summary>
    /// Full scale 1.0 maps to 32767 and -1.0 to -32767. For example, 0.5 gives 16384 after
    /// rounding. Values beyond full scale after gain clamp to the 16-bit range.
    /// </summary>
    private static short ToShort(double v) =>
        (short)Math.Clamp(Math.Round(v * 32767.0), short.MinValue, short.MaxValue);

    /// <summary>Loudness of decoded samples: RMS and peak, both in 16-bit sample units.</summary>
    public static (double rms, int peak) Level(IReadOnlyList<short[]> channels)
    {
        double sum = 0;
        long n = 0;
        var peak = 0;
        foreach (var channel in channels)
        {
            foreach (var s in channel)
            {
                sum += (double)s * s;
                peak = Math.Max(peak, Math.Abs((int)s));
            }
            n += channel.Length;
        }
        // n counts samples across all channels, so the RMS covers both sides together. No samples
        // gives 0, which MatchGain treats as unusable.
        return (n == 0 ? 0 : Math.Sqrt(sum / n), peak);
    }

    /// <summary>The gain that brings a track to the target RMS level, capped where clipping would
    /// start. Without a usable level the gain is 1.</summary>
    public static double MatchGain(double rms, int peak, double targetRms)
    {
        // A silent or empty track (rms 0) keeps its level instead of dividing by zero.
        if (rms <= 0 || targetRms <= 0) return 1.0;
        var gain = targetRms / rms;
        // Caps the gain so the loudest sample lands at 32000, below 32767. For example, rms 2000
        // with target 4000 asks for 2.0, but a peak of 20000 caps it at 1.6.
        if (peak > 0) gain = Math.Min(gain, 32000.0 / peak);
        return gain;
    }

    private static void Add(string path, string source, string? entry, ref Collected found)
    {
        // Loose paths may use backslashes and zip entries use slashes; both are split on '/'.
        var parts = path.Replace('\\', '/').Split('/');

        // data/title/<name>.ogg — a title call; template.ogg is skipped
        if (parts.Length >= 3 && parts[^3].Equals("data", StringComparison.OrdinalIgnoreCase)
            && parts[^2].Equals("title", StringComparison.OrdinalIgnoreCase) && parts[^1].EndsWith(".ogg", StringComparison.OrdinalIgnoreCase))
        {
            var tag = Path.GetFileNameWithoutExtension(parts[^1]);
            if (!tag.Equals("template", StringComparison.OrdinalIgnoreCase))
                found.titles.TryAdd(tag, new LibraryTrack("title", "title", tag, source, entry));
            return;
        }

        // find the data/bgm/<game>/<tag>/<name>.ogg shape wherever it starts
        var i = Array.FindIndex(parts, p => p.Equals("bgm", StringComparison.OrdinalIgnoreCase));
        // Only the first "bgm" counts. It must follow "data" and be followed by exactly game, tag
        // and file.
        if (i < 1 || !parts[i - 1].Equals("data", StringComparison.OrdinalIgnoreCase)
            || parts.Length != i + 4 || !parts[^1].EndsWith(".ogg", StringComparison.OrdinalIgnoreCase)) return;

        var game = parts[i + 1].ToLowerInvariant();
        // Compared after lower-casing, so any spelling of the folder is skipped.
        if (game == OwnGame) return;

        var track = new LibraryTrack(game, parts[i + 2].ToLowerInvariant(), Path.GetFileNameWithoutExtension(parts[^1]), source, entry);
        // TryAdd keeps the first track of a key, case-insensitively. Loose files are added before
        // packs, and packs in name order, so those win.
        found.tracks.TryAdd(track.Key, track);
    }
}

/// <summary>
/// One music replacement within a category: track <paramref name="From"/> played as
/// <paramref name="To"/>, or as an imported library track.
/// </summary>
/// <param name="Discs">The discs the swap applies to; null for all of them.</param>
public sealed record MusicSwap(string Category, int From, int To, LibraryTrack? Import = null, int[]? Discs = null);
