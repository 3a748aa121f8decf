/*
 * A library entry whose display name CharacterLibrary derives from its Id.
 */
namespace Rentador.Rando.Npcs;

public sealed record LibraryCharacter(string Id, string Source, string Entry)
{
    public string Name => CharacterLibrary.DisplayName(Id);
}
