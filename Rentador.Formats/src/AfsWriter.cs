namespace Rentador.Formats;

/// <summary>Writes AFS archives in the layout <see cref="AfsArchive"/> reads.</summary>
/// <remarks>
/// The table follows the 8-byte head, and each entry starts on a 2048-byte boundary, the first
/// one after the table; the file ends on a boundary too.
/// </remarks>
public static class AfsWriter
{
    private const int Alignment = 2048;

    /// <summary>
    /// A copy of <paramref name="source"/> with the given entries replaced. An index past the
    /// source's end adds entries; the new ones in between that nothing replaces hold
    /// <paramref name="placeholder"/>, or nothing when it is null.
    /// </summary>
    public static void Write(AfsArchive source, IReadOnlyDictionary<int, byte[]> replacements, string path, byte[]? placeholder = null)
    {
        var count = Math.Max(source.Count, replacements.Count == 0 ? 0 : replacements.Keys.Max() + 1);
        Write(path, count, i => replacements.TryGetValue(i, out var data) ? data : i < source.Count ? source.ReadEntry(i) : placeholder ?? []);
    }

    /// <summary>A new archive holding these entries in this order.</summary>
    public static void Write(IReadOnlyList<byte[]> entries, string path) => Write(path, entries.Count, i => entries[i]);

    // Entries are fetched one at a time, so a large archive is never held in memory whole. The
    // table is written last, once the offsets are known.
    private static void Write(string path, int count, Func<int, byte[]> entry)
    {
        using var stream = File.Create(path);
        using var writer = new BinaryWriter(stream);
        var table = new (int Offset, int Size)[count];

        // Zeros hold the head and table's place until the end.
        writer.Write(new byte[8 + 8 * count]);
        Pad(writer);
        for (var i = 0; i < count; i++)
        {
            var data = entry(i);
            table[i] = ((int)stream.Position, data.Length);
            writer.Write(data);
            Pad(writer);
        }

        stream.Position = 0;
        writer.Write("AFS\0"u8);
        writer.Write(count);
        foreach (var (offset, size) in table)
        {
            writer.Write(offset);
            writer.Write(size);
        }
    }

    // Writes zeros up to the next boundary.
    private static void Pad(BinaryWriter writer) => writer.Write(new byte[(Alignment - (int)(writer.BaseStream.Position % Alignment)) % Alignment]);
}
