using System.Globalization;

namespace Rentador.Formats;

/// <summary>A room of the game: its stage, its number in the stage, and which case (variant) of it.</summary>
/// <remarks>
/// It has two text forms. <see cref="BioRandId"/> is the one the data files key rooms by: stage as
/// one hex digit, room as two, variant as one digit, so stage 7 room 0x0A case 0 is "70A0".
/// <see cref="Name"/> is the readable one, "ROOM_7_0A_0" for the same room; it holds no ':' or '#',
/// so it can stand before an index in "ROOM:index" and "ROOM#index".
/// </remarks>
public readonly record struct RoomId(int Stage, int Room, int Variant) : IComparable<RoomId>
{
    private const string NamePrefix = "ROOM_";

    public string BioRandId => $"{Stage:X}{Room:X2}{Variant}";

    public string Name => $"{NamePrefix}{Stage:X}_{Room:X2}_{Variant}";

    public static RoomId ParseBioRand(string id)
        => TryParseBioRand(id, out var room) ? room : throw new FormatException($"'{id}' is not a room id like 1000.");

    /// <summary>False for anything but exactly four characters: hex, hex, hex, decimal digit.</summary>
    public static bool TryParseBioRand(string id, out RoomId room) => TryParse(id, 0, 1, 3, out room);

    public static RoomId ParseName(string name)
        => name.StartsWith(NamePrefix, StringComparison.Ordinal)
            && TryParse(name, NamePrefix.Length, NamePrefix.Length + 2, NamePrefix.Length + 5, out var room)
            && name[NamePrefix.Length + 1] == '_' && name[NamePrefix.Length + 4] == '_'
            ? room
            : throw new FormatException($"'{name}' is not a room name like ROOM_1_00_0.");

    // Reads one hex digit of stage at s, two of room at r and the variant digit at v, which must
    // end the text.
    private static bool TryParse(string text, int s, int r, int v, out RoomId room)
    {
        room = default;
        if (text.Length != v + 1 || !char.IsAsciiDigit(text[v])
            || !int.TryParse(text.AsSpan(s, 1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var stage)
            || !int.TryParse(text.AsSpan(r, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var number))
        {
            return false;
        }

        room = new RoomId(stage, number, text[v] - '0');
        return true;
    }

    /// <summary>By stage, then room, then variant: the order of <see cref="RoomTable.All"/>.</summary>
    public int CompareTo(RoomId other)
    {
        var c = Stage.CompareTo(other.Stage);
        if (c == 0) { c = Room.CompareTo(other.Room); }
        return c == 0 ? Variant.CompareTo(other.Variant) : c;
    }

    public override string ToString() => BioRandId;
}
