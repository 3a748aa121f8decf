/*
 * Reorders a patched room's item texture groups to match its current items. Each distinct original
 * id of a textured item model gets a slot from ItemTextureStart in first-seen order, and the slot
 * found at each current ItemId's first appearance gives the new order. A consecutive order returns
 * the file as it is; otherwise the groups outside the item block are kept and the file is rebuilt.
 */
namespace Rentador.Formats.Rdx;

public static class RdxItemTextures
{
    public static RdxFile Fix(RdxFile patched, IReadOnlyList<int> originalIds)
    {
        var layout = RdxEnemyLayout.Read(patched); var items = patched.Items; if (items.Length != originalIds.Count || layout.ItemModels.Count != originalIds.Count) { throw new InvalidDataException("The item tables differ in size."); }
        var ids = new int[originalIds.Count]; var remap = new Dictionary<int, int>(); var next = layout.ItemTextureStart;
        for (var i = 0; i < originalIds.Count; i++) { ids[i] = -1; if (layout.ItemModels[i].HasTextures) { if (!remap.TryGetValue(originalIds[i], out var id)) { remap[originalIds[i]] = id = next++; } ids[i] = id; } }
        var count = next - layout.ItemTextureStart; var expected = new List<int>(); var seen = new HashSet<int>();
        // Example: with start 10, original ids 7, 9, 7 get slots 10, 11, 10; current ids 4, 8, 6
        // give the order 10, 11, 10, so group 10 is used twice.
        for (var i = 0; i < items.Length; i++) { if (layout.ItemModels[i].HasTextures && seen.Add(items[i].ItemId)) { expected.Add(ids[i]); } }
        if (expected.SequenceEqual(Enumerable.Range(layout.ItemTextureStart, count))) { return patched; }
        var old = patched.Textures; var groups = old.Groups; var replacement = groups.Take(layout.ItemTextureStart).ToList(); replacement.AddRange(expected.Select(i => groups[i])); replacement.AddRange(groups.Skip(layout.ItemTextureStart + count));
        var builder = patched.ToBuilder(); builder.Textures = RdxTextureList.FromGroups(old.BaseOffset, replacement, old.HeaderSize, 64); return builder.ToFile();
    }
}
