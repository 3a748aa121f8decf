namespace Rentador.Formats.Models;

/// <summary>The family of a polygon chunk, by its type byte (see <see cref="NjPolyChunk.KindOf"/>).</summary>
public enum NjPolyKind
{
    Null,
    Bits,
    Tiny,
    Material,
    Volume,
    Strip,
    Unknown,
}
