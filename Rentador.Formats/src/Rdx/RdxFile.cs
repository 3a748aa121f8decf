/*
 * Parses a room file held as a byte array and rebuilds one from edited parts. The constructor
 * checks the size and the header's table offset field, then registers every section start with
 * RdxChunks, whose memory views back the typed properties, while counts come from a fixed block at
 * 256. WithPatch and WithRecord overwrite bytes in a copy and parse it again, so the original
 * never changes. ToBuilder copies the tables into mutable lists, and Builder.ToFile lays
 * everything out again: counts and the after-counts block, the tables from 1132, the aligned
 * model, motion, script and texture sections, and last the table offsets and a header holding the
 * new offsets.
 */
using System.Runtime.InteropServices;

namespace Rentador.Formats.Rdx;

public sealed class RdxFile
{
    /// <summary>
    /// Fixed layout: the header at 0, sixteen table offsets at 128, fourteen counts at 256, and a
    /// free block at 384 that ToFile requires to end by 1132, where the first table is written.
    /// </summary>
    public const int RomWorkOffset = 128;
    public const int CountsOffset = 256;
    public const int AfterCountsOffset = 384;
    public const int TablesStart = 1132;
    public const float MinimumVersion = 1.72f;

    /// <summary>
    /// Order matches the sixteen offset slots at RomWorkOffset and, for the first fourteen, the
    /// count slots at CountsOffset, so index i in each refers to the same table.
    /// </summary>
    private static readonly RdxChunkKind[] TableKinds =
    {
        RdxChunkKind.Camera, RdxChunkKind.Lighting, RdxChunkKind.Enemy, RdxChunkKind.Object, RdxChunkKind.Item, RdxChunkKind.Effect, RdxChunkKind.Boundary, RdxChunkKind.Aot,
        RdxChunkKind.Trigger, RdxChunkKind.Player, RdxChunkKind.Event, RdxChunkKind.Unknown1, RdxChunkKind.Unknown2, RdxChunkKind.Action, RdxChunkKind.Text, RdxChunkKind.Sysmes,
    };

    private readonly byte[] _data;
    private readonly RdxChunks _chunks;

    public RdxFile(byte[] data)
    {
        _data = data;
        // Requiring TablesStart bytes keeps the header, the offset slots and the count slots
        // inside the array before any of them is read.
        if (data.Length < TablesStart) { throw new InvalidDataException("Room file is too small."); }
        var header = Header;
        // Rejects any header whose table offset field is not 128; ToFile writes 128 there, so its
        // output passes this check.
        if (header.TableOffset != RomWorkOffset) { throw new InvalidDataException($"Unexpected ROM_WORK offset 0x{header.TableOffset:X}."); }
        _chunks = new RdxChunks(_data);
        var offsets = TableOffsets;
        // A zero offset marks an absent table, which is not registered. Slot 12 is skipped because
        // its value is exposed as the plain number Unknown2 rather than used as a section start.
        for (var i = 0; i < TableKinds.Length; i++) { if (TableKinds[i] != RdxChunkKind.Unknown2 && offsets[i] != 0) { _chunks.Register(TableKinds[i], offsets[i]); } }
        // The fixed regions and the four sections located by the header are registered as well, so
        // _chunks can return a view for each of them.
        _chunks.Register(RdxChunkKind.Header, 0);
        _chunks.Register(RdxChunkKind.TableOffsets, header.TableOffset);
        _chunks.Register(RdxChunkKind.TableCounts, CountsOffset);
        _chunks.Register(RdxChunkKind.AfterCounts, AfterCountsOffset);
        _chunks.Register(RdxChunkKind.Model, header.ModelOffset);
        _chunks.Register(RdxChunkKind.Motion, header.MotionOffset);
        _chunks.Register(RdxChunkKind.Script, header.ScriptOffset);
        _chunks.Register(RdxChunkKind.Texture, header.TextureOffset);
    }

    public ReadOnlyMemory<byte> Data => _data;
    public int Length => _data.Length;
    /// <summary>
    /// Reads the header struct from the start of the array on every access; changing the returned
    /// value does not change the file.
    /// </summary>
    public RdxHeader Header => MemoryMarshal.Read<RdxHeader>(_data);
    /// <summary>
    /// 64 bytes from 128 give sixteen ints, one offset for each TableKinds entry.
    /// </summary>
    private ReadOnlySpan<int> TableOffsets => MemoryMarshal.Cast<byte, int>(_data.AsSpan(RomWorkOffset, 64));
    /// <summary>
    /// 56 bytes from 256 give fourteen counts, indexed like TableKinds; Text and Sysmes have no
    /// count.
    /// </summary>
    private ReadOnlySpan<int> Counts => MemoryMarshal.Cast<byte, int>(_data.AsSpan(CountsOffset, 56));

    public ReadOnlyMemory<byte> AfterCounts => _chunks.Memory(RdxChunkKind.AfterCounts);
    /// <summary>
    /// The camera count is taken from slot 0 as stored, and the bytes are not compared with it.
    /// </summary>
    public RdxCameraList Cameras => new(Counts[0], _chunks.Memory(RdxChunkKind.Camera));
    public ReadOnlyMemory<byte> Lighting => _chunks.Memory(RdxChunkKind.Lighting);
    public int LightingCount => Counts[1];
    public ReadOnlySpan<RdxEnemy> Enemies => Table<RdxEnemy>(RdxChunkKind.Enemy, 2);
    public ReadOnlySpan<RdxObject> Objects => Table<RdxObject>(RdxChunkKind.Object, 3);
    public ReadOnlySpan<RdxItem> Items => Table<RdxItem>(RdxChunkKind.Item, 4);
    public ReadOnlySpan<RdxEffect> Effects => Table<RdxEffect>(RdxChunkKind.Effect, 5);
    public ReadOnlySpan<RdxBoundary> Boundaries => Table<RdxBoundary>(RdxChunkKind.Boundary, 6);
    public ReadOnlySpan<RdxAot> Aots => Table<RdxAot>(RdxChunkKind.Aot, 7);
    public ReadOnlySpan<RdxTrigger> Triggers => Table<RdxTrigger>(RdxChunkKind.Trigger, 8);
    public ReadOnlySpan<RdxPlayer> Players => Table<RdxPlayer>(RdxChunkKind.Player, 9);
    public ReadOnlySpan<RdxEvent> Events => Table<RdxEvent>(RdxChunkKind.Event, 10);
    public ReadOnlyMemory<byte> Unknown1Data => _chunks.Memory(RdxChunkKind.Unknown1);
    public int Unknown1Count => Counts[11];
    /// <summary>
    /// Raw value of offset slot 12, which is never treated as a section; ToFile writes it back
    /// unchanged.
    /// </summary>
    public int Unknown2 => TableOffsets[12];
    public int Unknown2Count => Counts[12];
    public int ReactionCount => Counts[13];
    /// <summary>
    /// Index -1 makes Table derive the count from the chunk length, so ReactionCount is only
    /// carried through to be written back. Example: a 100-byte chunk of 12-byte records gives 8
    /// reactions.
    /// </summary>
    public ReadOnlySpan<RdxReaction> Reactions => Table<RdxReaction>(RdxChunkKind.Action, -1);
    public RdxMessageList Text => new(_chunks.Memory(RdxChunkKind.Text));
    public ReadOnlyMemory<byte> Sysmes => _chunks.Memory(RdxChunkKind.Sysmes);
    /// <summary>
    /// Page and texture lists get the section's file offset along with their bytes; ToFile replaces
    /// it through WithNewBaseOffset when the section moves.
    /// </summary>
    public RdxPageList Models => new(Header.ModelOffset, _chunks.Memory(RdxChunkKind.Model));
    public RdxPageList Motions => new(Header.MotionOffset, _chunks.Memory(RdxChunkKind.Motion));
    public RdxScript Script => new(_chunks.Memory(RdxChunkKind.Script));
    public RdxTextureList Textures => new(Header.TextureOffset, _chunks.Memory(RdxChunkKind.Texture));
    public int ScriptOffset => Header.ScriptOffset;

    /// <summary>
    /// Only five tables can be located this way; any other kind, and any table whose offset slot is
    /// zero, yields -1.
    /// </summary>
    public int TableOffsetOf(RdxTable kind)
    {
        var offset = kind switch
        {
            RdxTable.Enemies => TableOffsets[2],
            RdxTable.Objects => TableOffsets[3],
            RdxTable.Items => TableOffsets[4],
            RdxTable.Aots => TableOffsets[7],
            RdxTable.Players => TableOffsets[9],
            _ => -1,
        };
        return offset == 0 ? -1 : offset;
    }

    public RdxFile WithPatch(int offset, ReadOnlySpan<byte> bytes)
    {
        if (offset < 0 || offset + bytes.Length > _data.Length) { throw new ArgumentOutOfRangeException(nameof(offset)); }
        // Patching a clone and parsing it again leaves this instance unchanged and runs the
        // constructor's checks on the result.
        var copy = (byte[])_data.Clone();
        bytes.CopyTo(copy.AsSpan(offset));
        return new RdxFile(copy);
    }

    public RdxFile WithRecord<T>(RdxTable table, int index, T value) where T : unmanaged
    {
        var offset = TableOffsetOf(table);
        // A negative offset means either a kind TableOffsetOf does not handle or an absent table.
        if (offset < 0) { throw new InvalidOperationException($"{table} table is empty."); }
        var size = Marshal.SizeOf<T>();
        // Records lie back to back from the table start. Example: index 3 of 20-byte records at
        // offset 0x500 patches bytes 0x53C to 0x54F.
        return WithPatch(offset + index * size, MemoryMarshal.AsBytes(new ReadOnlySpan<T>(in value)));
    }

    private ReadOnlySpan<T> Table<T>(RdxChunkKind kind, int countIndex) where T : unmanaged
    {
        var memory = _chunks.Memory(kind);
        var size = Marshal.SizeOf<T>();
        // A stored count is used only up to what fits in the chunk: with a count of 5, 16-byte
        // records and a 48-byte chunk, three records come back.
        var count = countIndex >= 0 ? Counts[countIndex] : memory.Length / size;
        count = Math.Min(count, memory.Length / size);
        // Cast reinterprets the bytes without copying, so the span is a view into the file's
        // array.
        return MemoryMarshal.Cast<byte, T>(memory.Span.Slice(0, count * size));
    }

    /// <summary>
    /// Tables and byte blocks are copied, so edits in the builder cannot reach this file, while
    /// Cameras and Text keep their views of this file's array.
    /// </summary>
    public Builder ToBuilder() => new()
    {
        Header = Header,
        AfterCounts = AfterCounts.ToArray(),
        Cameras = Cameras,
        Lighting = Lighting.ToArray(),
        LightingCount = LightingCount,
        Enemies = [.. Enemies],
        Objects = [.. Objects],
        Items = [.. Items],
        Effects = [.. Effects],
        Boundaries = [.. Boundaries],
        Aots = [.. Aots],
        Triggers = [.. Triggers],
        Players = [.. Players],
        Events = [.. Events],
        Unknown1Data = Unknown1Data.ToArray(),
        Unknown1Count = Unknown1Count,
        Unknown2 = Unknown2,
        Unknown2Count = Unknown2Count,
        ReactionCount = ReactionCount,
        Reactions = [.. Reactions],
        Text = Text,
        Sysmes = Sysmes.ToArray(),
        Models = Models,
        Motions = Motions,
        Script = Script,
        Textures = Textures,
    };

    /// <summary>
    /// ToFile derives every offset and most counts from these parts, but Cameras.Count,
    /// LightingCount, the Unknown counts and ReactionCount are written exactly as set.
    /// </summary>
    public sealed class Builder
    {
        public RdxHeader Header { get; set; }
        public byte[] AfterCounts { get; set; } = Array.Empty<byte>();
        public RdxCameraList Cameras { get; set; }
        public byte[] Lighting { get; set; } = Array.Empty<byte>();
        public int LightingCount { get; set; }
        public List<RdxEnemy> Enemies { get; set; } = new();
        public List<RdxObject> Objects { get; set; } = new();
        public List<RdxItem> Items { get; set; } = new();
        public List<RdxEffect> Effects { get; set; } = new();
        public List<RdxBoundary> Boundaries { get; set; } = new();
        public List<RdxAot> Aots { get; set; } = new();
        public List<RdxTrigger> Triggers { get; set; } = new();
        public List<RdxPlayer> Players { get; set; } = new();
        public List<RdxEvent> Events { get; set; } = new();
        public byte[] Unknown1Data { get; set; } = Array.Empty<byte>();
        public int Unknown1Count { get; set; }
        public int Unknown2 { get; set; }
        public int Unknown2Count { get; set; }
        public int ReactionCount { get; set; }
        public List<RdxReaction> Reactions { get; set; } = new();
        public RdxMessageList Text { get; set; }
        public byte[] Sysmes { get; set; } = Array.Empty<byte>();
        public RdxPageList Models { get; set; }
        public RdxPageList Motions { get; set; }
        public RdxScript Script { get; set; }
        public RdxTextureList Textures { get; set; }

        public RdxFile ToFile()
        {
            // This local copy collects the new section offsets and is written at 0 a second time
            // once they are known.
            var header = Header;
            using var ms = new MemoryStream();
            using var writer = new BinaryWriter(ms);
            Extensions.WriteStruct(writer, header);

            // Setting Position past the end of a MemoryStream leaves a gap that reads as zeros
            // once later bytes are written, so the offset slots stay zero until they are filled at
            // the end.
            ms.Position = CountsOffset;
            // The order must match TableKinds indices 0 to 13, which is how the Counts reader
            // indexes them.
            writer.Write(Cameras.Count);
            writer.Write(LightingCount);
            writer.Write(Enemies.Count);
            writer.Write(Objects.Count);
            writer.Write(Items.Count);
            writer.Write(Effects.Count);
            writer.Write(Boundaries.Count);
            writer.Write(Aots.Count);
            writer.Write(Triggers.Count);
            writer.Write(Players.Count);
            writer.Write(Events.Count);
            writer.Write(Unknown1Count);
            writer.Write(Unknown2Count);
            writer.Write(ReactionCount);

            ms.Position = AfterCountsOffset;
            writer.Write(AfterCounts);
            writer.Flush();
            // The after-counts block must fit in the 748 bytes between 384 and 1132.
            if (ms.Position > TablesStart) { throw new InvalidDataException("ROM_WORK data runs into the tables."); }
            ms.Position = TablesStart;

            var tableOffsets = new int[16];
            // An empty table keeps offset 0, which the constructor reads as absent; flushing
            // before Position is read makes the recorded offset match where the bytes land.
            void WriteTable(int index, int length, Action write)
            {
                if (length == 0) { return; }
                writer.Flush();
                tableOffsets[index] = (int)ms.Position;
                write();
            }

            // Tables follow one another in slot order with no padding.
            WriteTable(0, Cameras.Data.Length, () => writer.Write(Cameras.Data.Span));
            WriteTable(1, Lighting.Length, () => writer.Write(Lighting));
            WriteTable(2, Enemies.Count, () => Extensions.WriteStructs(writer, Enemies));
            WriteTable(3, Objects.Count, () => Extensions.WriteStructs(writer, Objects));
            WriteTable(4, Items.Count, () => Extensions.WriteStructs(writer, Items));
            WriteTable(5, Effects.Count, () => Extensions.WriteStructs(writer, Effects));
            WriteTable(6, Boundaries.Count, () => Extensions.WriteStructs(writer, Boundaries));
            WriteTable(7, Aots.Count, () => Extensions.WriteStructs(writer, Aots));
            WriteTable(8, Triggers.Count, () => Extensions.WriteStructs(writer, Triggers));
            WriteTable(9, Players.Count, () => Extensions.WriteStructs(writer, Players));
            WriteTable(10, Events.Count, () => Extensions.WriteStructs(writer, Events));
            WriteTable(11, Unknown1Data.Length, () => writer.Write(Unknown1Data));
            // Slot 12 receives the stored value as is, and nothing is written for it.
            tableOffsets[12] = Unknown2;
            WriteTable(13, Reactions.Count, () => Extensions.WriteStructs(writer, Reactions));
            WriteTable(14, Text.Data.Length, () => writer.Write(Text.Data.Span));
            WriteTable(15, Sysmes.Length, () => writer.Write(Sysmes));

            // Models and motions start on 64-byte boundaries, the script on 16, textures on 4.
            // Page and texture lists are rebased to their new start; the script is written
            // unchanged. An empty section points where it would start, so it reads back empty.
            Extensions.Align(writer, 64);
            header.ModelOffset = (int)ms.Position;
            if (Models.Data.Length != 0)
            {
                writer.Write(Models.WithNewBaseOffset(header.ModelOffset).Data.Span);
            }
            Extensions.Align(writer, 64);
            header.MotionOffset = (int)ms.Position;
            if (Motions.Data.Length != 0)
            {
                writer.Write(Motions.WithNewBaseOffset(header.MotionOffset).Data.Span);
            }
            Extensions.Align(writer, 16);
            header.ScriptOffset = (int)ms.Position;
            if (Script.Data.Length != 0)
            {
                writer.Write(Script.Data.Span);
            }
            Extensions.Align(writer, 4);
            header.TextureOffset = (int)ms.Position;
            if (Textures.Data.Length != 0)
            {
                writer.Write(Textures.WithNewBaseOffset(header.TextureOffset).Data.Span);
            }
            writer.Flush();
            // Empty sections at the end leave the position past the data; the padding is kept.
            ms.SetLength(ms.Position);

            // The offset slots are filled last because only now is every table start known; all
            // sixteen are written, and TableOffset is set to 128 so the constructor's check
            // accepts the result.
            ms.Position = RomWorkOffset;
            header.TableOffset = RomWorkOffset;
            foreach (var offset in tableOffsets) { writer.Write(offset); }
            ms.Position = 0;
            Extensions.WriteStruct(writer, header);
            writer.Flush();
            // The builder's Header now holds the new section offsets.
            Header = header;
            // ToArray copies the stream, and the new RdxFile parses and checks it like any loaded
            // file.
            return new RdxFile(ms.ToArray());
        }
    }
}
