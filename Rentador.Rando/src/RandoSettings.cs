using System.Collections.Generic;

namespace Rentador.Rando;

/// <summary>
/// Every configurable randomizer option, as settings.json holds them.
/// <see cref="Seed"/> is the stream key; everything else shapes the
/// output for that key.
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
    /// Weapon ids allowed into the drop pool and the start inventory;
    /// empty allows every weapon.
    /// </summary>
    public int[] Weapons { get; init; } = System.Array.Empty<int>();

    public bool RandomInventory { get; init; }
    public WeaponChoice StartWeapon1 { get; init; } = WeaponChoice.Sidearm;
    public WeaponChoice StartWeapon2 { get; init; } = WeaponChoice.Random;
    public bool StartSidePack { get; init; }

    public bool RandomEnemies { get; init; }
    /// <summary>0 (easiest) .. 3 (hardest): which row of weights the enemy kinds are drawn by.</summary>
    public int EnemyDifficulty { get; init; } = 1;
    /// <summary>Enemy kind name -> ratio, 0 to 7, in place of the difficulty weights. Ratios of 0 never spawn.</summary>
    public Dictionary<string, int> EnemyRatios { get; init; } = new();
    public bool RandomEnemyPlacements { get; init; } = true;
    /// <summary>A room given new places gets from 1 up to 2 × (this + 1) - 1 enemies, within the kind's limit.</summary>
    public int EnemyQuantity { get; init; } = 2;
    /// <summary>Sevenths of the rooms with spots that get enemies placed anew; the others are cleared.</summary>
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
    /// <summary>Library character ids the NPCs' looks may come from; empty shuffles the stock looks.</summary>
    public string[] NpcCharacters { get; init; } = System.Array.Empty<string>();

    public bool RandomPlayers { get; init; }
    /// <summary>Library character id for Claire's look; empty draws one from the library.</summary>
    public string ClaireLook { get; init; } = "";
    /// <summary>Library character id for Chris's look; empty draws one from the library.</summary>
    public string ChrisLook { get; init; } = "";

    public bool RandomTitleCall { get; init; } = true;
    public bool NoNosferatuPoison { get; init; }

    public bool RandomDoors { get; init; }
    public int DoorSegments { get; init; } = 4;
    public int DoorSegmentSize { get; init; } = 8;
    public Character DoorCharacter { get; init; } = Character.Claire;
}
