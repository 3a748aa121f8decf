using System.Globalization;
using System.Text;
using System.Text.Json;
using Rentador.Formats;
using Rentador.Rando.Data;
using Rentador.Rando.Doors;
using Rentador.Rando.Enemies;
using Rentador.Rando.Items;
using Rentador.Rando.Music;
using Rentador.Rando.Npcs;
using Rentador.Rando.Title;

namespace Rentador.Rando;

/// <summary>
/// A complete randomizer run. The new .lnk rooms come back in <see cref="GenerationResult.ChangedRooms"/> for
/// <see cref="RoomArchive.WriteModified"/>, and the rest are patches below.
/// </summary>
public static class Generator
{
    /// <summary>
    /// The rooms that count as save rooms, keyed by room name: those with a box door, or a typewriter.
    /// </summary>
    public static HashSet<string> SaveRoomKeys(RandoData data)
    {
        var keys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (name, room) in data.Map.Rooms)
        {
            // A room with no door list counts as having no box door. "box" matches in any case.
            var hasBox = (room.DoorRando ?? []).Any(d => d.Category.Equals("box", StringComparison.OrdinalIgnoreCase));
            if (hasBox || SaveRooms.Typewriters.Contains(name))
                keys.Add(name);
        }
        return keys;
    }

    /// <summary>Version of the rando.ini format. Bump when the flags or sections change.</summary>
    public const int RandoIniVersion = 1;

    /// <summary>How many door layouts are drawn before giving up.</summary>
    public const int MaxDoorAttempts = 200;

    /// <summary>Runs a seed. Everything else is derived from it deterministically.</summary>
    public static GenerationResult Generate(
        RandoSettings settings, RandoData data, RoomArchive archive, IProgress<string>? progress = null,
        MusicLibrary? musicLibrary = null, CharacterLibrary? characters = null)
    {
        // Random doors always need an item placement, so the flag is forced here and the result's
        // Settings show it as on.
        if (settings.RandomDoors)
            settings = settings with { RandomItems = true };

        ItemPlacementResult? placement = null;
        var storyFlags = new List<StoryFlagChange>();
        var patcher = new ItemPatcher(data, archive);
        var amounts = new Dictionary<int, int>();

        var first = settings.RandomDoors && settings.DoorCharacter == Character.Chris ? "chris" : "claire";

        var starts = new List<StartInventory>();
        if (settings.RandomInventory)
        {
            var rng = Rng.For(settings.Seed, "inventory");
            // With random doors only the character who plays the layout gets a start inventory.
            // Otherwise Claire's is drawn before Chris's from the same stream, so Chris's items
            // depend on Claire's draws.
            if (settings.RandomDoors)
                starts.Add(StartInventory.Make(first, data.Items, settings, rng));
            else
            {
                starts.Add(StartInventory.Make("claire", data.Items, settings, rng));
                if (settings.IncludeChris)
                    starts.Add(StartInventory.Make("chris", data.Items, settings, rng));
            }
        }
        var firstInventory = starts.FirstOrDefault(i => i.Character == first);
        // With no start inventory for the first character, the weapon list falls back to [8].
        var startWeapons = firstInventory?.Weapons(data.Items).ToList() ?? [8];

        DoorPlan? doorPlan = null;
        ItemGraph? itemGraph = null;
        HashSet<string>? saveRooms = null;
        var attempts = 0;
        if (settings.RandomDoors)
        {
            saveRooms = SaveRoomKeys(data);
            progress?.Report("Making the door layout...");
            var (plan, graph, laidItems, spent) = MakeDoors(settings, data, startWeapons, StoryFlags.Rule(archive, data, settings));
            attempts = spent;
            itemGraph = graph;
            doorPlan = plan;
            if (settings.RandomItems)
                placement = laidItems;
        }
        else if (settings.RandomItems)
        {
            progress?.Report("Placing items...");
            itemGraph = ItemGraph.Build(data, settings);
            placement = PlaceItems(data, settings, itemGraph, startWeapons, StoryFlags.Rule(archive, data, settings));
        }

        // Order matters: items go in first, then the room tweaks, then the emblem tie, whose room
        // is passed on to StoryFlags.Apply.
        if (placement is not null)
        {
            progress?.Report("Patching rooms...");
            patcher.Apply(placement, settings);
            RoomTweaks.Apply(patcher, settings, data);
            var emblemRoom = RoomTweaks.TieCourtyardToEmblem(patcher, archive, data, placement, settings);
            storyFlags = StoryFlags.Apply(patcher, archive, data, placement, settings, emblemRoom);
        }

        if (settings.StartSidePack)
            RoomTweaks.ApplySidePack(patcher);

        if (settings.RandomEnemies)
            progress?.Report("Choosing enemies...");
        // Enemies use two streams, one for the kinds and one for their placement, so a change to
        // one does not shift the other.
        var enemies = settings.RandomEnemies ? new EnemyRandomizer(data, archive, settings, Rng.For(settings.Seed, "enemies"), Rng.For(settings.Seed, "placements")) : null;
        var enemyChanges = enemies?.Apply(patcher) ?? [];

        if (settings.RandomNpcs || settings.RandomPlayers)
            progress?.Report(settings.RandomNpcs ? "Shuffling the NPCs..." : "Changing Claire and Chris...");
        var npcs = settings.RandomNpcs || settings.RandomPlayers
            ? new NpcRandomizer(data, archive, Rng.For(settings.Seed, "npcs"), characters, settings.NpcCharacters, settings.RandomPlayers ? PlayerLooks(settings, characters) : null, settings.RandomNpcs).Apply(patcher)
            : null;

        // Music: tracks from the chosen library games, mixed with the original game's where it is chosen
        // or where no library track is available.
        var music = new List<MusicSwap>();
        var missingGames = new List<string>();
        if (settings.RandomMusic && archive.Data is { } musicData)
        {
            var shuffleGames = settings.MusicGames.Select(g => g.ToLowerInvariant()).ToHashSet();
            var keepVanilla = shuffleGames.Contains(MusicLibrary.OwnGame);
            List<LibraryTrack> shuffleTracks = musicLibrary?.Tracks.Where(t => shuffleGames.Contains(t.Game)).ToList() ?? [];
            // "recv" stands for the original game's tracks and is never reported as missing. The
            // list is sorted so the output is the same on every run.
            missingGames = shuffleGames.Where(g => g != MusicLibrary.OwnGame && !(musicLibrary?.Games.Contains(g) ?? false)).Order().ToList();
            // When no library track matches the chosen games, the original tracks are kept so the
            // mix is never empty.
            if (shuffleTracks.Count == 0)
                keepVanilla = true;
            music = MusicRandomizer.Mix(data.Music, MusicRandomizer.Present(musicData), shuffleTracks, keepVanilla, Rng.For(settings.Seed, "music"));
        }

        // The announcer's title call.
        LibraryTrack? titleCall = settings.RandomTitleCall && musicLibrary is { TitleCalls.Count: > 0 } titleLib
            ? Rng.For(settings.Seed, "title").NextOf(titleLib.TitleCalls)
            : null;

        // Amounts are only drawn in the custom item mode with random items. Otherwise the map
        // stays empty and rando.ini gets no pickup_amounts line.
        if (settings.RandomItems && settings.ItemMode == ItemMode.Custom)
            amounts = PickupAmounts(data.Items, settings, Rng.For(settings.Seed, "amounts"));

        var result = new GenerationResult
        {
            Settings = settings,
            ChangedRooms = patcher.ChangedRooms,
            Items = placement,
            Doors = doorPlan,
            DoorAttempts = attempts,
            Enemies = enemyChanges,
            EnemiesCleared = enemies?.Cleared ?? [],
            SharedEnemyFlags = enemies?.SharedFlags ?? 0,
            Music = music,
            MissingMusicGames = missingGames,
            MusicTargetRms = data.Music.TargetRms,
            TitleCall = titleCall,
            TitleBackground = TitleScreen.FindBackground(musicLibrary?.Directory),
            Npcs = npcs,
            DoorTable = doorPlan is null ? null : DoorTable.Write(doorPlan, data, archive),
            GraphDot = itemGraph is null ? null : GraphExport.Dot(itemGraph, data.Items, saveRooms),
            GraphDgml = itemGraph is null ? null : GraphExport.Dgml(itemGraph, data.Items, saveRooms),
            Patches = patcher.Patches,
            StoryFlags = storyFlags,
            PickupAmounts = amounts,
            StartInventories = starts,
            Spoiler = "",
        };
        // The spoiler is written from the finished result, so it is filled in last with a
        // with-copy; the empty string above only holds the place.
        return result with { Spoiler = Spoiler.Write(result, data) };
    }

    /// <summary>
    /// The player looks for this seed, keyed by who they are ("Claire"/"Chris"): the named look where one
    /// was set, otherwise a library character not already taken. Rolled from its own deterministic stream,
    /// so touching NPC shuffling does not move any player's clothes and vice versa.
    /// </summary>
    public static Dictionary<string, string> PlayerLooks(RandoSettings settings, CharacterLibrary? library)
    {
        var looks = new Dictionary<string, string>();
        if (library is null || library.Characters.Count == 0) return looks;
        var rng = Rng.For(settings.Seed, "players");
        // Claire is picked before Chris, so a look Claire takes, named or drawn, cannot be drawn
        // for Chris.
        foreach (var (player, picked) in new[] { ("Claire", settings.ClaireLook), ("Chris", settings.ChrisLook) })
        {
            // A named look uses no draw from the stream, so whether Claire is named changes what
            // Chris draws.
            if (!string.IsNullOrWhiteSpace(picked)) { looks[player] = picked.Trim().ToLowerInvariant(); continue; }
            var choices = library.Characters.Select(c => c.Id).Where(id => !looks.ContainsValue(id)).ToList();
            // With every look taken, the player keeps their own.
            if (choices.Count == 0) continue;
            looks[player] = choices[rng.Next(choices.Count)];
        }
        return looks;
    }

    /// <summary>The title picture for this seed's title call, or null when there is no background.
    /// Reads ADV.AFS, so it runs at write time.</summary>
    public static byte[]? TitlePicture(GameData data, GenerationResult result)
    {
        if (result.TitleBackground is not { } background) return null;
        using var afs = AfsArchive.Open(Path.Combine(data.Directory, MusicWriter.TitleArchive));
        return TitleScreen.Make(afs.ReadEntry(2), background, TitleScreen.Caption);
    }

    static ItemPlacementResult PlaceItems(
        RandoData data, RandoSettings settings, ItemGraph graph,
        IReadOnlyCollection<int> startWeapons, StoryFlags.FlagRule flagRule) =>
        new ItemPlacer(
            graph, data.Items, settings, Rng.For(settings.Seed, "items"),
            startWeapons: startWeapons, flagRule: flagRule).Place();

    /// <summary>A door layout, its item graph and placement, and how many draws it took.</summary>
    public sealed record DoorLayout(DoorPlan Plan, ItemGraph Graph, ItemPlacementResult Items, int Attempts);

    /// <summary>
    /// A door layout whose items can be placed and played through. Draws again when a layout fails,
    /// up to <see cref="MaxDoorAttempts"/> times.
    /// </summary>
    public static DoorLayout MakeDoors(
        RandoSettings settings, RandoData data,
        IReadOnlyCollection<int>? startWeapons = null, StoryFlags.FlagRule? flagRule = null)
    {
        settings = settings with { RandomItems = true };
        var randomizer = new DoorRandomizer(data, SaveRoomKeys(data), settings);
        string? gaveUp = null;
        for (var attempt = 0; attempt < MaxDoorAttempts; attempt++)
        {
            // Each attempt draws from its own stream named by its index, so one seed always tries
            // the same layouts in the same order, and the same attempt wins.
            var plan = randomizer.Make(Rng.For(settings.Seed, $"doors{attempt}"));
            // A layout that cannot be drawn, whose items cannot be placed, or whose run cannot be
            // finished only records why and moves to the next draw; the last reason ends up in the
            // exception.
            if (plan is null) { gaveUp = randomizer.LastFailure; continue; }
            var graph = ItemGraph.Build(data, settings, plan);
            ItemPlacementResult laid;
            try
            { laid = PlaceItems(data, settings, graph, startWeapons ?? [], flagRule); }
            catch (ItemPlacementException e) { gaveUp = e.Message; continue; }
            var check = Playthrough.Check(graph, laid);
            // A layout that can be played through is still rejected when FindTrap reports a trap;
            // gaveUp stays null only when both checks pass, and that null is what ends the loop.
            gaveUp = check.Completed ? Playthrough.FindTrap(graph, laid) : check.Message;
            if (gaveUp is null) return new DoorLayout(plan, graph, laid, attempt + 1);
        }
        throw new ItemPlacementException($"No door layout for seed {settings.Seed} could be finished (try another seed; last: {gaveUp}).");
    }

    /// <summary>How many of each refillable pickup this seed's run carries.</summary>
    static Dictionary<int, int> PickupAmounts(ItemCatalog items, RandoSettings settings, Rng rng)
    {
        var result = new Dictionary<int, int>();
        // Walking the items by id fixes the order of the draws, so the amounts do not change if
        // the catalog order does.
        foreach (var item in items.Items.OrderBy(i => i.Id))
        {
            if (item.Id == 31)
            {
                // Draws 1 or 2 for this item, whatever the ammo setting.
                result[item.Id] = rng.Next(1, 3);
            }
            else if ((item.Is("ammo") || item.Id == 1) && item.MaxPickup > 0)
            {
                // Scales the full pickup by AmmoQuantity out of 8, e.g. AmmoQuantity 4 and
                // MaxPickup 15 give round(7.5) = 8, so the amount is drawn from 4 to 8. When max
                // rounds to 0 the amount is always 1.
                var max = (int)Math.Round(settings.AmmoQuantity / 8.0 * item.MaxPickup);
                var lo = Math.Max(1, max / 2);
                result[item.Id] = rng.Next(lo, Math.Max(lo, max) + 1);
            }
        }
        return result;
    }

    /// <summary>
    /// Write a finished randomization to a mod folder: <c>rando.ini</c>, <c>RDX_LNK.AFS</c> with the
    /// changed rooms, the files taken from the game install, the spoiler, the graphs and the settings.
    /// </summary>
    public static void WriteMod(GenerationResult result, RoomArchive archive, string directory, IProgress<string>? progress = null)
    {
        Directory.CreateDirectory(directory);

        var lnk = Path.Combine(directory, "RDX_LNK.AFS");
        progress?.Report($"Writing {result.ChangedRooms.Count} rooms...");
        // With no changed rooms, an RDX_LNK.AFS left from an earlier run is removed so its rooms
        // are not loaded with this seed.
        if (result.ChangedRooms.Count > 0)
            archive.WriteModified(lnk, result.ChangedRooms);
        else if (File.Exists(lnk))
            File.Delete(lnk);

        Write("rando.ini", RandoIni(result));

        // The sound, music, voice, model and status files come from the game install, so they are
        // only written when the archive has its data.
        if (archive.Data is { } installData)
        {
            if (result.Enemies.Count > 0) progress?.Report("Writing enemy sounds...");
            EnemySounds.Write(installData, result.Enemies, directory, result.Npcs?.PlayerSounds);
            MusicWriter.Write(installData, result.MusicTargetRms, result.Music, directory, progress);
            MusicWriter.WriteTitleCall(installData, result.TitleCall, directory, progress, TitlePicture(installData, result));

            if (result.Npcs?.Voices is { Count: > 0 }) progress?.Report("Writing the NPCs' voices...");
            NpcRandomizer.WriteVoices(installData, result.Npcs?.Voices ?? [], directory);
            if (result.Npcs?.PlayerFiles is { Count: > 0 }) progress?.Report("Writing Claire's and Chris's models...");
            NpcRandomizer.WritePlayers(installData, result.Npcs?.PlayerFiles ?? new Dictionary<int, byte[]>(), directory);
            if (result.Npcs?.StatusLooks is { Count: > 0 }) progress?.Report("Writing the status screen...");
            NpcRandomizer.WriteStatus(installData, result.Npcs?.StatusLooks ?? new Dictionary<int, StatusLook>(), directory);
        }

        Write(DoorTable.FileName, result.DoorTable);
        Write("spoiler.txt", result.Spoiler);
        Write("graph.dot", result.GraphDot);
        Write("graph.dgml", result.GraphDgml);
        File.WriteAllText(Path.Combine(directory, "settings.json"), JsonSerializer.Serialize(result.Settings, new JsonSerializerOptions { WriteIndented = true }));

        // Writes text when there is text; removes a stale file when there is not.
        void Write(string name, string? text)
        {
            var path = Path.Combine(directory, name);
            if (text is not null)
                File.WriteAllText(path, text, utf8NoBom);
            else if (File.Exists(path))
                File.Delete(path);
        }
    }

    /// <summary>
    /// The rando.ini contents: the format version, the seed and every patch as an explicit key.
    /// </summary>
    public static string RandoIni(GenerationResult result)
    {
        var ini = new StringBuilder();
        ini.AppendLine("# Written by rentador-rando; read by recvx.exe (pc_rando.c).");
        ini.AppendLine($"version={RandoIniVersion}");
        ini.AppendLine($"seed={result.Settings.Seed}");
        if (result.Settings.RandomItems) ini.AppendLine("fix_rifle_stacking=1");
        if (result.Settings.NoNosferatuPoison) ini.AppendLine("no_nosferatu_poison=1");
        // A start line is written only for a Chris door layout. Its fields are stage, room,
        // entrance, variant and 1.
        if (result.Doors is { Character: Character.Chris } doors)
        {
            var start = RoomId.ParseBioRand(doors.StartRoom);
            ini.AppendLine($"start={start.Stage},{start.Room},{doors.StartEntrance},{start.Variant},1");
        }

        foreach (var start in result.StartInventories)
            ini.AppendLine($"start_items_{start.Character}=" + string.Join(",", start.Items.Select(i => string.Create(CultureInfo.InvariantCulture, $"{i.Type}:{i.Count}"))));
        // Only the tracks that change.
        var bgmSwaps = result.Music.Where(m => m.From != m.To).ToList();
        if (bgmSwaps.Count > 0)
            ini.AppendLine("bgm_map=" + string.Join(",", bgmSwaps.Select(m => string.Create(CultureInfo.InvariantCulture, $"{m.From}:{m.To}"))));
        if (result.PickupAmounts.Count > 0)
            ini.AppendLine("pickup_amounts=" + string.Join(",", result.PickupAmounts.OrderBy(x => x.Key).Select(x => string.Create(CultureInfo.InvariantCulture, $"{x.Key}:{x.Value}"))));
        return ini.ToString();
    }

    // UTF-8 without a byte order mark.
    static readonly UTF8Encoding utf8NoBom = new(encoderShouldEmitUTF8Identifier: false);
}
