using System.Collections.Concurrent;
using Rentador.Formats;
using Rentador.Rando.Data;

namespace Rentador.Rando.Music;

/// <summary>Builds the discs' music from the shuffle. Each track is converted once -- a track both
/// discs name is one source entry under two slot numbers.</summary>
public static class MusicWriter
{
    public const int TitleCallEntry = 3;
    public const string TitleArchive = "ADV.AFS";

    public static void Write(GameData data, double targetRms, IReadOnlyList<MusicSwap> swaps,
        string directory, IProgress<string>? progress = null)
    {
        var placed = swaps.Where(s => s.Import is not null).ToList();
        // Keyed by track, so one import placed in several slots or on both discs is converted
        // once.
        var tracks = placed.Select(s => s.Import!).DistinctBy(t => t.Key).ToList();
        // Concurrent because the parallel conversions write to it at once.
        var converted = new ConcurrentDictionary<string, byte[]>();
        if (tracks.Count > 0)
        {
            int done = 0;
            progress?.Report($"Converting {tracks.Count} music tracks...");
            Parallel.ForEach(tracks, new ParallelOptions
            {
                MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1),
            }, track =>
            {
                converted[track.Key] = Convert(track, targetRms);
                // Interlocked keeps the count exact across threads. Reports may still arrive out
                // of order.
                int n = Interlocked.Increment(ref done);
                progress?.Report($"Converting music tracks... {n}/{tracks.Count}");
            });
        }
        foreach (int disc in new[] { 1, 2 })
        {
            string name = $"BGM{disc}.AFS";
            string discPath = Path.Combine(directory, name);
            var imports = new Dictionary<int, byte[]>();
            foreach (var swap in placed.Where(s => s.Discs.Contains(disc)))
            {
                // Slots that share an entry id share the same converted bytes, so repeated writes
                // agree.
                imports[swap.To] = converted[swap.Import!.Key];
            }
            if (imports.Count == 0)
            {
                // A disc with nothing imported is not written; a left-over one is deleted.
                if (File.Exists(discPath))
                {
                    File.Delete(discPath);
                }
                continue;
            }
            progress?.Report("Writing " + name + "...");
            using var afs = AfsArchive.Open(Path.Combine(data.Directory, name));
            // The first entry of at most 72 bytes; First throws if the archive has none.
            var placeholder = afs.Entries.First(e => e.Size <= Formats.Music.PlaceholderSize);
            AfsWriter.Write(afs, imports, discPath, afs.ReadEntry(placeholder.Index));
        }
    }

    /// <summary>Writes the title archive with a replaced title call and/or title image. With neither,
    /// a left-over archive is deleted so the original is used.</summary>
    /// <param name="titleScreen">The replacement for the title image entry.</param>
    public static void WriteTitleCall(GameData data, LibraryTrack? title, string directory,
        IProgress<string>? progress = null, byte[]? titleScreen = null)
    {
        string path = Path.Combine(directory, TitleArchive);
        if (title is null && titleScreen is null)
        {
            if (File.Exists(path)) { File.Delete(path); }
            return;
        }
        progress?.Report("Writing the title screen...");
        using var afs = AfsArchive.Open(Path.Combine(data.Directory, TitleArchive));
        var imports = new Dictionary<int, byte[]>();
        if (title is not null)
        {
            // The existing title call's RMS becomes the target, so the replacement plays at the
            // same loudness.
            var adx = Adx.Decode(afs.ReadEntry(TitleCallEntry));
            imports[TitleCallEntry] = Convert(title,
                MusicLibrary.Level(adx.Channels).rms, loop: false);
        }
        // Entry 2 holds the title image.
        if (titleScreen is not null) { imports[2] = titleScreen; }
        AfsWriter.Write(afs, imports, path);
    }

    /// <summary>Decodes the track, matches its level to <paramref name="targetRms"/> and encodes it
    /// as ADX, looped unless <paramref name="loop"/> is false.</summary>
    public static byte[] Convert(LibraryTrack track, double targetRms, bool loop = true)
    {
        var (frames, rate) = MusicLibrary.DecodeOgg(MusicLibrary.ReadOgg(track), 1d);
        var (rms, peak) = MusicLibrary.Level(frames);
        double gainTo = MusicLibrary.MatchGain(rms, peak, targetRms);
        // A gain within 1% is skipped; for example, 1.005 leaves the samples untouched.
        if (Math.Abs(gainTo - 1) > 0.01)
        {
            foreach (short[] channel in frames)
            {
                for (int i = 0; i < channel.Length; i++)
                {
                    // Scales in place and clamps to the 16-bit range; for example, 30000 × 1.2 =
                    // 36000 becomes 32767.
                    channel[i] = (short)Math.Clamp(Math.Round(channel[i] * gainTo), -32768d, 32767d);
                }
            }
        }
        return Adx.Encode(frames, rate, loop);
    }
}
