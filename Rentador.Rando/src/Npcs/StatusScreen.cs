using Rentador.Formats.Models;
using Rentador.Rando.Title;

namespace Rentador.Rando.Npcs;

/// <summary>
/// The players' portraits on the status screen: entry 145 of each status archive is a texture
/// entry whose picture 0 is Claire's and picture 1 Chris's. A library look puts its face.png there,
/// with the look's name along the bottom.
/// </summary>
public static class StatusScreen
{
    /// <summary>The status archives of the install, one a disc; each gets the same new entry 145.</summary>
    public static IEnumerable<string> Archives { get; } = ["STATUS1.AFS", "STATUS2.AFS"];

    /// <summary>The global index of Claire's new portrait; Chris's is the next.</summary>
    private const uint GlobalIndex = 0x03B0_0010;

    /// <summary>The name the portrait shows: a look's nickname, the part before its first dot, in capitals.</summary>
    public static string NameOf(string look)
    {
        var dot = look.IndexOf('.');
        return (dot > 0 ? look[..dot] : look).ToUpperInvariant();
    }

    /// <summary>Entry 145 with the portraits of <paramref name="looks"/> (key 0 Claire, 1 Chris) redrawn
    /// from their faces, each at the size and kind of the picture it replaces; the rest kept.</summary>
    public static byte[] Make(byte[] entry145, IReadOnlyDictionary<int, StatusLook> looks)
    {
        var pictures = TextureEntry.Read(entry145).Pictures.ToList();
        foreach (var (key, look) in looks)
            pictures[key] = Picture.Make(pictures[key], GlobalIndex + (uint)key, look.Face, look.Name);
        return TextureEntry.FromPictures(pictures).ToBytes();
    }
}
