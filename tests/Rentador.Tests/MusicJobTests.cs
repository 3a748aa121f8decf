/*
 * Tests the music randomizer. A generate run with a track library imports ADX tracks and a title
 * screen into the mod's BGM and ADV archives, while a run without a library only shuffles the
 * game's own tracks. Shuffle and Mix are checked against per-disc track sets, and the library scan
 * and level conversion are checked directly. Discs lists the track numbers each of the two discs
 * holds, in disc order. Levels are measured as the RMS of decoded ADX samples.
 */
using Rentador.Formats;
using Rentador.Formats.Models;
using Rentador.Rando;
using Rentador.Rando.Data;
using Rentador.Rando.Music;

namespace Rentador.Tests;

public sealed class MusicJobTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("rentador-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    // The stand-in's discs: 3 and 6 on disc 1 only, 8 on disc 2 only.
    private static readonly IReadOnlyList<ISet<int>> Discs = [new HashSet<int> { 1, 2, 3, 4, 5, 6, 7 }, new HashSet<int> { 1, 2, 4, 5, 7, 8 }];

    /// <summary>
    /// Takes the rms part of MusicLibrary.Level over all decoded channels.
    /// </summary>
    private static double Level(byte[] adx) => MusicLibrary.Level(Adx.Decode(adx).Channels).rms;

    [Fact]
    public void GenerateImportsTracksAndTitleThenWithoutLibraryKeepsTheGames()
    {
        var game = StandInGame.GameDir;
        var mod = Path.Combine(_dir, "mod");
        var settings = Path.Combine(_dir, "settings.json");
        // nope names no library game, and the spoiler reports it in upper case.
        File.WriteAllText(settings, """{ "Seed": 3, "RandomItems": false, "MusicGames": ["ost", "nope"] }""");

        Assert.Equal(0, Program.Main(["generate", game, mod, settings, "--library", StandInGame.LibraryDir]));

        // Without "recv" every slot gets an import, at a new entry of each disc holding the slot.
        var map = File.ReadAllLines(Path.Combine(mod, "rando.ini")).Single(l => l.StartsWith("bgm_map="))[8..]
            .Split(',').Select(p => p.Split(':').Select(int.Parse).ToArray()).ToList();
        // Eight entries, one for each slot in the union of both discs' sets, 1 to 8.
        Assert.Equal(8, map.Count);
        for (int d = 0; d < 2; d++)
        {
            using var afs = AfsArchive.Open(Path.Combine(mod, $"BGM{d + 1}.AFS"));
            // For each slot disc d holds, the target must be an entry that disc did not have, hold
            // a looping ADX, and sit at a level within 100 of 3000.
            foreach (var to in map.Where(m => Discs[d].Contains(m[0])).Select(m => m[1]))
            {
                Assert.DoesNotContain(to, Discs[d]);
                Assert.True(AdxInfo.Read(afs.ReadEntry(to)) is { Loops: true });
                Assert.InRange(Level(afs.ReadEntry(to)), 2900, 3100);
            }
        }
        using (var adv = AfsArchive.Open(Path.Combine(mod, "ADV.AFS")))
        using (var old = AfsArchive.Open(Path.Combine(game, "ADV.AFS")))
        {
            // ADV entry 3 is written as a non-looping ADX at the original's level, within 3%.
            Assert.True(AdxInfo.Read(adv.ReadEntry(3)) is { Loops: false });
            Assert.InRange(Level(adv.ReadEntry(3)), Level(old.ReadEntry(3)) * 0.97, Level(old.ReadEntry(3)) * 1.03);
            // Entry 2 becomes a texture entry of two pictures, the first 128 by 96, and differs
            // from the game's.
            var picture = TextureEntry.Read(adv.ReadEntry(2)).Pictures;
            Assert.Equal((128, 96, 2), (picture[0].Width, picture[0].Height, picture.Count));
            Assert.NotEqual(old.ReadEntry(2), adv.ReadEntry(2));
        }
        Assert.Contains("left out: NOPE", File.ReadAllText(Path.Combine(mod, "spoiler.txt")));

        // Without a library the game's own tracks are shuffled and the mod's archives go.
        Assert.Equal(0, Program.Main(["generate", game, mod, settings]));
        Assert.Contains("bgm_map=", File.ReadAllText(Path.Combine(mod, "rando.ini")));
        // The second run into the same mod folder leaves none of the archives the first run wrote.
        Assert.False(File.Exists(Path.Combine(mod, "BGM1.AFS")) || File.Exists(Path.Combine(mod, "BGM2.AFS")) || File.Exists(Path.Combine(mod, "ADV.AFS")));
    }

    [Fact]
    public void ShuffleMovesATrackOnlyWhereEveryDiscHoldingItHoldsTheSlot()
    {
        var moved = false;
        // Over twenty seeds, any swap whose From is on a disc needs its To on that disc too.
        for (int seed = 0; seed < 20; seed++)
            foreach (var swap in MusicRandomizer.Shuffle(RandoData.Load().Music, Discs, Rng.For(seed, "music")))
            {
                Assert.True(Discs.All(d => !d.Contains(swap.From) || d.Contains(swap.To)), $"{swap.From}->{swap.To}");
                moved |= swap.From != swap.To;
            }
        // At least one swap must move a track, so an identity shuffle cannot pass the check above.
        Assert.True(moved);
    }

    [Fact]
    public void ImportsShareAFreeEntryBelow128PerDiscSet()
    {
        // The track's Entry is null and it is tagged calm.
        var rain = new LibraryTrack("ost", "calm", "rain", "rain.ogg", null!);
        var swaps = MusicRandomizer.Mix(RandoData.Load().Music, Discs, [rain], false, Rng.For(1, "music"));

        // Calm slots 1 and 2 play on both discs and share one entry; 3 (disc 1 only) gets its own.
        var calm = swaps.Where(s => s.Category == "calm").ToDictionary(s => s.From);
        Assert.Equal(calm[1].To, calm[2].To);
        // Discs lists disc numbers from 1, hence Discs[d - 1] below.
        Assert.Equal([1], calm[3].Discs!);
        Assert.NotEqual(calm[1].To, calm[3].To);
        // Each import's entry is below MaxTracks and free on every disc it serves.
        Assert.All(calm.Values, s => Assert.True(s.Import == rain && s.To < MusicRandomizer.MaxTracks
            && s.Discs!.All(d => !Discs[d - 1].Contains(s.To))));
        // Categories without a tagged import keep their tracks.
        Assert.All(swaps.Where(s => s.Category != "calm"), s => Assert.Equal(s.From, s.To));

        // With every entry below 128 taken, slots keep their own tracks.
        HashSet<int> full = [.. Enumerable.Range(0, MusicRandomizer.MaxTracks)];
        // Both discs hold every entry from 0 to MaxTracks - 1, so no import finds room.
        Assert.All(MusicRandomizer.Mix(RandoData.Load().Music, [full, full], [rain], false, Rng.For(1, "music")), s => Assert.Null(s.Import));
    }

    [Fact]
    public void LibraryScanPrefersLooseFilesAndSkipsOwnGameAndTemplate()
    {
        var library = MusicLibrary.Open(StandInGame.LibraryDir)!;

        // Keys read game/category/name and come out in this order, which is alphabetical.
        Assert.Equal(["extra/danger/hall", "ost/calm/rain", "ost/danger/chase", "ost/safe/rest"], library.Tracks.Select(t => t.Key));
        // rain's Entry is null, which is how the scan marks the loose file as chosen.
        Assert.Null(library.Tracks.Single(t => t.Name == "rain").Entry);
        Assert.Equal(["greeting", "welcome"], library.TitleCalls.Select(t => t.Name));
    }

    [Fact]
    public void ConvertBringsATrackToTheTargetLevelCappedBelowClipping()
    {
        var rain = MusicLibrary.Open(StandInGame.LibraryDir)!.Tracks.Single(t => t.Name == "rain");

        // With a target of 3000, the result lands within 50.
        Assert.InRange(Level(MusicWriter.Convert(rain, 3000)), 2950, 3050);
        var loud = Adx.Decode(MusicWriter.Convert(rain, 30000)).Channels;
        // Asking for 30000 pushes the peak up to, but not past, 32767.
        Assert.InRange(MusicLibrary.Level(loud).peak, 30000, 32767);
        // Level reports short.MinValue's magnitude as 32768, so the cap below 32768 comes from
        // Convert, not from Level.
        Assert.Equal(32768, MusicLibrary.Level([[short.MinValue, 5]]).peak);
    }
}
