/*
 * Loads the randomizer's built-in data, covering the room map, enemy positions, items, enemies,
 * music and NPCs, from JSON resources embedded in the assembly. The first call to Load parses all
 * six resources together, and later calls return that same instance. The shared JSON options
 * ignore property-name case, skip comments and allow trailing commas, so the data files can be
 * written loosely.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Rentador.Rando.Data
{
    public sealed class RandoData
    {
        private RandoData(RoomMap map, IReadOnlyList<EnemyPosition> enemyPositions, ItemCatalog items, EnemyCatalog enemies, MusicCatalog music, NpcCatalog npcs)
        {
            Music = music;
            Npcs = npcs;
            Map = map;
            EnemyPositions = enemyPositions;
            Items = items;
            Enemies = enemies;
        }

        internal static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        };

        public RoomMap Map { get; }

        public IReadOnlyList<EnemyPosition> EnemyPositions { get; }

        public ItemCatalog Items { get; }
        public EnemyCatalog Enemies { get; }
        public MusicCatalog Music { get; }
        public NpcCatalog Npcs { get; }

        /// <summary>
        /// The factory runs on first access to Value, and a missing or null resource throws out of
        /// that call instead of producing partial data.
        /// </summary>
        private static readonly Lazy<RandoData> BuiltIn = new(() => new RandoData(
            Load<RoomMap>("data/recv/rdt.json"),
            Load<List<EnemyPosition>>("data/recv/enemy.json"),
            new ItemCatalog(Load<ItemCatalogFile>("data/items.json").Items),
            Load<EnemyCatalog>("data/enemies.json"),
            Load<MusicCatalog>("data/music.json"),
            Load<NpcCatalog>("data/npcs.json")));

        /// <summary>The data compiled into the executable.</summary>
        public static RandoData Load() => BuiltIn.Value;

        public static string ReadResourceText(string name)
        {
            // The name must be the full manifest resource name; an unknown name throws
            // InvalidOperationException instead of returning null.
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)
                ?? throw new InvalidOperationException("Missing built-in data " + name + ".");
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }

        private static T Load<T>(string name)
            => JsonSerializer.Deserialize<T>(ReadResourceText(name), JsonOptions) ?? throw new InvalidDataException(name + " is empty.");
    }
}
