using System.Buffers.Binary;

namespace Rentador.Formats.Models;

/// <summary>One texture group of a room or model file: a run of <see cref="TextureRecord"/>s.</summary>
/// <remarks>
/// A record is its code and its data's size (32 bits each, little-endian), 24 filler bytes, then
/// the data; the end record has no data and closes the run. A "TIM2" record holds a TIM2 file;
/// other records are kept as they are.
/// </remarks>
public sealed class TextureEntry
{
    private const int RecordHeaderSize = 32;

    private readonly List<TextureRecord> records;

    private TextureEntry(List<TextureRecord> records)
    {
        this.records = records;
        Pictures = [.. records.Where(r => r.Code == TextureRecord.Tim2Code).SelectMany(r => Tim2Picture.ReadFile(r.Data))];
    }

    /// <summary>The pictures of every TIM2 record, in order.</summary>
    public IReadOnlyList<Tim2Picture> Pictures { get; }

    /// <summary>Reads records up to the end record, or to the end of the data.</summary>
    public static TextureEntry Read(ReadOnlySpan<byte> data)
    {
        var records = new List<TextureRecord>();
        for (int at = 0; at + RecordHeaderSize <= data.Length;)
        {
            uint code = BinaryPrimitives.ReadUInt32LittleEndian(data[at..]);
            if (code == TextureRecord.EndCode)
            {
                break;
            }
            int size = BinaryPrimitives.ReadInt32LittleEndian(data[(at + 4)..]);
            records.Add(new TextureRecord(code, data.Slice(at + 8, 24).ToArray(), data.Slice(at + RecordHeaderSize, size).ToArray()));
            at += RecordHeaderSize + size;
        }
        return new TextureEntry(records);
    }

    /// <summary>An entry of one TIM2 record holding these pictures.</summary>
    public static TextureEntry FromPictures(IEnumerable<Tim2Picture> pictures) =>
        new([new TextureRecord(TextureRecord.Tim2Code, TextureRecord.DefaultFiller, Tim2Picture.WriteFile([.. pictures]))]);

    /// <summary>The records, then the end record.</summary>
    public byte[] ToBytes()
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        foreach (var record in records.Append(new TextureRecord(TextureRecord.EndCode, TextureRecord.DefaultFiller, [])))
        {
            writer.Write(record.Code);
            writer.Write(record.Data.Length);
            writer.Write(record.Filler);
            writer.Write(record.Data);
        }
        return stream.ToArray();
    }
}
