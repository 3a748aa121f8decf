using Rentador.Formats;
using Rentador.Rando.Data;

namespace Rentador.Rando.Music;

/// <summary>Shuffles the game's own tracks between the category's slots, or mixes imported tracks
/// into them.</summary>
public static class MusicRandomizer
{
    /// <summary>
    /// Upper bound on entry indices; Mix only hands out free entries below this.
    /// </summary>
    public const int MaxTracks = 128;

    /// <summary>How many shuffles are tried before a category is left unchanged.</summary>
    private const int Tries = 50;

    /// <summary>One <paramref name="discs"/> entry per BGM disc -- a track only moves to a slot that
    /// every disc holding the track also holds.</summary>
    public static List<MusicSwap> Shuffle(MusicCatalog catalog,
        IReadOnlyList<ISet<int>> discs, Rng rng)
    {
        var swaps = new List<MusicSwap>();
        foreach (var category in catalog.Categories)
        {
            // A track counts only if at least one BGM disc holds it; the others are never moved or
            // used as targets.
            bool OnDisc(int t) => discs.Any(d => d.Contains(t));
            // True when every disc holding from also holds to, so the slot still plays on each
            // disc it played on before.
            bool Covers(int from, int to) => discs.All(d => !d.Contains(from) || d.Contains(to));

            // Sorting first makes the result depend only on the seed and the set of tracks, not on
            // catalog order.
            var tracks = category.Tracks.Where(OnDisc).Order().ToList();

            // A draw can dead-end before every slot is covered. Try again, starting from the
            // slots with the fewest candidates.
            Dictionary<int, int>? map = null;
            for (int attempt = 0; attempt < Tries && map is null; attempt++)
            {
                // Targets not yet given out; each is used once, so a full draw is a permutation of
                // the category.
                var unused = rng.Shuffle(tracks);
                var covered = new Dictionary<int, int>();
                // OrderBy is stable, so the shuffle just before it breaks ties at random among
                // slots with equally few candidates.
                foreach (int from in rng.Shuffle(tracks)
                    .OrderBy(f => tracks.Count(t => Covers(f, t))))
                {
                    var fits = unused.Where(t => Covers(from, t)).ToList();
                    // Dead end: leaves covered short, and the attempt is thrown away below.
                    if (fits.Count == 0) { break; }
                    int to = rng.NextOf(fits);
                    covered[from] = to;
                    unused.Remove(to);
                }
                // Only a draw that fills every slot is kept.
                if (covered.Count == tracks.Count) { map = covered; }
            }

            // When no draw covers every slot, the category is left as it is.
            map ??= tracks.ToDictionary(t => t, t => t);
            // Ordered by slot, so the output order does not depend on the random draw.
            swaps.AddRange(map.OrderBy(x => x.Key).Select(x =>
                new MusicSwap(category.Name, x.Key, x.Value)));
        }
        return swaps;
    }

    /// <summary>A random assignment drawn from the imported tracks tagged for each category, and from
    /// the category's own tracks when <paramref name="ownMusic"/> is set. Without imports this is
    /// <see cref="Shuffle"/> or no change at all.</summary>
    public static List<MusicSwap> Mix(MusicCatalog catalog, IReadOnlyList<ISet<int>> discs,
        IReadOnlyList<LibraryTrack> imports, bool ownMusic, Rng rng)
    {
        if (imports.Count == 0)
        {
            // With no imports, own music means a plain shuffle, and no own music means no swaps at
            // all.
            return ownMusic ? Shuffle(catalog, discs, rng) : new List<MusicSwap>();
        }
        // Per-disc copy of the occupied entries; reserved import entries are added here, so an
        // entry is free only if no disc it must go on already has it.
        var used = discs.Select(d => new HashSet<int>(d)).ToList();
        var assigned = new Dictionary<(string, string), int>();
        var swaps = new List<MusicSwap>();
        foreach (var category in catalog.Categories)
        {
            bool OnDisc(int t) => discs.Any(d => d.Contains(t));
            var tracks = category.Tracks.Where(OnDisc).Order().ToList();
            // Tags match case-insensitively.
            var tags = category.BioRand.ToHashSet(StringComparer.OrdinalIgnoreCase);

            // The category's own tracks are candidates only when own music is chosen; a category
            // with no candidates at all keeps its tracks.
            var pool = new List<object>();
            if (ownMusic) { pool.AddRange(tracks.Cast<object>()); }
            pool.AddRange(imports.Where(track => tags.Contains(track.Tag)));
            if (pool.Count == 0)
            {
                swaps.AddRange(tracks.Select(t => new MusicSwap(category.Name, t, t)));
                continue;
            }
            var draw = new List<object>();
            // Unlike Shuffle, an own track may land in several slots, because the draw is refilled
            // with the whole pool.
            foreach (int from in rng.Shuffle(tracks))
            {
                int[] at = Enumerable.Range(0, discs.Count).Where(d => discs[d].Contains(from)).ToArray();
                // Refill only when nothing left fits this slot. Imports always fit, so the pool is
                // gone through before any import repeats.
                if (!draw.Any(o => o is not int n || at.All(d => discs[d].Contains(n))))
                {
                    draw.AddRange(rng.Shuffle(pool));
                }
                var pick = draw.FirstOrDefault(
                    o => o is not int n || at.All(d => discs[d].Contains(n)));
                // Only possible when every candidate is an own track that is missing from one of
                // this slot's discs.
                if (pick is null) { swaps.Add(new MusicSwap(category.Name, from, from)); continue; }
                draw.Remove(pick);
                if (pick is int own) { swaps.Add(new MusicSwap(category.Name, from, own)); continue; }

                var import = (LibraryTrack)pick;
                // An imported track gets one free entry per set of discs it plays on, shared by
                // every slot that draws it on the same discs.
                var entry = (import.Key, string.Join(",", at));
                if (!assigned.TryGetValue(entry, out int entryId))
                {
                    // Lowest index free on all of this slot's discs; -1 when every index below
                    // MaxTracks is taken on one of them.
                    entryId = Enumerable.Range(0, MaxTracks)
                        .FirstOrDefault(i => at.All(d => !used[d].Contains(i)), -1);
                    // No shared free entry, so the slot keeps its own track.
                    if (entryId < 0) { swaps.Add(new MusicSwap(category.Name, from, from)); continue; }
                    foreach (int d in at) { used[d].Add(entryId); }
                    assigned[entry] = entryId;
                }
                // Discs are reported 1-based, matching the BGM1/BGM2 numbering that MusicWriter
                // filters on.
                swaps.Add(new MusicSwap(category.Name, from, entryId, import,
                    at.Select(d => d + 1).ToArray()));
            }
        }
        // Grouped by catalog category order, then by slot.
        return swaps.OrderBy(s => catalog.Categories.FindIndex(c => c.Name == s.Category)
            ).ThenBy(s => s.From).ToList();
    }

    /// <summary>The entries of each BGM disc that are larger than 72 bytes -- the smaller ones are
    /// not music.</summary>
    public static IReadOnlyList<ISet<int>> Present(GameData data)
        => new[] { 1, 2 }.Select(disc =>
        {
            // The list order is disc 1, disc 2, so list index d is disc d + 1 in Mix.
            using var afs = AfsArchive.Open(Path.Combine(data.Directory, $"BGM{disc}.AFS"));
            return afs.Entries.Where(e => e.Size > Formats.Music.PlaceholderSize)
                .Select(e => e.Index).ToHashSet();
        }).ToList();
}
