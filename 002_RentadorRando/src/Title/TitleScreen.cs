using System.IO.Compression;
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

    /// <summary>Where a library holds the background: loose in its folder, or inside one of its datapacks.</summary>
    public const string BackgroundPath = "data/title/bg.png";

    /// <summary>The global index the new picture goes by, past the converted characters'.</summary>
    private const uint GlobalIndex = 0x03B0_0000;

    /// <summary>The bytes of the library's background PNG; <see langword="null"/> without a library
    /// or a background. A loose file wins over the datapacks, and an earlier pack (by name) over a later one.</summary>
    public static byte[]? FindBackground(string? libraryDir)
    {
        if (string.IsNullOrEmpty(libraryDir)) return null;
        var loose = Path.Combine(libraryDir, BackgroundPath);
        if (File.Exists(loose)) return File.ReadAllBytes(loose);

        var packs = Path.Combine(libraryDir, "datapacks");
        if (!Directory.Exists(packs)) return null;
        foreach (var pack in Directory.EnumerateFiles(packs, "*.zip").Order(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                using var zip = ZipFile.OpenRead(pack);
                if (zip.GetEntry(BackgroundPath) is not { } entry) continue;
                using var input = entry.Open();
                using var output = new MemoryStream();
                input.CopyTo(output);
                return output.ToArray();
            }
            // A pack that cannot be read is passed over, as the other library readers do.
            catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException) { }
        }
        return null;
    }

    /// <summary>The new ADV.AFS entry 2: its first picture redrawn, at its own size and kind, from the
    /// background with <paramref name="caption"/> on it; the other pictures kept.</summary>
    public static byte[] Make(byte[] advEntry2, byte[] background, string caption)
    {
        var pictures = TextureEntry.Read(advEntry2).Pictures.ToList();
        pictures[0] = Picture.Make(pictures[0], GlobalIndex, background, caption);
        return TextureEntry.FromPictures(pictures).ToBytes();
    }
}
