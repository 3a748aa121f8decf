namespace Rentador.Formats.Models;

/// <summary>What a block of a model page holds: nothing (a zero count), a model, a skin table or a mask.</summary>
public enum ModelPageBlockKind
{
    Empty,
    Model,
    Skin,
    Mask,
}
