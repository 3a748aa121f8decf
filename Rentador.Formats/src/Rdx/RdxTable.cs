namespace Rentador.Formats.Rdx;

/// <summary>The record tables whose place in the file <see cref="RdxFile.TableOffsetOf"/> gives.</summary>
public enum RdxTable
{
    Enemies,
    Objects,
    Items,
    Aots,
    Players,
}
