using System.Runtime.InteropServices;

namespace Rentador.Formats.Rdx;

// The rows of the room's tables, laid out as they lie in the file: sequential, no padding, and
// Marshal.SizeOf is the row size. Fields not named by the code are kept as read.

/// <summary>A position or size in room units (12 bytes).</summary>
[StructLayout(LayoutKind.Sequential)]
public record struct RdxVectorF(float X, float Y, float Z);

/// <summary>A rotation, Y being the turn about the vertical (12 bytes).</summary>
[StructLayout(LayoutKind.Sequential)]
public record struct RdxVector32(int X, int Y, int Z);

/// <summary>An enemy (36 bytes).</summary>
[StructLayout(LayoutKind.Sequential)]
public record struct RdxEnemy
{
    /// <summary>Bit 0: the enemy brings its own model page; without it the enemy is "floating".</summary>
    public int Header { get; set; }
    public short Type { get; set; }
    /// <summary>Low byte the floor, bits 8 to 15 the model version.</summary>
    public short Variant { get; set; }
    public short Effect { get; set; }
    /// <summary>Low byte the enemy's place in the list, high byte its parameter ("Prm1").</summary>
    public short Index { get; set; }
    public RdxVectorF Position { get; set; }
    public RdxVector32 Rotation { get; set; }
}

/// <summary>An object of the room (28 bytes); the low 16 bits of Flags1 are its id (376 the item box).</summary>
[StructLayout(LayoutKind.Sequential)]
public record struct RdxObject(int Flags1, RdxVectorF Position, RdxVector32 Rotation);

/// <summary>An item lying in the room (36 bytes).</summary>
[StructLayout(LayoutKind.Sequential)]
public record struct RdxItem
{
    public uint Flags { get; set; }
    private ushort _itemId;
    /// <summary>The item, a 16-bit value at +4.</summary>
    public int ItemId { readonly get => _itemId; set => _itemId = (ushort)value; }
    public short Type { get; set; }
    /// <summary>Low byte the floor, bits 8 to 15 the model version.</summary>
    public int Variant { get; set; }
    public RdxVectorF Position { get; set; }
    public RdxVector32 Rotation { get; set; }
}

/// <summary>An effect (16 bytes); the low 16 bits of Flags1 are its mode.</summary>
[StructLayout(LayoutKind.Sequential)]
public record struct RdxEffect(int Flags1, RdxVectorF Position);

/// <summary>
/// A wall or obstacle (32 bytes). Type packs flags (bit 0: on), kind and id in its low three
/// bytes and a signed floor in the top one.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public record struct RdxBoundary(int Type, int Flags1, RdxVectorF Position, RdxVectorF Size);

/// <summary>A trigger area (32 bytes), Type packed as in <see cref="RdxBoundary"/>; kind 1 is floor.</summary>
[StructLayout(LayoutKind.Sequential)]
public record struct RdxTrigger(int Type, int Attrs1, RdxVectorF Position, RdxVectorF Size);

/// <summary>
/// A static AOT (32 bytes); its index in the table is its trigger area. For a door (Kind 0)
/// Prm0 to Prm2 are the target's stage, room and entrance; for an item (Kind 4) Prm0 is the
/// item slot.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public record struct RdxAot
{
    /// <summary>Bit 0: the area is on.</summary>
    public byte Unk00 { get; set; }
    /// <summary>0 door, 3 event, 4 item.</summary>
    public byte Kind { get; set; }
    public byte Prm0 { get; set; }
    public byte Prm1 { get; set; }
    public byte Prm2 { get; set; }
    public byte Prm3 { get; set; }
    public short Flags { get; set; }
    public RdxVectorF Position { get; set; }
    public RdxVectorF Size { get; set; }

    /// <summary>A door's target stage (Prm0).</summary>
    public readonly byte Stage => Prm0;
    /// <summary>A door's target room (Prm1).</summary>
    public readonly byte Room => Prm1;
}

/// <summary>Where the player stands on entering (16 bytes); one row per entrance.</summary>
[StructLayout(LayoutKind.Sequential)]
public record struct RdxPlayer(RdxVectorF Position, int Direction);

/// <summary>An event area (32 bytes).</summary>
[StructLayout(LayoutKind.Sequential)]
public record struct RdxEvent(int Type, int Flags1, RdxVectorF Position, RdxVectorF Size);

/// <summary>An action area (32 bytes).</summary>
[StructLayout(LayoutKind.Sequential)]
public record struct RdxReaction(int Type, int Flags1, RdxVectorF Position, RdxVectorF Size);
