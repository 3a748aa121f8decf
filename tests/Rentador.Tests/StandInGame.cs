using System.Reflection;
using System.Text.Json;
using Rentador.Formats;
using Rentador.Rando.Data;
using Rentador.Stubs;

namespace Rentador.Tests;

/// <summary>The stand-in game folder and library folder, written once per test run into a temp folder.</summary>
public static class StandInGame
{
    private static readonly Lazy<(string Game, string Library)> Dirs = new(() =>
    {
        var root = Directory.CreateTempSubdirectory("rentador-standin-").FullName;
        var (game, library) = (Path.Combine(root, "game"), Path.Combine(root, "library"));
        StandIn.WriteGame(game);
        StandIn.WriteLibrary(library);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(root, true);
        return (game, library);
    });

    /// <summary>The game's install folder (RDX_LNK.AFS and the other archives). Tests must not change it.</summary>
    public static string GameDir => Dirs.Value.Game;

    /// <summary>The user's library folder (music, title calls, characters).</summary>
    public static string LibraryDir => Dirs.Value.Library;

    private static readonly Lazy<RoomArchive> Archive = new(() => new(new GameData(GameDir)));

    /// <summary>The stand-in's rooms, read through the game folder; one archive shared by the tests.</summary>
    public static RoomArchive Rooms => Archive.Value;

    /// <summary>The built-in data with its room map changed by <paramref name="edit"/>.</summary>
    public static RandoData DataWith(Action<RoomMap> edit)
    {
        var data = RandoData.Load();
        var map = JsonSerializer.Deserialize<RoomMap>(RandoData.ReadResourceText("data/recv/rdt.json"), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
        edit(map);
        return (RandoData)typeof(RandoData).GetConstructors(BindingFlags.NonPublic | BindingFlags.Instance)[0].Invoke([map, data.EnemyPositions, data.Items, data.Enemies, data.Music, data.Npcs]);
    }
}
