namespace Rentador.Formats;

/// <summary>The game's install folder, where its archives (RDX_LNK.AFS, BGM1.AFS, ...) are.</summary>
public sealed class GameData(string directory)
{
    public string Directory { get; } = directory;
}
