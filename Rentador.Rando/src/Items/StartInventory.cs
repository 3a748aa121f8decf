using Rentador.Rando.Data;

namespace Rentador.Rando.Items;

/// <summary>The hero's starting items: weapons plus a couple of consumables, capped at 8 bag slots.</summary>
public sealed record StartInventory(string Character, IReadOnlyList<InventoryItem> Items)
{
    public const int Slots = 8;   // the bag holds at most 8 slots

    /// <summary>Weapon type ids among the start items.</summary>
    public IEnumerable<int> Weapons(ItemCatalog items) => Items
        .Where(i => items.Get(i.Type)?.WeaponKind is "sidearm" or "primary" or "powerful")
        .Select(i => i.Type);

    public static StartInventory Make(string character, ItemCatalog items, RandoSettings settings, Rng rng)
    {
        var list = new List<InventoryItem>();
        int used = 0;
        bool Add(int type, int count)
        {
            int slots = items.Get(type)?.Slots ?? 1;     // an unknown type takes one slot
            if (used + slots > Slots) return false;      // bag is full / too few slots left for one this big
            if (count <= 0) return false;
            // Inserting at the count of two-slot items already held places a new one after them,
            // so two-slot items stay first and in pick order.
            if (slots == 2)                              // keep two-slot items at the front
                list.Insert(list.Count(i => (items.Get(i.Type)?.Slots ?? 1) == 2), new InventoryItem(type, count));
            else
                list.Add(new InventoryItem(type, count));
            used += slots;
            return true;
        }

        // weapons allowed by the custom item settings
        var allowed = settings.RandomItems && settings.ItemMode == ItemMode.Custom
                      && settings.Weapons.Length > 0 ? settings.Weapons : null;   // the allow-list
        // An empty allow-list, or any non-custom mode, allows every weapon.
        var weapons = items.Items.Where(i => i.WeaponKind is "sidearm" or "primary" or "powerful")
            .Where(i => allowed == null || allowed.Contains(i.Id)).ToList();
        var chosen = new List<ItemInfo>();
        foreach (WeaponChoice choice in new[] { settings.StartWeapon1, settings.StartWeapon2 })
        {
            var pick = choice == WeaponChoice.Random
                ? rng.NextOf(new[] { WeaponChoice.None, WeaponChoice.Sidearm, WeaponChoice.Primary, WeaponChoice.Powerful })
                : choice;
            if (pick == WeaponChoice.None) continue;
            // The enum name, lowercased, must equal the catalog's WeaponKind strings, so renaming
            // a WeaponChoice member stops it matching any weapon.
            string kind = pick.ToString().ToLowerInvariant();
            var pool = weapons.Where(w => w.WeaponKind == kind && !chosen.Contains(w)).ToList();   // never the same weapon twice
            if (pool.Count > 0) chosen.Add(rng.NextOf(pool));
        }
        // Ammo is rolled only when the weapon itself fit in the bag.
        foreach (var w in chosen)
        {
            // the weapon itself, then a 75% chance to also carry ammo that fits it
            if (Add(w.Id, Math.Max(1, w.MaxPickup)) && w.Ammo.Length > 0 && rng.NextProbability(75))
            {
                var ammo = items.Get(rng.NextOf(w.Ammo));
                // AmmoQuantity scales MaxPickup in eighths: MaxPickup 30 at 4 gives 15, so the
                // roll's bound is min(30, 100). The floor of 1 covers a scale that rounds to 0.
                int count = Math.Max(1, (int)(ammo.MaxPickup * (settings.AmmoQuantity / 8d)));
                Add(ammo.Id, rng.Next(1, Math.Min(count * 2, 100) + 1));
            }
        }
        // one weighted extra item
        Add(rng.NextWeighted([(21, 0.6), (25, 0.25), (20, 0.15)]), 1);
        return new StartInventory(character, list);
    }
}
