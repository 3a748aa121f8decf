using System.Buffers.Binary;

namespace Rentador.Formats;

/// <summary>One bank of a sound pack, its bytes as they stand in the pack.</summary>
public sealed record SoundBank(int Type, int BankNo, ReadOnlyMemory<byte> Data);

/// <summary>A disc's sound archive, SOUNDn.AFS in the install: one pack of banks per entry, and
/// after them an entry that keys them.</summary>
/// <remarks>
/// The last entry is the key list: a 16-bit little-endian key for each entry before it. A room's
/// key is its <see cref="RoomId.BioRandId"/> read as hex (stage, room, variant: 0x70A0); the
/// players' own packs are keyed 0xFFF0 (Claire) and 0xFFF1 (Chris).
/// A pack is a 32-bit bank count, then for each bank its type and number (16 bits each), offset
/// from the pack's start and size (32 bits each), then the banks' bytes, each on a 16-byte
/// boundary. All little-endian.
/// </remarks>
public sealed class SoundPacks : IDisposable
{
    private const int Alignment = 16;

    private readonly ushort[] keys;

    private SoundPacks(string name, AfsArchive afs)
    {
        Name = name;
        Afs = afs;
        byte[] list = afs.ReadEntry(afs.Count - 1);
        keys = new ushort[list.Length / 2];
        for (int i = 0; i < keys.Length; i++)
        {
            keys[i] = BinaryPrimitives.ReadUInt16LittleEndian(list.AsSpan(i * 2));
        }
    }

    /// <summary>The archive's file name without ".AFS": SOUND1 or SOUND2.</summary>
    public string Name { get; }

    public AfsArchive Afs { get; }

    /// <summary>Each pack's key, in entry order.</summary>
    public IEnumerable<ushort> Keys => keys;

    public static SoundPacks Open(GameData data, int disc)
    {
        string name = $"SOUND{disc}";
        return new SoundPacks(name, AfsArchive.Open(Path.Combine(data.Directory, name + ".AFS")));
    }

    /// <summary>The entry of the room's pack, or -1 when the disc has none.</summary>
    public int IndexOf(RoomId room) => Array.IndexOf(keys, KeyOf(room));

    /// <summary>The room's pack, or null when the disc has none.</summary>
    public byte[]? ReadRoom(RoomId room) => IndexOf(room) is var i and >= 0 ? Afs.ReadEntry(i) : null;

    /// <summary>The key a room's pack is filed under.</summary>
    public static ushort KeyOf(RoomId room) => (ushort)(room.Stage << 12 | room.Room << 4 | room.Variant);

    /// <summary>The pack's banks, in their order.</summary>
    public static List<SoundBank> Parse(byte[] pack)
    {
        int count = BinaryPrimitives.ReadInt32LittleEndian(pack);
        var banks = new List<SoundBank>(count);
        for (int i = 0; i < count; i++)
        {
            var row = pack.AsSpan(4 + i * 12);
            int offset = BinaryPrimitives.ReadInt32LittleEndian(row[4..]), size = BinaryPrimitives.ReadInt32LittleEndian(row[8..]);
            banks.Add(new SoundBank(BinaryPrimitives.ReadUInt16LittleEndian(row), BinaryPrimitives.ReadUInt16LittleEndian(row[2..]), pack.AsMemory(offset, size)));
        }
        return banks;
    }

    /// <summary>A pack of these banks, in this order.</summary>
    public static byte[] Build(IReadOnlyList<SoundBank> banks)
    {
        int at = Align(4 + banks.Count * 12);
        var offsets = new int[banks.Count];
        for (int i = 0; i < banks.Count; i++)
        {
            offsets[i] = at;
            at = Align(at + banks[i].Data.Length);
        }

        var pack = new byte[at];
        BinaryPrimitives.WriteInt32LittleEndian(pack, banks.Count);
        for (int i = 0; i < banks.Count; i++)
        {
            var row = pack.AsSpan(4 + i * 12);
            BinaryPrimitives.WriteUInt16LittleEndian(row, (ushort)banks[i].Type);
            BinaryPrimitives.WriteUInt16LittleEndian(row[2..], (ushort)banks[i].BankNo);
            BinaryPrimitives.WriteInt32LittleEndian(row[4..], offsets[i]);
            BinaryPrimitives.WriteInt32LittleEndian(row[8..], banks[i].Data.Length);
            banks[i].Data.Span.CopyTo(pack.AsSpan(offsets[i]));
        }
        return pack;
    }

    public void Dispose() => Afs.Dispose();

    private static int Align(int n) => (n + Alignment - 1) / Alignment * Alignment;
}
