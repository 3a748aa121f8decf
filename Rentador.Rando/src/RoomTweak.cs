using Rentador.Rando.Data;

namespace Rentador.Rando;

/// <summary>
/// A change to one room's script: a nop, a byte patch or a flag set as the room starts.
/// </summary>
/// <param name="Room">The room's key, as the map names it.</param>
/// <param name="Mode">When the fix applies.</param>
/// <param name="Why">Why the room needs it.</param>
public sealed record RoomTweak(
    string Room,
    TweakMode Mode,
    string Why)
{
    /// <summary>
    /// A bounds guard in the room's pickup table, nopped so the stray
    /// entry fits the table.
    /// </summary>
    public OffsetSpec? Nop { get; init; }

    /// <summary>
    /// A 1-byte immediate to replace, given as its offset and new value.
    /// </summary>
    public (int, byte)? Patch { get; init; }

    /// <summary>
    /// The flag that gates the patch: its layer, its number and its value.
    /// </summary>
    public (byte, int, byte)? Flag { get; init; }

    /// <summary>
    /// <c>true</c> for a room whose bad pickup entry has nothing behind it
    /// but a door wiring.
    /// </summary>
    public bool KeepDoors { get; init; }

    /// <summary>
    /// The 6-byte <c>Set Flag</c> command built from <see cref="Flag"/>,
    /// or an empty array when there is no flag.
    /// </summary>
    public byte[] FlagOpcode()
    {
        // With no flag the result is empty rather than null, so appending it adds no bytes.
        if (this.Flag is not { } flag) return [];
        var (layer, number, value) = flag;
        // The flag number is written low byte first, so 0x0123 becomes 0x23, 0x01; bits above the
        // lowest 16 are dropped. The zero byte between it and the value keeps the command at six
        // bytes.
        return [
            0x05, layer, (byte)number, (byte)(number >> 8), 0, value
        ];
    }

    /// <summary>
    /// Whether this fix runs under the given settings.
    /// </summary>
    public bool AppliesTo(RandoSettings settings) => this.Mode switch
    {
        TweakMode.ItemsOnly => !settings.RandomDoors,
        TweakMode.DoorsOnly => settings.RandomDoors,
        _ => true,
    };
}
