namespace Rentador.Formats;

/// <summary>An entry in <c>COMMON/FILES.IDX</c>.</summary>
/// <param name="StartSector">The sector (2048 bytes) the file begins on, relative to <c>COMMON/FILES.DAT</c>.</param>
/// <param name="Size">The file's size in bytes.</param>
/// <param name="Path">The game-internal path, for example <c>/DATA/RDT.BIN</c>.</param>
public readonly record struct FilesIdxEntry(long StartSector, long Size, string Path);
