using Rentador.Formats;
using Rentador.Formats.Rdx;
using Rentador.Rando.Doors;
using Rentador.Rando.Enemies;
using Rentador.Rando.Items;
using Rentador.Rando.Music;
using Rentador.Rando.Npcs;

namespace Rentador.Rando;

/// <summary>
/// Everything one seed decided, as <see cref="Generator.Generate"/> leaves it for
/// <see cref="Generator.WriteMod"/>, the spoiler and <see cref="SeedCheck"/>. Null parts were not drawn.
/// </summary>
public sealed record GenerationResult
{
    /// <summary>The settings the seed ran with (random doors force random items on).</summary>
    public required RandoSettings Settings { get; init; }
    /// <summary>The rooms of RDX_LNK.AFS that changed.</summary>
    public required IReadOnlyDictionary<RoomId, RdxFile> ChangedRooms { get; init; }
    public ItemPlacementResult? Items { get; init; }
    public DoorPlan? Doors { get; init; }
    /// <summary>How many door layouts were drawn, 0 without random doors.</summary>
    public int DoorAttempts { get; init; }
    public IReadOnlyList<EnemyRoomChange> Enemies { get; init; } = [];
    /// <summary>Rooms left with no enemies.</summary>
    public IReadOnlyList<RoomId> EnemiesCleared { get; init; } = [];
    /// <summary>How many new enemies share a death flag with another room's.</summary>
    public int SharedEnemyFlags { get; init; }
    public IReadOnlyList<MusicSwap> Music { get; init; } = [];
    /// <summary>Chosen music games the library has no tracks of.</summary>
    public IReadOnlyList<string> MissingMusicGames { get; init; } = [];
    /// <summary>The loudness imported tracks are matched to.</summary>
    public double MusicTargetRms { get; init; }
    public LibraryTrack? TitleCall { get; init; }
    /// <summary>The library's title background (a PNG), see <see cref="Title.TitleScreen.FindBackground"/>.</summary>
    public byte[]? TitleBackground { get; init; }
    public NpcResult? Npcs { get; init; }
    /// <summary>rando_doors.txt, graph.dot and graph.dgml; null where nothing was drawn.</summary>
    public string? DoorTable { get; init; }
    public string? GraphDot { get; init; }
    public string? GraphDgml { get; init; }
    public IReadOnlyList<RoomPatch> Patches { get; init; } = [];
    public IReadOnlyList<StoryFlagChange> StoryFlags { get; init; } = [];
    /// <summary>Item type to amount, written as rando.ini's pickup_amounts.</summary>
    public IReadOnlyDictionary<int, int> PickupAmounts { get; init; } = new Dictionary<int, int>();
    public IReadOnlyList<StartInventory> StartInventories { get; init; } = [];
    public string Spoiler { get; init; } = "";
}
