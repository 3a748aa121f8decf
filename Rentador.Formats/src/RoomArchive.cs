using Rentador.Formats.Rdx;

namespace Rentador.Formats;

/// <summary>
/// The rooms of <c>RDX_LNK.AFS</c>: entry <see cref="RoomTable.IndexOf"/> of a room holds it
/// PRS-compressed. Many threads may read at once.
/// </summary>
public sealed class RoomArchive
{
    private readonly AfsArchive _afs;

    /// <summary>The rooms of the install's <c>RDX_LNK.AFS</c>, with the install's other files.</summary>
    public RoomArchive(GameData data) : this(Path.Combine(data.Directory, "RDX_LNK.AFS")) => Data = data;

    /// <summary>The rooms of an archive alone, without an install.</summary>
    public RoomArchive(string path) => _afs = AfsArchive.Open(path);

    /// <summary>The install the rooms come from; null when there is none, and then no other file is written.</summary>
    public GameData? Data { get; }

    public RdxFile ReadRoom(RoomId id) => new(ReadExpanded(id));

    /// <summary>The room's bytes, decompressed into a new array the caller may change.</summary>
    public byte[] ReadExpanded(RoomId id) => Prs.Decompress(_afs.ReadEntry(RoomTable.IndexOf(id)));

    /// <summary>The whole archive again at <paramref name="path"/>, with the given rooms in place of theirs.</summary>
    public void WriteModified(string path, IReadOnlyDictionary<RoomId, RdxFile> rooms)
        => AfsWriter.Write(_afs, rooms.ToDictionary(r => RoomTable.IndexOf(r.Key), r => Prs.Compress(r.Value.Data.Span)), path);
}
