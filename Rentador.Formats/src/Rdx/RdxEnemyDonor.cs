using System;
using System.Collections.Generic;
using System.Linq;

namespace Rentador.Formats.Rdx;

/// <summary>
/// An enemy model, its motion and its matching textures, as carried by another room.
/// Textures are in the order their model chunks reference them.
/// </summary>
public sealed record RdxEnemyDonor(RoomId Room, int Index, int Type, int ModelVersion, short Effect, byte Prm1,
    ReadOnlyMemory<byte> Model, ReadOnlyMemory<byte> Motion, IReadOnlyList<ReadOnlyMemory<byte>> Textures)
{
    /// <summary>
    /// The enemy at the given index of a room, with the first motion found among the enemies of its type.
    /// Null when the enemy has no model of its own or its textures are incomplete.
    /// </summary>
    /// <param name="effect">replaces the entry's effect when given</param>
    public static RdxEnemyDonor? From(RoomId room, RdxFile file, int index, short? effect = null)
    {
        RdxEnemyLayout layout = RdxEnemyLayout.Read(file);
        // An index past the enemy list gives null.
        if (index >= layout.Enemies.Count) return null;

        RdxEnemyAssets enemy = layout.Enemies[index];
        int modelTextures = RdxEnemyLayout.ModelChunks(enemy.Model.Span).Count(t => t);
        // A duplicate of an earlier type, version and chunk has fewer ids than textured chunks, so
        // only the first such enemy can donate.
        if (!enemy.HasModel || enemy.Textures.Count != modelTextures) return null;

        // The motion may come from another enemy of the same type.
        ReadOnlyMemory<byte> motion = layout.Enemies
            .Where(x => x.Type == enemy.Type && x.Motion.Length != 0).Select(x => x.Motion).FirstOrDefault();
        if (motion.Length == 0) return null;

        return new RdxEnemyDonor(room, index, enemy.Type, enemy.ModelVersion,
            effect ?? enemy.Entry.Effect, (byte)(enemy.Entry.Index >> 8),
            enemy.Model, motion, [.. enemy.Textures.Select(t => layout.TextureGroups[t])]);
    }
}
