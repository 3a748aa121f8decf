using Rentador.Formats.Models;

namespace Rentador.Rando.Npcs;

/// <summary>A library character rebuilt for the game: a model page holding the one converted
/// model, and its texture pages, one picture per band of the model.</summary>
public sealed record ConvertedCharacter(ModelPage Page, TextureEntry Textures);
