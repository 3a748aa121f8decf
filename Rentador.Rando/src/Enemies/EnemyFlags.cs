using Rentador.Formats;
using Rentador.Formats.Script;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Rentador.Rando.Enemies
{
    /// <summary>
    /// Which enemy flags are taken, for the flagset.
    /// </summary>
    public sealed class EnemyFlags
    {
        /// <summary>
        /// HideIfDead writes this opcode, and ByEnemy matches it as a gate.
        /// </summary>
        public const byte SetCkEnemy = 0x22;
        public const byte CkDeath = 0x0D;

        /// <summary>Set 5 (act flags), group 3.</summary>
        private const byte Set = 5;
        private const byte Group = 3;

        /// <summary>The flag range an enemy's flag can occupy.</summary>
        public const int Count = 512;

        /// <summary>
        /// Flags something uses: an enemy's death flag or a story flag.
        /// </summary>
        public required IReadOnlySet<int> Used { get; init; }

        /// <summary>
        /// Story flags. These are the dangerous ones: a boss, or a one-time encounter.
        /// </summary>
        public required IReadOnlySet<int> Story { get; init; }

        /// <summary>
        /// Weak keys drop a result together with its archive. When GetValue races, only the stored
        /// Lazy is evaluated, so Read runs at most once per archive.
        /// </summary>
        private static readonly ConditionalWeakTable<RoomArchive, Lazy<EnemyFlags>> Cache = new();

        /// <summary>
        /// Later edits to this archive's scripts are not seen, because the result is computed once
        /// and then reused.
        /// </summary>
        public static EnemyFlags Of(RoomArchive archive) =>
            Cache.GetValue(archive, a => new Lazy<EnemyFlags>(() => Read(a))).Value;

        private static EnemyFlags Read(RoomArchive archive)
        {
            // Flag 349 is always taken.
            var used = new HashSet<int> { 349 };
            // Flag 349 is also put in Story, so it is treated like a boss or one-time flag.
            var story = new HashSet<int> { 349 };
            foreach (var room in EnemyScan.Of(archive).Values)
            {
                used.UnionWith(room.DeathFlags);
                // Story flags count as used too, so Used always contains all of Story.
                used.UnionWith(room.StoryFlags);
                story.UnionWith(room.StoryFlags);
            }
            // These sets are shared by every caller of Of for this archive.
            return new EnemyFlags { Used = used, Story = story };
        }

        /// <summary>
        /// The flag a single-enemy room's capsule tests, per enemy type.
        ///
        /// A type is included only when every capsule that could be its gate tests the same flag.
        /// Anything else is not a single-enemy room, and the gate must be left alone.
        /// </summary>
        public static Dictionary<int, int> ByEnemy(IEnumerable<CvOpcode> opcodes) =>
            opcodes
            .Where(o => o.Opcode == SetCkEnemy && o.Length >= 4)
            .Select(o => (Type: (int)o.Bytes.Span[1],
                          Flag: (o.Bytes.Span[2] | o.Bytes.Span[3] << 8) & 0x1FF))
            .GroupBy(x => x.Type)
            .Where(g => g.Select(x => x.Flag).Distinct().Count() == 1)
            .ToDictionary(g => g.Key, g => g.First().Flag);

        /// <summary>
        /// <c>set_ck_enemy(enemy, flag)</c>: hide the actor if the flag is set. 4 bytes.
        /// </summary>
        public static byte[] HideIfDead(int enemy, int flag) =>
            [SetCkEnemy, (byte)enemy, (byte)flag, (byte)(flag >> 8)];

        /// <summary>
        /// <c>ck_death(enemy, flag)</c>: set the flag when the actor dies. 4 bytes.
        /// </summary>
        public static byte[] MarkDeath(int enemy, int flag) =>
            [CkDeath, (byte)enemy, (byte)flag, (byte)(flag >> 8)];

        /// <summary>
        /// Sets a flag (<see cref="Set"/>, group 3). 6 bytes.
        /// </summary>
        public static byte[] MarkDead(int flag) => [Set, Group, (byte)flag, (byte)(flag >> 8), 0, 0];
    }
}
