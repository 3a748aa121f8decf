namespace Rentador.Rando.Music;

/// <summary>
/// A track in the user's own music library: one Ogg Vorbis file, found either loose on disk or as an
/// entry in a zip archive.
/// </summary>
/// <param name="Game">The lower-cased game folder the track sits in.</param>
/// <param name="Tag">The lower-cased folder inside the game folder.</param>
/// <param name="Name">The file name without its extension.</param>
/// <param name="Source">The loose file, or the archive holding the track.</param>
/// <param name="Entry">The entry inside <paramref name="Source"/>, or null for a loose file.</param>
public sealed record LibraryTrack(string Game, string Tag, string Name, string Source, string Entry)
{
    /// <summary>A stable key, unique across games and tags.</summary>
    public string Key => $"{Game}/{Tag}/{Name}";

    /// <summary>
    /// Formatting a track prints its key, so logs and lists show it as game/tag/name.
    /// </summary>
    public override string ToString() => Key;
}
