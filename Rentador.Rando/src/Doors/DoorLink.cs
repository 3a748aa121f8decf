/*
 * Pairs a door with its assigned target room, arrival entrance and optional partner door.
 */
namespace Rentador.Rando.Doors;

public sealed record DoorLink(DoorStub Door, string TargetRoom, int Arrival, DoorStub? Partner)
{
    /// <summary>
    /// True only when an unpartnered door loops back to its own room despite originally leading
    /// elsewhere, with a real area and no offsets.
    /// </summary>
    public bool Locked => Partner == null && TargetRoom == Door.Room
        && Door.OriginalTarget != Door.Room && Door.Area != 255
        && (Door.Raw.Offsets == null || Door.Raw.Offsets.Length == 0);
}
