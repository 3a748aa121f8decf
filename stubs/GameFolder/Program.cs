// Stand-in for the game's install folder (not the game): writes a game folder whose files agree
// with the built-in data, and optionally a library folder of the user's own assets.
using Rentador.Stubs;

if (args.Length is < 1 or > 2)
{
    Console.Error.WriteLine("usage: GameFolder GAME_DIR [LIBRARY_DIR]");
    return 1;
}
StandIn.WriteGame(args[0]);
if (args.Length == 2) StandIn.WriteLibrary(args[1]);
Console.WriteLine("Stand-in game folder written to " + args[0] + (args.Length == 2 ? ", library to " + args[1] : ""));
return 0;
