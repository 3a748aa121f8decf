using Rentador.Formats.Models;

namespace Rentador.Rando.Title;

/// <summary>
/// The title picture, ADV.AFS entry 2: a texture entry whose first picture is the title screen.
/// A library may bring its own background for it, which gets the caption drawn along the bottom.
/// </summary>
public static class TitleScreen
{
    /// <summary>What the new title picture says.</summary>
    public const string Caption = "RENTADOR RANDOMIZER";

    /// <summary>Where a library holds the background.</summary>
    private const string BackgroundPath = "data/title/bg.png";

    /// <summary>The global index the new picture goes by, past the converted characters'.</summary>
    private const uint GlobalIndex = 0x03B0_0000;

    /// <summary>The bytes of the library's background PNG; <see langword="null"/> without a library
    /// or a background.</summary>
    public static byte[]? FindBackground(string? libraryDir)
        => string.IsNullOrEmpty(libraryDir) || !File.Exists(Path.Combine(libraryDir, BackgroundPath))
            ? null
            : File.ReadAllBytes(Path.Combine(libraryDir, BackgroundPath));

    /// <summary>The new ADV.AFS entry 2: its first picture redrawn, at its own size and kind, from the
    /// background with <paramref name="caption"/> on it; the other pictures kept.</summary>
    public static byte[] Make(byte[] advEntry2, byte[] background, string caption)
    {
        var pictures = TextureEntry.Read(advEntry2).Pictures.ToList();
        pictures[0] = Picture.Make(pictures[0], GlobalIndex, background, caption);
        return TextureEntry.FromPictures(pictures).ToBytes();
    }
}
