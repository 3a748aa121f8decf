using Rentador.Formats;

namespace Rentador.Rando.Npcs;

/// <summary>
/// State of the per-NPC randomizer: the chosen look for every character, the rooms changed by
/// look changes versus kept, the voice-sound swap table and the player replacement data.
/// </summary>
public sealed record NpcResult(
    IReadOnlyDictionary<string, string> Looks,
    IReadOnlyList<RoomId> ChangedRooms,
    IReadOnlyList<RoomId> KeptRooms,
    IReadOnlyList<VoiceSwap> Voices)
{
    /// <summary>
    /// Defaults are empty rather than null, so omitted parts read as empty.
    /// </summary>
    public IReadOnlyList<string> MissingCharacters { get; init; } = Array.Empty<string>();
    public IReadOnlyDictionary<int, byte[]> PlayerFiles { get; init; } = new Dictionary<int, byte[]>();
    public IReadOnlyDictionary<int, StatusLook> StatusLooks { get; init; } = new Dictionary<int, StatusLook>();
    public IReadOnlyDictionary<ushort, IReadOnlyDictionary<int, (byte[], string)>> PlayerSounds { get; init; } =
        new Dictionary<ushort, IReadOnlyDictionary<int, (byte[], string)>>();

    /// <summary>
    /// Looks without a dot are returned unchanged; dotted ones get their name from the library.
    /// </summary>
    public static string LookName(string look) => !IsBioRand(look) ? look : CharacterLibrary.DisplayName(look);
    /// <summary>
    /// A look containing any dot counts as BioRand.
    /// </summary>
    public static bool IsBioRand(string look) => look.Contains('.');
};
