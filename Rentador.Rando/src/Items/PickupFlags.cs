using System.Runtime.CompilerServices;

using Rentador.Formats;
using Rentador.Formats.Script;

namespace Rentador.Rando.Items;

/// <summary>A script opcode that reads or sets a one-time event flag.</summary>
/// <param name="Room">The room that contains the opcode.</param>
/// <param name="Opcode">The opcode itself, holding its own copy of the bytes.</param>
/// <param name="Flag">Which flag it reads or sets, 0-1023.</param>
/// <param name="IsPickup">Whether it is a <c>ck_item</c> or <c>set_ck_item</c> opcode.</param>
/// <param name="Area">Byte 4 of a pickup opcode, -1 for the other uses.</param>
public sealed record PickupFlagUse(RoomId Room, CvOpcode Opcode, int Flag, bool IsPickup, int Area);

/// <summary>
/// Finds the opcodes that read or set pickup flags: <c>ck_item</c> and <c>set_ck_item</c>,
/// and <c>ck</c> and <c>set</c> on flag group 7. The flag number is the low 10 bits of
/// bytes 2 and 3; the high 6 bits are left as they are.
/// </summary>
public static class PickupFlags
{
    /// <summary>
    /// The table holds no strong reference to the archive, so its entry is dropped when the archive
    /// is collected. Lazy makes concurrent first callers share a single Read.
    /// </summary>
    private static readonly ConditionalWeakTable<RoomArchive, Lazy<IReadOnlyList<PickupFlagUse>>> Cache = new();

    /// <summary>Every use of a pickup flag, in every room.</summary>
    public static IReadOnlyList<PickupFlagUse> Uses(RoomArchive archive) => Cache.GetValue(archive, a => new(() => Read(a))).Value;

    private static IReadOnlyList<PickupFlagUse> Read(RoomArchive archive)
    {
        // Each of the 205 rooms gets its own list, so the parallel bodies write separate slots and
        // need no lock.
        var rooms = new List<PickupFlagUse>[205];

        Parallel.For(0, 205, i =>
        {
            var room = RoomTable.Get(i);
            var uses = rooms[i] = [];

            foreach (var opcode in CvScriptReader.ReadOpcodes(archive.ReadRoom(room)))
            {
                var span = opcode.Bytes.Span;

                // detach the bytes from the reader's buffer.
                var detached = opcode with { Bytes = opcode.Bytes.ToArray() };

                // Opcodes shorter than 6 bytes are skipped.
                if ((opcode.Name == "ck_item" || opcode.Name == "set_ck_item") && span.Length >= 6) uses.Add(new(room, detached, Flag(span), true, span[4]));
                else if ((opcode.Name == "ck" || opcode.Name == "set") && span.Length >= 6 && span[1] == 7) uses.Add(new(room, detached, Flag(span), false, -1));
            }
        });

        // Concatenating by room index keeps the order fixed however the parallel bodies finish.
        return rooms.SelectMany(r => r!).ToList();
    }

    /// <summary>Points <paramref name="use"/> at another flag, without moving any other use of
    /// that flag or any use of its old one.</summary>
    public static void Retarget(ItemPatcher rooms, PickupFlagUse use, int flag)
    {
        var b = use.Opcode.Bytes.Span;
        // Only the low 10 bits change, so flag must be 0-1023. For example, bytes 0x05 0xFC give
        // operand 0xFC05 (flag 5); retargeting to 0x12 writes 0x12 0xFC.
        var operand = ((b[2] | (b[3] << 8)) & ~0x3FF) | flag;
        rooms.PatchByte(use.Room, use.Opcode.Offset + 2, (byte)operand);
        rooms.PatchByte(use.Room, use.Opcode.Offset + 3, (byte)(operand >> 8));
    }

    private static int Flag(ReadOnlySpan<byte> span) => ((span[2] | (span[3] << 8)) & 0x3FF);
}
