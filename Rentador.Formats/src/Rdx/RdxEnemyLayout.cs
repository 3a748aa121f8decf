/*
 * Walks a room's model pages in a fixed order: the room at page 0, then one page per enemy with a
 * model, one per object from index 4 on, and one per item. It counts the texture groups each part
 * adds in that same order, and effects are counted last. IsConsistent compares these counts with
 * the texture groups and motion entries actually read.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;

namespace Rentador.Formats.Rdx;

/// <summary>
/// How the model and motion pages of a room pair with its enemies and objects, and therefore
/// where every enemy, object and item texture lands in the texture list.
/// </summary>
public sealed class RdxEnemyLayout
{
    private const uint MaskMagic = 0x4B53414Du; // "MASK"
    private const uint SkinMagic = 0x4E494B53u; // "SKIN"

    public required IReadOnlyList<RdxEnemyAssets> Enemies { get; init; }
    public required ReadOnlyMemory<byte>[] ModelPages { get; init; }
    public required ReadOnlyMemory<byte>[] MotionEntries { get; init; }
    public required ReadOnlyMemory<byte>[] TextureGroups { get; init; }

    public required int EnemyModelPages { get; init; }
    public required int RoomTextures { get; init; }
    public required int EnemyTextures { get; init; }
    public required int OtherTextures { get; init; }
    public required int ItemTextureStart { get; init; }
    public required int ItemTextures { get; init; }
    public required IReadOnlyList<(int Page, bool HasTextures)> ItemModels { get; init; }

    /// <summary>
    /// Holds only when the counted groups exactly fill the texture list and, if any enemy has a
    /// model, motion entries number at least those enemies plus three.
    /// </summary>
    public bool IsConsistent =>
        TextureGroups.Length == RoomTextures + EnemyTextures + OtherTextures
        && (Enemies.Count(e => e.HasModel) == 0 || MotionEntries.Length >= Enemies.Count(e => e.HasModel) + 3);

    public static RdxEnemyLayout Read(RdxFile file)
    {
        ReadOnlyMemory<byte>[] model = file.Models.Pages;
        ReadOnlyMemory<byte>[] motion = file.Motions.Pages;
        ReadOnlyMemory<byte>[] textures = file.Textures.Groups;
        RdxEnemy[] enemies = [.. file.Enemies];

        // A textured page 0 owns group 0, so enemy ids start at 1; otherwise they start at 0.
        int roomTextures = model.Length > 0 && ModelHasTextures(model[0].Span, 0) ? 1 : 0;
        int groupOffset = roomTextures;

        HashSet<int> registered = [];
        List<RdxEnemyAssets> assets = [];
        // Counters advance even past the ends of the arrays, where enemy lookups yield empty
        // memory and texture checks yield false, so later sections keep their page positions.
        int modelPage = 1, motionEntry = 0;

        for (int i = 0; i < enemies.Length; i++)
        {
            RdxEnemy entry = enemies[i];
            if ((entry.Header & 1) == 0) // "floating" enemies bring no model of their own
            {
                assets.Add(new RdxEnemyAssets(i, entry, default, default, []));
                continue;
            }

            ReadOnlyMemory<byte> enemyModel = modelPage < model.Length ? model[modelPage] : default;
            modelPage++;
            ReadOnlyMemory<byte> enemyMotion = motionEntry < motion.Length ? motion[motionEntry] : default;
            motionEntry++;

            List<int> ids = [];
            int chunk = -1;
            foreach (bool hasTextures in ModelChunks(enemyModel.Span))
            {
                if (!hasTextures) continue;
                chunk++;
                // Only textured chunks are numbered, and a key seen before adds no id. With a room
                // group, two enemies of the same type and version with two textured chunks each
                // get ids 1 and 2, and none.
                if (registered.Add(TextureKey(entry.Type, (entry.Variant >> 8) & 0xff, chunk)))
                    ids.Add(groupOffset++);
            }

            assets.Add(new RdxEnemyAssets(i, entry, enemyModel, enemyMotion, ids));
        }

        int enemyModelPages = modelPage - 1;
        int enemyTextures = groupOffset - roomTextures;

        int otherTextures = 0;
        ReadOnlySpan<RdxObject> objects = file.Objects;
        HashSet<int> knownObjects = [];
        // Each object consumes one model page whether or not it adds a group, and a textured
        // object adds one group per distinct low word of Flags1.
        for (int o = 4; o < objects.Length; o++)
        {
            if (modelPage < model.Length && ObjectHasTextures(model[modelPage].Span)
                && knownObjects.Add(objects[o].Flags1 & 0xffff))
                otherTextures++;
            modelPage++;
        }

        int itemsStart = roomTextures + enemyTextures + otherTextures;

        ReadOnlySpan<RdxItem> items = file.Items;
        HashSet<int> knownItems = [];
        List<(int Page, bool HasTextures)> itemModels = [];
        for (int i = 0; i < items.Length; i++)
        {
            bool hasTextures = modelPage < model.Length && ModelHasTextures(model[modelPage].Span, 0);
            itemModels.Add((modelPage, hasTextures));
            if (hasTextures && knownItems.Add(items[i].ItemId)) otherTextures++;
            modelPage++;
        }
        int itemTextures = roomTextures + enemyTextures + otherTextures - itemsStart;

        HashSet<int> knownEffects = [];
        foreach (RdxEffect effect in file.Effects)
        {
            int mode = effect.Flags1 & 0xffff;
            // Effects take no model page; modes 30 to 99 and 400 up each add one group per
            // distinct mode.
            if (((mode >= 30 && mode < 100) || mode >= 400) && knownEffects.Add(mode)) otherTextures++;
        }

        return new RdxEnemyLayout
        {
            Enemies = assets,
            ModelPages = model,
            MotionEntries = motion,
            TextureGroups = textures,
            EnemyModelPages = enemyModelPages,
            RoomTextures = roomTextures,
            EnemyTextures = enemyTextures,
            OtherTextures = otherTextures,
            ItemTextureStart = itemsStart,
            ItemTextures = itemTextures,
            ItemModels = itemModels,
        };
    }

    // Enemy type, model version and chunk together key the chunk textures, so the duplicates
    // of one model share one group of texture ids.
    public static int TextureKey(int type, int modelVersion, int chunk) => (type * 16 + modelVersion) * 16 + chunk;

    /// <summary>
    /// Whether each chunk of a model page carries a texture table. MASK and SKIN chunks are skipped.
    /// </summary>
    public static IEnumerable<bool> ModelChunks(ReadOnlySpan<byte> page)
    {
        var textured = new List<bool>();
        int at = 0;
        // A page is a run of little-endian sizes, each followed by that many bytes; uint.MaxValue
        // ends the run, and a zero size is skipped.
        while (at + 4 <= page.Length)
        {
            uint size = BinaryPrimitives.ReadUInt32LittleEndian(page[at..]);
            if (size == uint.MaxValue) break;
            at += 4;
            if (size == 0) continue;

            // A chunk counts as a model unless it starts with the MASK or SKIN tag; a size running
            // past the page ends the walk after that entry is added.
            bool isModel = at + 4 > page.Length
                || BinaryPrimitives.ReadUInt32LittleEndian(page[at..]) is not (MaskMagic or SkinMagic);
            if (isModel) textured.Add(ModelHasTextures(page, at));
            if (size > (uint)(page.Length - at)) break;
            at += (int)size;
        }
        return textured;
    }

    // Objects are either a bare model or a model behind a size.
    private static bool ObjectHasTextures(ReadOnlySpan<byte> page)
    {
        if (page.Length < 16) return false;
        if (page[0] == 'M' && page[1] == 'D' && page[2] == 'L') return ModelHasTextures(page, 0);

        // Otherwise the first int32 is a size and the model starts eight bytes past it, e.g. at
        // 0x28 for a size of 0x20.
        int size = BinaryPrimitives.ReadInt32LittleEndian(page);
        return ModelHasTextures(page, size + 0x8);
    }

    /// <summary>
    /// An int32 of -1 eight bytes into the model marks no texture table; a model whose first twelve
    /// bytes don't fit counts as untextured.
    /// </summary>
    private static bool ModelHasTextures(ReadOnlySpan<byte> data, int at) =>
        at >= 0 && at <= data.Length - 12 && BinaryPrimitives.ReadInt32LittleEndian(data[(at + 8)..]) != -1;
}
