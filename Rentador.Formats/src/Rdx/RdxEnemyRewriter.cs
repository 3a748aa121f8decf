using System.Buffers.Binary;

namespace Rentador.Formats.Rdx;

/// <summary>
/// Puts other enemies in a room, and rebuilds the room's enemy entries,
/// model pages, motion data and textures around them.
/// </summary>
public static class RdxEnemyRewriter
{
    public static RdxFile Replace(
        RdxFile room, IReadOnlyDictionary<int, RdxEnemyDonor> replacements)
    {
        IReadOnlyList<RdxEnemySlot> slots = room.Enemies.ToArray()
            .Select((_, i) => new RdxEnemySlot(
                i, replacements.GetValueOrDefault(i))).ToList();
        return Rebuild(room, slots);
    }

    /// <summary>
    /// Lays the room's enemies out in the order given.
    /// </summary>
    /// <remarks>
    /// Kept enemies must stay in their order, once each; a new one needs a
    /// donor and a position. The model pages become the room's first page,
    /// then one per enemy, then the pages after the enemies'. Textures come
    /// from each enemy's donor, or else from what the room already had for
    /// that kind, model version and chunk; two enemies that need different
    /// textures in one slot make the rebuild fail.
    /// </remarks>
    public static RdxFile Rebuild(RdxFile room, IReadOnlyList<RdxEnemySlot> slots)
    {
        RdxEnemyLayout layout = RdxEnemyLayout.Read(room);
        if (!layout.IsConsistent || layout.Enemies.Any(e => !e.HasModel))
        {
            throw new InvalidDataException(
                $"The room's enemy data is not understood (textures {layout.RoomTextures}+" +
                $"{layout.EnemyTextures}+{layout.OtherTextures}/" +
                $"{layout.TextureGroups.Length}, motions {layout.MotionEntries.Length}).");
        }

        IReadOnlyList<RdxEnemyAssets> old = layout.Enemies;
        if (slots.Any(s => s.From is null && (s.Donor is null || s.Position is null)))
            throw new ArgumentException("A new enemy needs a donor and a position.", nameof(slots));
        List<int> kept = slots.Where(s => s.From is { }).Select(s => s.From.Value).ToList();
        // Together these three checks require kept indexes to be strictly increasing and within
        // the room's enemies. A slot may only drop or insert enemies, never reorder or repeat
        // them.
        if (kept.Distinct().Count() != kept.Count ||
            kept.Any(i => i < 0 || i >= old.Count) ||
            !kept.SequenceEqual(kept.Order()))
        {
            throw new ArgumentException(
                "The room's enemies must keep their order, once each.", nameof(slots));
        }

        float[] floors = Floors(room);

        // The enemy entries, one per slot.
        var entries = new List<RdxEnemy>();
        foreach (RdxEnemySlot s in slots)
        {
            // Any fields the slot does not fix stay as they are.
            RdxEnemy e = s.From is { } i ? old[i].Entry : new RdxEnemy { Header = 1 };
            if (s.Donor is { } d)
            {
                // The donor's kind, model version, effect and parameter.
                e.Type = (short)d.Type;
                e.Variant = (short)((e.Variant & 0xff) | d.ModelVersion << 8);
                e.Effect = d.Effect;
                e.Index = (short)((e.Index & 0xff) | d.Prm1 << 8);
            }

            if (s.Position is { } p)
            {
                // The floor slot goes with the new place.
                e.Position = p;
                e.Variant = (short)((e.Variant & ~0xff) | FloorOf(floors, p.Y) & 0xff);
            }

            if (s.Direction is { } turn) e.Rotation = new RdxVector32(0, turn, 0);
            e.Index = (short)((e.Index & ~0xff) | entries.Count);
            entries.Add(e);
        }

        // The model pages: the room's first page, then each enemy's model --
        // its donor's, or its own -- then the pages after the enemies'.
        var models = new List<ReadOnlyMemory<byte>> { layout.ModelPages[0] };
        models.AddRange(slots.Select(s => s.Donor?.Model ?? old[s.From!.Value].Model));
        // Every old enemy page is skipped, however many there were, so no old enemy model survives
        // unless a slot names it.
        models.AddRange(layout.ModelPages.Skip(1 + layout.EnemyModelPages));

        // A kept enemy keeps its motion data unless its kind was touched; each
        // touched kind gets one motion block, at its first enemy, taken from a
        // room enemy of that kind or else from a donor of it.
        ReadOnlyMemory<byte>[] motions = slots.Select(s => s.From is { } i ? old[i].Motion : default).ToArray();
        // The touched kinds are every donor's kind, the kind each donor replaced, and the kind of
        // every old enemy whose Index is not among the kept ones.
        var touched = new HashSet<int>(slots.Where(s => s.Donor is { })
            .SelectMany(s => s.From is { } i
                ? new[] { old[i].Type, s.Donor!.Type }
                : new[] { s.Donor!.Type })
            .Concat(old.Where(e => !kept.Contains(e.Index)).Select(e => e.Type)));
        for (int i = 0; i < entries.Count; i++)
        {
            // An enemy whose kind, now or before, was touched.
            if (touched.Contains(entries[i].Type) ||
                (slots[i].From is { } j && touched.Contains(old[j].Type)))
            {
                // Cleared so that each touched kind ends up with one motion block only, placed at
                // its first enemy below.
                motions[i] = default;
            }
        }

        foreach (int type in touched)
        {
            // The room's own motion for the kind wins over a donor's. If neither exists, the block
            // stays empty.
            ReadOnlyMemory<byte> keep = old.Where(e => e.Type == type && e.Motion.Length > 0)
                .Select(e => e.Motion).FirstOrDefault();
            if (keep.Length == 0)
                keep = slots.Where(s => s.Donor?.Type == type).Select(s => s.Donor!.Motion).FirstOrDefault();
            int first = entries.FindIndex(e => e.Type == type);
            // A kind no entry has any more matches nothing here, so its motion is dropped.
            if (first >= 0) motions[first] = keep;
        }

        // The motion entries after the enemies' own stay as they are.
        List<ReadOnlyMemory<byte>> laterMotions = layout.MotionEntries.Skip(old.Count).ToList();
        // A room with no enemies and nothing after them gets three empty entries.
        if (old.Count == 0 && laterMotions.Count == 0) laterMotions.AddRange(new ReadOnlyMemory<byte>[3]);

        // The textures the room's enemies have now, by kind, model version and
        // chunk, taken in order after the room's own.
        var textureBy = new Dictionary<int, ReadOnlyMemory<byte>>();
        int nextGroup = layout.RoomTextures;
        var filled = new HashSet<int>();
        // Each key gets one group, taken in order after the room's own textures. This walk has to
        // visit enemies and chunks in the same order the room stored them. Enemies sharing a key
        // share a group.
        foreach (RdxEnemyAssets enemy in old)
        {
            var ordinal = -1;
            foreach (var present in RdxEnemyLayout.ModelChunks(enemy.Model.Span))
            {
                if (!present) continue;
                ordinal++;
                int key = RdxEnemyLayout.TextureKey(enemy.Type, enemy.ModelVersion, ordinal);
                if (filled.Add(key)) textureBy[key] = layout.TextureGroups[nextGroup++];
            }
        }

        var textures = layout.TextureGroups.Take(layout.RoomTextures).ToList();
        var used = new Dictionary<int, (int Type, int Version, int Ordinal)>();
        for (var i = 0; i < entries.Count; i++)
        {
            int type = entries[i].Type;
            int version = entries[i].Variant >> 8 & 0xff;
            RdxEnemyDonor? from = slots[i].Donor;
            var ordinal = -1;
            foreach (bool present in RdxEnemyLayout.ModelChunks(models[1 + i].Span))
            {
                if (!present) continue;
                ordinal++;
                int key = RdxEnemyLayout.TextureKey(type, version, ordinal);
                // A key seen again for the same kind, version and chunk reuses the group already
                // added. A different triple on the same key is a conflict.
                if (used.TryGetValue(key, out (int Type, int Version, int Ordinal) other))
                {
                    if (other != (type, version, ordinal))
                        throw new ConflictException(
                            $"enemy {i} (type {type} version {version}) shares a texture " +
                            $"slot with type {other.Type} version {other.Version}");
                    continue;
                }

                used[key] = (type, version, ordinal);
                // A donor's textures are indexed by present-chunk ordinal, not by chunk position.
                // They win over what the room held.
                if (from is not null) textures.Add(from.Textures[ordinal]);
                else if (textureBy.TryGetValue(key, out ReadOnlyMemory<byte> t)) textures.Add(t);
                else throw new ConflictException($"enemy {i}: no texture for slot {key}");
            }
        }

        textures.AddRange(layout.TextureGroups.Skip(layout.RoomTextures + layout.EnemyTextures));

        RdxFile.Builder b = room.ToBuilder();
        b.Enemies = entries;
        b.Models = RdxPageList.FromPages(room.Models.BaseOffset, models, 64);
        b.Motions = RdxPageList.FromPages(room.Motions.BaseOffset, [.. motions, .. laterMotions], 4);
        b.Textures = RdxTextureList.FromGroups(
            room.Textures.BaseOffset, textures, room.Textures.HeaderSize, 64);
        return b.ToFile();
    }

    /// <summary>The floor heights of a room: 32 floats read 32 bytes into the
    /// block after the counts. Zeros where that block is shorter than 160 bytes.</summary>
    public static float[] Floors(RdxFile room)
    {
        ReadOnlySpan<byte> after = room.AfterCounts.Span;
        // 160 bytes is the 32-byte offset plus 32 four-byte floats.
        return after.Length >= 160
            ? System.Runtime.InteropServices.MemoryMarshal.Cast<byte, float>(after.Slice(32, 128)).ToArray()
            : new float[32];
    }

    /// <summary>The floor a place is on: the last slot whose height is set and
    /// at or below it (slot two counts even when zero), counted from slot two;
    /// a place below them all is on floor zero.</summary>
    public static int FloorOf(float[] floors, float y)
    {
        // With floors[5] = 3.5, other slots zero and y = 4, best is 5 and the floor is 3. If y is
        // below floors[2] and every other slot is zero, best stays 2 and the floor is 0.
        var best = 2;
        // Slot 31 is never checked.
        for (var i = 2; i < 31; i++)
        {
            if ((floors[i] != 0f && y >= floors[i]) || (i == 2 && y >= floors[i])) best = i;
        }

        return best - 2;
    }

    /// <summary>Thrown when two enemies need different textures in one slot,
    /// or an enemy's texture cannot be found.</summary>
    public sealed class ConflictException(string message) : Exception(message);
}
