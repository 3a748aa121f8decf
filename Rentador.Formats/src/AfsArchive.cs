using System.Buffers.Binary;
using Microsoft.Win32.SafeHandles;

namespace Rentador.Formats;

/// <summary>An entry of an AFS archive.</summary>
/// <param name="Index">Its place in the archive's table.</param>
/// <param name="Offset">Where its bytes start in the file.</param>
/// <param name="Size">Its length in bytes.</param>
public readonly record struct AfsEntry(int Index, long Offset, int Size);

/// <summary>
/// An AFS archive opened for reading: "AFS\0", the entry count (32-bit little-endian), then an
/// offset and a size (32 bits each) per entry.
/// </summary>
/// <remarks>
/// Entries are read at their offsets without a shared file position, so many threads may read at
/// once.
/// </remarks>
public sealed class AfsArchive : IDisposable
{
    private readonly SafeFileHandle _file;

    private AfsArchive(SafeFileHandle file, IReadOnlyList<AfsEntry> entries)
    {
        _file = file;
        Entries = entries;
    }

    public IReadOnlyList<AfsEntry> Entries { get; }

    public int Count => Entries.Count;

    public static AfsArchive Open(string path)
    {
        var file = File.OpenHandle(path);
        try
        {
            var head = Read(file, 0, 8);
            if (!head.AsSpan(0, 4).SequenceEqual("AFS\0"u8))
            {
                throw new InvalidDataException($"{path} is not an AFS archive.");
            }

            var count = BinaryPrimitives.ReadInt32LittleEndian(head.AsSpan(4));
            var table = Read(file, 8, count * 8);
            var entries = new AfsEntry[count];
            for (var i = 0; i < count; i++)
            {
                entries[i] = new AfsEntry(i, BinaryPrimitives.ReadUInt32LittleEndian(table.AsSpan(i * 8)), BinaryPrimitives.ReadInt32LittleEndian(table.AsSpan(i * 8 + 4)));
            }

            return new AfsArchive(file, entries);
        }
        catch
        {
            file.Dispose();
            throw;
        }
    }

    /// <summary>A new array holding the entry's bytes.</summary>
    public byte[] ReadEntry(int index) => Read(_file, Entries[index].Offset, Entries[index].Size);

    public void Dispose() => _file.Dispose();

    private static byte[] Read(SafeFileHandle file, long offset, int size)
    {
        var data = new byte[size];
        // A read may return fewer bytes than asked; zero means the file ended early.
        for (var done = 0; done < size;)
        {
            var n = RandomAccess.Read(file, data.AsSpan(done), offset + done);
            if (n == 0)
            {
                throw new EndOfStreamException("An AFS entry runs past the end of the file.");
            }
            done += n;
        }

        return data;
    }
}
