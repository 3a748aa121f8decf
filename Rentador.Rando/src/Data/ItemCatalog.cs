/*
 * Wraps a list of item records with a lookup by id, and describes each item's kinds, slots, ammo
 * and limits. ItemCatalogFile is the JSON shape the list is read from before RandoData builds the
 * catalog.
 */
using System.Text.Json;


namespace Rentador.Rando.Data
{
    public sealed class ItemCatalog
    {
        private readonly Dictionary<int, ItemInfo> _byId;

        public ItemCatalog(IReadOnlyList<ItemInfo> items)
        {
            Items = items;
            // ToDictionary throws on a repeated Id, so every item in the list needs a unique Id.
            _byId = items.ToDictionary(x => x.Id);
        }

        public IReadOnlyList<ItemInfo> Items { get; }

        /// <summary>
        /// An unknown id returns null rather than throwing.
        /// </summary>
        public ItemInfo? Get(int id) => _byId.GetValueOrDefault(id);

        /// <summary>
        /// Unknown ids still get a printable name, for example Item 42 for id 42.
        /// </summary>
        public string NameOf(int id) => Get(id)?.Name ?? $"Item {id}";
    }

    public sealed class ItemInfo
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string Symbol { get; set; } = "";
        public string[] Kinds { get; set; } = Array.Empty<string>();

        public int Slots { get; set; } = 1;

        public int[] Ammo { get; set; } = Array.Empty<int>();

        public int GameMax { get; set; }

        public int GameType { get; set; }

        public int MaxPickup { get; set; }

        public string? WeaponKind { get; set; }

        /// <summary>
        /// Kind matching ignores case, so an item listed with kind Key also makes IsKey true.
        /// </summary>
        public bool Is(string kind) => Kinds.Contains(kind, StringComparer.OrdinalIgnoreCase);
        public bool IsKey => Is("key");
        public bool IsWeapon => Is("weapon");
        public bool IsDocument => Is("document");

        public override string ToString() => $"{Id} {Name}";
    }

    internal sealed class ItemCatalogFile
    {
        public List<ItemInfo> Items { get; set; } = new();
    }
}
