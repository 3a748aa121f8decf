using System.Buffers.Binary;

namespace Rentador.Formats.Rdx;

/// <summary>
/// A room's script: an int count, then count + 1 int offsets from the script's own start
/// (procedure i runs from offset i up to offset i + 1, so the last offset is where the
/// procedures end), then the procedures back to back. Written where it lands without rebasing.
/// </summary>
public readonly struct RdxScript
{
    public RdxScript(ReadOnlyMemory<byte> data) { Data = data; }

    /// <summary>The whole script, table included.</summary>
    public ReadOnlyMemory<byte> Data { get; }

    /// <summary>The number of procedures; zero for default or too short data.</summary>
    public int Count => Data.Length >= 4 ? BinaryPrimitives.ReadInt32LittleEndian(Data.Span) : 0;

    /// <summary>A procedure's bytes, a view over Data.</summary>
    public ReadOnlyMemory<byte> this[int procedure]
    {
        get
        {
            if ((uint)procedure >= (uint)Count) { throw new ArgumentOutOfRangeException(nameof(procedure)); }
            var start = OffsetOf(procedure);
            return Data.Slice(start, OffsetOf(procedure + 1) - start);
        }
    }

    private int OffsetOf(int index) => BinaryPrimitives.ReadInt32LittleEndian(Data.Span[(4 + index * 4)..]);

    public static RdxScript FromProcedures(IReadOnlyList<ReadOnlyMemory<byte>> procedures)
    {
        using var ms = new MemoryStream();
        using var writer = new BinaryWriter(ms);
        writer.Write(procedures.Count);
        var offset = 4 + (procedures.Count + 1) * 4;
        foreach (var procedure in procedures) { writer.Write(offset); offset += procedure.Length; }
        writer.Write(offset);
        foreach (var procedure in procedures) { writer.Write(procedure.Span); }
        writer.Flush();
        return new(ms.ToArray());
    }
}
