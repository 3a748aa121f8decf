namespace Rentador.Formats.Script;

/// <summary>
/// The opcodes of the room scripts that the randomizer reads or writes: each one's name and its
/// length in bytes, the opcode byte included. Multi-byte values are little-endian; argument bytes
/// not named below are read by nothing and left as they are.
/// </summary>
public static class CvOpcodes
{
    /// <summary>A one-byte opcode that does nothing; nopped opcodes are filled with it.</summary>
    private const byte Nop = 0xF4;

    private static readonly Dictionary<byte, (string Name, int Length)> Table = new()
    {
        // 1: the length of the block, counted from the end of the if or else.
        [0x01] = ("if", 2),
        [0x02] = ("else", 2),
        [0x03] = ("endif", 1),
        // 1: flag group (3 story, 7 pickup, 0x0A player state); 2-3: flag word, the flag being its
        // low 10 bits; 4: argument (ck 0A 17 00 area 00: the player is in trigger area "area");
        // 5: value.
        [0x04] = ("ck", 6),
        [0x05] = ("set", 6),
        // Conditions of an if, like ck. cmpb: 1 variable, 2 comparison, 3 value; cmpw: 3-4 value.
        [0x06] = ("cmpb", 4),
        [0x07] = ("cmpw", 5),
        // 1: enemy; 2-3: flag word.
        [0x0D] = ("ck_death", 4),
        [0x0E] = ("ck_death_event", 4),
        // 1: an item the player must carry.
        [0x11] = ("ck_have_item", 2),
        // 1: enemy; 2-3: flag word.
        [0x22] = ("set_ck_enemy", 4),
        // 2-3: flag word of the pickup; 4: the trigger area whose pickup it is.
        [0x23] = ("ck_item", 6),
        [0x24] = ("set_ck_item", 6),
        // Sets trigger area 1 up as an area of kind 8 (as RdxAot.Kind) with parameters 4-6 (as
        // RdxAot.Prm0-Prm2; a door's target stage, room and entrance).
        [0x25] = ("set_etc_atari2", 9),
        // Door opcodes. 4: target stage; 5: target room; 6: entrance.
        [0x33] = ("set_door_call", 7),
        [0x37] = ("door_37", 7),
        [0xB6] = ("door_b6", 7),
        // 1: track.
        [0x51] = ("bgm_on", 2),
        [0x52] = ("bgm_on_2", 2),
        [0x53] = ("bgm_on_ex", 4),
        [0x54] = ("bgm_on_2_ex", 4),
        // 4: stage; 5: room; 6: track.
        [0x55] = ("set_next_room_bgm", 7),
        [Nop] = ("nop", 1),
    };

    /// <summary>False for an opcode byte the table does not hold.</summary>
    internal static bool TryGet(byte opcode, out string name, out int length)
    {
        var found = Table.TryGetValue(opcode, out var entry);
        (name, length) = entry;
        return found;
    }

    /// <summary>The positions in the opcode's bytes that hold an item type; empty for opcodes holding none.</summary>
    public static int[] ItemPositions(CvOpcode opcode) => opcode.Opcode == 0x11 ? [1] : [];
}
