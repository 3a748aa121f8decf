using Rentador.Formats;
using Rentador.Formats.Rdx;
using Rentador.Formats.Script;

namespace Rentador.Rando;

/// <summary>
/// Whether a room has an item box and a typewriter.
/// </summary>
/// <remarks>
/// The item box is an object whose low 16 bits of <c>Flags1</c> are 376; the typewriter is a script opcode
/// 5 of the form <c>10,10,0,_,0</c>.
/// </remarks>
public readonly record struct SaveRoomInfo(bool ItemBox, bool Typewriter)
{
    public bool IsSaveRoom => ItemBox && Typewriter;
}

public static class SaveRooms
{
    private const int ItemBoxObject = 376;

    public static SaveRoomInfo Inspect(RdxFile room)
    {
        // Upper bits of Flags1 are ignored, so any object with 376 in the low half counts.
        var itemBox = room.Objects.ToArray().Any(o => (o.Flags1 & 0xFFFF) == ItemBoxObject);

        var typewriter = false;
        foreach (var op in CvScriptReader.ReadOpcodes(room))
        {
            var b = op.Bytes.Span;
            // Byte 4 can be any value. One matching opcode anywhere in the script is enough.
            if (b[0] == 0x05 && b.Length >= 6 && b[1] == 0x0A && b[2] == 0x0A && b[3] == 0
                && b[5] == 0)
                typewriter = true;
        }
        return new SaveRoomInfo(itemBox, typewriter);
    }

    public static Dictionary<RoomId, SaveRoomInfo> FindAll(RoomArchive rooms)
    {
        var result = new Dictionary<RoomId, SaveRoomInfo>();
        // Every case is inspected and keyed separately.
        foreach (var id in RoomTable.All)
            result[id] = Inspect(rooms.ReadRoom(id));
        return result;
    }

    /// <summary>The vanilla typewriter placements.</summary>
    public static readonly IReadOnlySet<string> Typewriters = new HashSet<string>(StringComparer.Ordinal)
    {
        "1010", "1040", "2080", "3070", "4040", "40B0", "5040",
        "6000", "6001", "7040", "8020", "8090", "8160", "8161",
        "9040", "A040", "A0E0", "A150",
    };
}
