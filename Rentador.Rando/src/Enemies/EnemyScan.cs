/*
 * Builds, for a room archive, a map from each room in RoomTable.All to its enemy positions and the
 * flag indices its script uses for enemy deaths and story state. Rooms are read in parallel into a
 * concurrent dictionary. The result is computed once per archive instance and held in a weak
 * table, so it is dropped when the archive is collected.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Rentador.Formats;
using Rentador.Formats.Rdx;
using Rentador.Formats.Script;

namespace Rentador.Rando.Enemies;

internal static class EnemyScan
{
    private static readonly int[] OffTheFloor = [3, 6, 7];

    /// <summary>
    /// Lazy makes Read run once per archive, even when several threads call Of together and
    /// GetValue races to create the entry.
    /// </summary>
    private static readonly ConditionalWeakTable<RoomArchive, Lazy<IReadOnlyDictionary<RoomId, Room>>> Cache = new();

    public static IReadOnlyDictionary<RoomId, Room> Of(RoomArchive archive) => Cache.GetValue(archive, a => new Lazy<IReadOnlyDictionary<RoomId, Room>>(() => Read(a))).Value;

    private static IReadOnlyDictionary<RoomId, Room> Read(RoomArchive archive)
    {
        ConcurrentDictionary<RoomId, Room> result = [];
        _ = Parallel.ForEach(RoomTable.All, id =>
        {
            RdxFile rdx = archive.ReadRoom(id);
            List<int> deaths = [];
            List<int> stories = [];
            foreach (CvOpcode op in CvScriptReader.ReadOpcodes(rdx))
            {
                ReadOnlySpan<byte> b = op.Bytes.Span;
                // Opcodes shorter than four bytes carry no flag index and are skipped.
                if (b.Length < 4)
                {
                    continue;
                }
                // The index is the low 10 bits of the little-endian word at bytes 2 and 3: bytes
                // 05 04 give 0x0405 = 1029, masked to 5.
                int index = (b[2] | (b[3] << 8)) & 1023;
                if (op.Name is "set_ck_enemy" or "ck_death" or "ck_death_event")
                {
                    deaths.Add(index);
                }
                else if (op.Name is "ck" or "set" && b.Length >= 6 && b[1] == 3)
                {
                    stories.Add(index);
                }
            }
            // Enemies whose type is in OffTheFloor add no position. Flags keep script order and
            // may repeat.
            result[id] = new(rdx.Enemies.ToArray().Where(e => !OffTheFloor.Contains((int)e.Type)).Select(e => e.Position).ToList(), deaths, stories);
        });
        return result;
    }

    public sealed record Room(IReadOnlyList<RdxVectorF> Positions, IReadOnlyList<int> DeathFlags, IReadOnlyList<int> StoryFlags);
}
