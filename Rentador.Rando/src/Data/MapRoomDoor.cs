namespace Rentador.Rando.Data;

/// <summary>
/// One door of a mapped room, as rdt.json lists it. Absent keys stay null (or false), so callers
/// can tell them from set values.
/// </summary>
public sealed class MapRoomDoor
{
    /// <summary>The trigger area (AOT index) the door uses; 255 means none.</summary>
    public int? Id { get; set; }

    /// <summary>A second trigger area that leads through the same door.</summary>
    public int? AltId { get; set; }

    /// <summary>The room the door leads to, as a BioRandId.</summary>
    public string? Target { get; set; }

    /// <summary>The entrance of the target room the door arrives at.</summary>
    public int? EntranceId { get; set; }

    /// <summary>Item types needed to go through.</summary>
    public int[]? Requires { get; set; }

    /// <summary>Rooms that must have been visited before the door opens.</summary>
    public string[]? RequiresRoom { get; set; }

    /// <summary>Script offsets of the door opcodes (0x33, 0x37, 0xB6) behind the door.</summary>
    public OffsetSpec[]? Offsets { get; set; }

    /// <summary>Null for both modes; true or false for only that door setting.</summary>
    public bool? DoorRando { get; set; }

    /// <summary>False keeps the door's link when doors are randomized.</summary>
    public bool? Randomize { get; set; }

    /// <summary>The door's lock: null, "none" and "unblock" leave it open.</summary>
    public string? Lock { get; set; }

    /// <summary>A condition the door depends on; only whether there is one matters.</summary>
    public string? Condition { get; set; }

    /// <summary>A scripted one-way door with no way back.</summary>
    public bool NoReturn { get; set; }

    /// <summary>A one-way door where the door randomizer may split the run into segments.</summary>
    public bool IsBridgeEdge { get; set; }
}
