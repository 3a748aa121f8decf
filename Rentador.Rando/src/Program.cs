/*
 * Reads the command line, takes out an optional "--library DIR" pair, and runs one of three
 * commands: generate, validate or dump-music. Each command first passes the folder through Game,
 * which prints why a folder is unusable and gives null. Generate draws a seed, writes the mod
 * folder and then checks what it wrote; any problem found makes it exit with 1. Main catches only
 * placement, IO, JSON and invalid-data exceptions, printing each as one error line with exit code
 * 1; any other exception leaves Main uncaught.
 */
using System.Text.Json;
using Rentador.Formats;
using Rentador.Rando.Data;
using Rentador.Rando.Items;
using Rentador.Rando.Music;
using Rentador.Rando.Npcs;

namespace Rentador.Rando;

/// <summary>The command line: creates the randomizer's parts over a game folder and sets them going.</summary>
public static class Program
{
    public const string Usage = """
        usage:
          rentador generate GAME_DIR MOD_DIR [SETTINGS_JSON] [--library DIR]
              draws a seed (settings as the settings.json a mod folder holds; defaults without one)
              and writes the mod folder, then checks what it wrote
          rentador validate GAME_DIR
              checks the built-in data against the game's rooms and lists the save rooms
          rentador dump-music GAME_DIR
              lists the music tracks of both discs and the rooms' requests for them
        """;

    public static int Main(string[] args)
    {
        // --library DIR may stand anywhere after the command.
        var at = Array.IndexOf(args, "--library");
        // If "--library" is the last argument there is no value after it, so library stays null.
        var library = at >= 0 && at + 1 < args.Length ? args[at + 1] : null;
        // Drops the flag and its value. For example, ["generate","G","M","--library","L"] gives at
        // = 3 and rest ["generate","G","M"]. When the flag comes last, Math.Min keeps the slice in
        // range and only the flag is dropped.
        string[] rest = at >= 0 ? [.. args[..at], .. args[Math.Min(at + 2, args.Length)..]] : args;
        try
        {
            // Generate accepts the flag only when it has a value. Validate and dump-music reject
            // the flag entirely, so those cases fall through to usage with exit code 1. Running
            // with no arguments at all prints usage with exit code 0.
            return rest switch
            {
                ["generate", var game, var mod] when at < 0 || library is not null => Generate(game, mod, null, library),
                ["generate", var game, var mod, var json] when at < 0 || library is not null => Generate(game, mod, json, library),
                ["validate", var game] when at < 0 => Validate(game),
                ["dump-music", var game] when at < 0 => DumpMusic(game),
                _ => PrintUsage(args.Length == 0 ? 0 : 1),
            };
        }
        catch (Exception e) when (e is ItemPlacementException or IOException or JsonException or InvalidDataException)
        {
            Console.Error.WriteLine("error: " + e.Message);
            return 1;
        }
    }

    private static int PrintUsage(int exitCode)
    {
        Console.WriteLine(Usage);
        return exitCode;
    }

    /// <summary>The install in <paramref name="directory"/>; null, with the reason printed, when it is
    /// missing or holds no RDX_LNK.AFS.</summary>
    private static GameData? Game(string directory)
    {
        // The folder's existence is checked first, so a missing folder is never also reported as
        // lacking RDX_LNK.AFS.
        if (!Directory.Exists(directory))
            Console.Error.WriteLine($"error: there is no game folder {directory}");
        else if (!File.Exists(Path.Combine(directory, "RDX_LNK.AFS")))
            Console.Error.WriteLine($"error: {directory} holds no RDX_LNK.AFS");
        else
            return new GameData(directory);
        return null;
    }

    private static int Generate(string gameDir, string modDir, string? settingsJson, string? library)
    {
        if (Game(gameDir) is not { } game) return 1;
        // A settings file that holds JSON null also falls back to the default settings.
        var settings = settingsJson is null ? new RandoSettings() : JsonSerializer.Deserialize<RandoSettings>(File.ReadAllText(settingsJson)) ?? new RandoSettings();
        var data = RandoData.Load();
        var archive = new RoomArchive(game);
        var progress = new ConsoleProgress();
        // Both libraries are looked up from the same --library value and game folder.
        var result = Generator.Generate(settings, data, archive, progress,
            MusicLibrary.Find(library, gameDir), CharacterLibrary.Find(library, gameDir));
        Generator.WriteMod(result, archive, modDir, progress);
        Console.WriteLine($"Seed {result.Settings.Seed} written to {modDir}.");
        // The check reads the mod folder after it has been written, so a seed with problems is
        // still left on disk.
        var problems = SeedCheck.Check(result, data, archive, modDir);
        foreach (var problem in problems)
            Console.WriteLine("problem: " + problem);
        // Any problem found makes the exit code 1.
        return problems.Count == 0 ? 0 : 1;
    }

    private static int Validate(string gameDir)
    {
        if (Game(gameDir) is not { } game) return 1;
        var archive = new RoomArchive(game);
        var report = new DataValidator(RandoData.Load(), archive).Validate();
        foreach (var issue in report.Issues)
            Console.WriteLine(issue);
        Console.WriteLine($"{report.RoomsChecked} rooms, {report.DoorsChecked} doors, {report.ItemsChecked} items, {report.OffsetsChecked} offsets checked; "
            + $"{report.Errors.Count()} errors, {report.Warnings.Count()} warnings.");
        foreach (var room in report.UnmappedRooms)
            Console.WriteLine($"unmapped {room.Room.BioRandId}: {room.Doors} doors, {room.ItemPickups} item pickups, {room.Items} items, {room.Enemies} enemies, {room.Entrances} entrances");
        // Only rooms that SaveRooms marks as save rooms are listed, by their BioRand ids.
        var saves = SaveRooms.FindAll(archive).Where(r => r.Value.IsSaveRoom).Select(r => r.Key.BioRandId);
        Console.WriteLine("save rooms: " + string.Join(" ", saves));
        // Warnings are printed but do not make validate fail; only errors do.
        return report.Errors.Any() ? 1 : 0;
    }

    private static int DumpMusic(string gameDir)
    {
        if (Game(gameDir) is not { } game) return 1;
        foreach (var disc in new[] { 1, 2 })
        {
            Console.WriteLine($"BGM{disc}.AFS");
            // Tracks are listed in order of track number within each disc.
            foreach (var (track, info) in Formats.Music.ReadDisc(game, disc).OrderBy(t => t.Key))
                Console.WriteLine($"  {track,3}  {info.Seconds,7:0.0} s  {info.Channels} ch  {(info.Loops ? "loop" : "once")}");
        }
        var archive = new RoomArchive(game);
        Console.WriteLine("Requests");
        // Every room in RoomTable is read from the archive and scanned for music requests.
        foreach (var room in RoomTable.All)
            foreach (var request in Formats.Music.Requests(room, archive.ReadRoom(room)))
                Console.WriteLine($"  {room.BioRandId}  0x{request.Offset:X}  {request.Opcode,-17} {request.Track}");
        return 0;
    }

    /// <summary>Prints each step as it is reported, on the reporting thread.</summary>
    private sealed class ConsoleProgress : IProgress<string>
    {
        /// <summary>
        /// Each step is written out as soon as it is reported.
        /// </summary>
        public void Report(string value) => Console.WriteLine(value);
    }
}
