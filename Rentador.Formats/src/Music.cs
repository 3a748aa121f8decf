using System.Collections.Generic;

using Rentador.Formats.Script;

namespace Rentador.Formats;

/// <summary>Music archives, and the requests for them that the scripts contain.</summary>
public static class Music
{
    /// <summary>
    /// Entries no larger than this are placeholders rather than tracks.
    /// </summary>
    public const int PlaceholderSize = 72;

    /// <summary>Reads the ADX header of every track in a disc's music archive, by track index.</summary>
    public static Dictionary<int, AdxInfo> ReadDisc(GameData data, int disc)
    {
        // Disc n's music is in BGMn.AFS, so disc 2 reads BGM2.AFS.
        using var archive = AfsArchive.Open(Path.Combine(data.Directory, $"BGM{disc}.AFS"));

        var tracks = new Dictionary<int, AdxInfo>();

        for (var index = 0; index < archive.Count; index++)
        {
            // Placeholder entries hold no ADX.
            if (archive.Entries[index].Size <= PlaceholderSize)
            {
                continue;
            }

            // Entries that do not parse as ADX are left out, just like placeholders.
            var header = AdxInfo.Read(archive.ReadEntry(index).AsSpan(0, Math.Min(64, archive.Entries[index].Size)));
            if (header is { } info)
            {
                // Tracks are keyed by archive index. Skipped indices are absent from the
                // dictionary rather than mapped to null.
                tracks[index] = info;
            }
        }

        return tracks;
    }

    /// <summary>Every music opcode a room script calls, with the track it requests.</summary>
    public static IEnumerable<MusicRequest> Requests(RoomId room, Rdx.RdxFile file)
    {
        foreach (var opcode in CvScriptReader.ReadOpcodes(file))
        {
            // Opcodes without a track argument are skipped, and so are opcodes whose arguments are
            // too short to reach the track byte.
            if (!TrackByte.TryGetValue(opcode.Name, out var byteIndex) || byteIndex >= opcode.Bytes.Length)
            {
                continue;
            }

            // The track is one byte, so a request can only name tracks 0 to 255.
            yield return new MusicRequest(room, opcode.Offset, opcode.Name, opcode.Bytes.Span[byteIndex]);
        }
    }

    /// <summary>Which argument byte of each music opcode names the track.</summary>
    public static readonly IReadOnlyDictionary<string, int> TrackByte = new Dictionary<string, int>
    {
        ["bgm_on"]           = 1,
        ["bgm_on_2"]         = 1,
        ["bgm_on_ex"]        = 1,
        ["bgm_on_2_ex"]      = 1,
        ["set_next_room_bgm"] = 6,
    };
}

/// <summary>A request to play a music track, taken from a room script.</summary>
/// <param name="Room">The room whose script makes the request.</param>
/// <param name="Offset">Where in the script's bytecode the opcode is.</param>
/// <param name="Opcode">The opcode's name, for example <c>bgm_on</c>.</param>
/// <param name="Track">The index of the track in the disc's AFS archive.</param>
public readonly record struct MusicRequest(RoomId Room, int Offset, string Opcode, int Track);
