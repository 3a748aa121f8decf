using System.Collections.Generic;

namespace Rentador.Rando;

/// <summary>
/// Every configurable randomizer option. Plain record; the UI in the
/// Site project edits these and the stream generator consumes them.
/// Defaults match the JS reference page. <see cref="Seed"/> is the
/// stream key; everything else shapes the output for that key.
/// </summary>
public sealed record RandoSettings
{
    /// <summary>
    /// Rng.For reinterprets this int as a uint, so every int, negative ones included, is a valid
    /// stream key.
    /// </summary>
    public int Seed { get; init; }

    public bool RandomItems { get; init; } = true;
    public ItemMode ItemMode { get; init; } = ItemMode.Shuffle;
    public bool IncludeChris { get; init; } = true;
    public bool HiddenKeyItems { get; init; }
    public int RatioAmmo { get; init; } = 16;
    public int RatioHealth { get; init; } = 10;
    public int RatioInkRibbons { get; init; } = 3;
    public int RatioGunpowder { get; init; } = 2;
    public int AmmoQuantity { get; init; } = 8;

    /// <summary>
    /// Weapon ids allowed into the drop pool (checkboxes in the UI).
    /// Empty means none chosen; the pool never falls back to "every
    /// weapon" silently &#8212; an empty selection is an error (exception
    /// to the no-fallbacks rule).
    /// </summary>
    public int[] Weapons { get; init; } = System.Array.Empty<int>();

    public bool RandomInventory { get; init; }
    public WeaponChoice StartWeapon1 { get; init; } = WeaponChoice.Sidearm;
    public WeaponChoice StartWeapon2 { get; init; } = WeaponChoice.Random;
    public bool StartSidePack { get; init; }

    public bool RandomEnemies { get; init; }
    /// <summary>1 (easiest) .. 4 (hardest). Maps to engine level 0..3.</summary>
    public int EnemyDifficulty { get; init; } = 1;
    /// <summary>Enemy id -> percent weight. Weights of 0 never spawn.</summary>
    public Dictionary<string, int> EnemyRatios { get; init; } = new();
    public bool RandomEnemyPlacements { get; init; } = true;
    /// <summary>0 removes rotated enemies, 1 keeps them, 2 duplicates them.</summary>
    public int EnemyQuantity { get; init; } = 2;
    /// <summary>0 = no cap; otherwise spawn extra enemies per room up to this.</summary>
    public int EnemyRooms { get; init; } = 5;
    public bool EnemiesInSaveRooms { get; init; }

    public bool RandomMusic { get; init; } = true;
    /// <summary>
    /// Arrays and the dictionary are reference members. Record equality compares them by reference,
    /// not content, and a with-copy shares the same instances, so mutating one copy's array changes
    /// the other's too.
    /// </summary>
    public string[] MusicGames { get; init; } = { "recv" };

    public bool RandomNpcs { get; init; }
    /// <summary>ward, mayor, apple, xrogan; empty means all four.</summary>
    public string[] NpcCharacters { get; init; } = System.Array.Empty<string>();

    public bool RandomPlayers { get; init; }
    /// <summary>recv, a, 1, 2, 5, tles3dv.</summary>
    public string ClaireLook { get; init; } = "";
    /// <summary>re2, 0, 1, 2, 5, 6, tlesmss.</summary>
    public string ChrisLook { get; init; } = "";

    public bool RandomTitleCall { get; init; } = true;
    public bool NoNosferatuPoison { get; init; }

    public bool RandomDoors { get; init; }
    public int DoorSegments { get; init; } = 4;
    public int DoorSegmentSize { get; init; } = 8;
    public Character DoorCharacter { get; init; } = Character.Claire;
}
