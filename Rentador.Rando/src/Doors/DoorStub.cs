/*
 * Wraps a raw map door with its room and index, filling defaults where raw fields are null.
 */
using Rentador.Rando.Data;

namespace Rentador.Rando.Doors;

public sealed class DoorStub
{
    public required string Room { init; get; }

    public required int Index { init; get; }

    public required MapRoomDoor Raw { init; get; }

    public string OriginalTarget => Raw.Target;

    public int Arrival => Raw.EntranceId ?? 0;

    /// <summary>
    /// A null id becomes 255, which DoorLink.Locked treats as having no area.
    /// </summary>
    public int Area => Raw.Id ?? 255;

    public int[] Requires => Raw.Requires ?? Array.Empty<int>();

    public bool Fixed => Raw.Id == null && Raw.Offsets == null;

    /// <summary>
    /// A null id prints as "-"; room A with id 3 targeting B gives "A#3-&gt;B".
    /// </summary>
    public override string ToString() => $"{Room}#{Raw.Id?.ToString() ?? "-"}->{OriginalTarget}";
}
