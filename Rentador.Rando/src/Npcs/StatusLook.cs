/*
 * Holds a name and a Face byte array together as one immutable record.
 */
namespace Rentador.Rando.Npcs;

public sealed record StatusLook(string Name, byte[] Face);
