/*
 * Holds a segment's entry, exit and list of rooms; DoorPlan.Rooms merges these lists.
 */
namespace Rentador.Rando.Doors;

public sealed record DoorSegment(string Entry, string Exit, IReadOnlyList<string> Rooms);
