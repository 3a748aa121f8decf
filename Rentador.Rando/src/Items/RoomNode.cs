using System.Runtime.CompilerServices;
using Rentador.Formats;

namespace Rentador.Rando.Items;

/// <summary>One item in the graph: the slot to write (global across all rooms; shared among the
/// instances of one item that were merged together) and the instances themselves.</summary>
public sealed class ItemLocation
{
    /// <summary>
    /// The first merged instance; this throws while Rooms is empty, and so does ToString.
    /// </summary>
    public RoomNode Room => Rooms[0];

    /// <summary>The item type the slot originally held.</summary>
    public required int OriginalType { get; init; }
    public required int GlobalId { get; init; }
    /// <summary>
    /// ChrisOnly is also true when Rooms is empty.
    /// </summary>
    public required ItemPriority Priority { get; init; }

    /// <summary>The slot is reachable in Claire's scenario (not only in Chris's crossover).</summary>
    public bool InClaire => Rooms.Any(r => !r.IsChris);

    /// <summary>The slot is reachable in Chris's crossover scenario.</summary>
    public bool InChris => Rooms.Any(r => r.IsChris);

    /// <summary>The slot exists only in Chris's crossover.</summary>
    public bool ChrisOnly => !InClaire;

    public override string ToString() => $"{Room.Id.BioRandId}#{GlobalId}";

    /// <summary>The instances merged in one slot.</summary>
    public List<RoomNode> Rooms { get; } = new();
}

/// <summary>One place an item instance can stand: the slot it writes to, and what is needed to reach it.</summary>
public sealed record ItemSpot(ItemLocation Location, int[] Requires, RoomNode[] RequiresRoom);

public sealed class RoomNode
{
    public required RoomId Id { get; init; }
    public required string Key { get; init; }
    /// <summary>
    /// Rooms of stage 9 are Chris's crossover; every other stage counts as Claire's.
    /// </summary>
    public bool IsChris => Id.Stage == 9;
    public List<DoorEdge> Edges { get; } = new();
    public List<ItemSpot> Items { get; } = new();

    /// <summary>Persistent requirement of the room, propagated over the edges into the graph.</summary>
    public int[] Requires { get; set; } = Array.Empty<int>();

    public override string ToString() => Key;
}

public sealed class DoorEdge
{
    public required RoomNode From { get; init; }
    public required RoomNode To { get; init; }

    /// <summary>Scripted door with no opposite walk-through in the vanilla game.</summary>
    public bool NoReturn { get; init; }

    /// <summary>Placed by the "Redirected Doors" pass on top of a vanilla door.</summary>
    public bool Redirected { get; init; }

    /// <summary>
    /// Empty means the door needs nothing.
    /// </summary>
    public int[] Requires { get; set; } = Array.Empty<int>();
    public RoomNode[] RequiresRoom { get; set; } = Array.Empty<RoomNode>();

    /// <summary>The door is locked; set per seed in the pass that writes the doors.</summary>
    public bool Locked { get; set; }

    /// <summary>Unblocked scripted edge written before item placement.</summary>
    public bool Unblock { get; init; }

    public override string ToString() => $"{From} -> {To}";
}
