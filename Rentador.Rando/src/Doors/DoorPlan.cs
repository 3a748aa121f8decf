/*
 * Holds a character's door layout: start and end, each door's link, and the segments of rooms.
 * Lookups go by stub through Links, or by room and index through an index built lazily from the
 * links.
 */
namespace Rentador.Rando.Doors;

public sealed class DoorPlan
{
    public required Character Character { init; get; }

    public required string StartRoom { init; get; }

    public required int StartEntrance { init; get; }

    public required string EndRoom { init; get; }

    public required IReadOnlyDictionary<DoorStub, DoorLink> Links { init; get; }

    public required IReadOnlyList<DoorSegment> Segments { init; get; }

    private HashSet<string>? _rooms;
    private Dictionary<(string Room, int Index), DoorLink>? _byIndex;

    /// <summary>
    /// The room set is built on first access and reused; a room listed in several segments appears
    /// once.
    /// </summary>
    public IReadOnlySet<string> Rooms => _rooms ??=
        Segments.SelectMany(s => s.Rooms).ToHashSet(StringComparer.Ordinal);

    public DoorLink? Get(DoorStub stub) => Links.GetValueOrDefault(stub);

    public DoorLink? Find(string room, int index)
    {
        // The index is built on the first call. ToDictionary throws if two links share the same
        // room and door index.
        _byIndex ??= Links.Values.ToDictionary(l => (l.Door.Room, l.Door.Index));
        return _byIndex.GetValueOrDefault((room, index));
    }
}
