// Stand-in for the game's install folder: the entry the program and the tests call.
namespace Rentador.Stubs;

public static class StandIn
{
    /// <summary>Writes every file of the stand-in game folder.</summary>
    public static void WriteGame(string dir)
    {
        Directory.CreateDirectory(dir);
        StandInRooms.Write(dir);
        StandInMusic.Write(dir);
        StandInSounds.Write(dir);
        StandInCharacters.Write(dir);
    }

    /// <summary>Writes the stand-in library folder (music, title, characters).</summary>
    public static void WriteLibrary(string dir)
    {
        Directory.CreateDirectory(dir);
        StandInMusic.WriteLibrary(dir);
        StandInCharacters.WriteLibrary(dir);
    }
}
