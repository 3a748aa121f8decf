/*
 * Copies the sound bank with type BankType and number BankNo from one room's sound pack into
 * another room's pack on disc archives 1 and 2. It can also replace player voice entries. Each
 * disc's changed entries are then written to a new AFS file in the output directory. Both discs
 * are opened before any work, so a source room can come from either one. Every opened disc is
 * disposed in the finally block, even if reading or writing throws. The returned list names each
 * target room that received a bank, once.
 */
using System.Linq;
using Rentador.Formats;
using Rentador.Rando.Npcs;

namespace Rentador.Rando.Enemies;

public static class EnemySounds
{
    public const int BankType = 2, BankNo = 3;

    public static List<RoomId> Write(GameData data, IReadOnlyCollection<EnemyRoomChange> changes, string directory, IReadOnlyDictionary<ushort, IReadOnlyDictionary<int, (byte[] Bytes, string Name)>>? players = null)
    {
        List<RoomId> modified = [];
        List<SoundPacks> discs = [];
        try
        {
            foreach (int d in new[] { 1, 2 }) discs.Add(SoundPacks.Open(data, d));
            foreach (SoundPacks disc in discs)
            {
                Dictionary<int, byte[]> modifiedEntries = [];
                foreach (EnemyRoomChange change in changes.Where(c => c.SoundFrom is not null).OrderBy(c => c.Room))
                {
                    // A room that has no entry on this disc is skipped for that disc only.
                    int entry = disc.IndexOf(change.Room);
                    if (entry < 0)
                    {
                        continue;
                    }
                    // The source bank is taken from the first disc, in the order 1 then 2, whose
                    // SoundFrom room exists and holds a matching bank. If neither disc has one,
                    // the target room is left unchanged.
                    ReadOnlyMemory<byte>? source = discs.Select(d => d.ReadRoom(change.SoundFrom!.Value)).Select(r => r is null ? null : SoundPacks.Parse(r).FirstOrDefault(b => b.Type == BankType && b.BankNo == BankNo)).FirstOrDefault(b => b is not null)?.Data;
                    if (source is null)
                    {
                        continue;
                    }
                    List<SoundBank> banks = SoundPacks.Parse(disc.Afs.ReadEntry(entry));
                    // A matching bank is replaced in place, which keeps the order of the other
                    // banks.
                    int existing = banks.FindIndex(b => b.Type == BankType && b.BankNo == BankNo);
                    SoundBank bank = new(BankType, BankNo, source.Value);
                    if (existing >= 0)
                    {
                        banks[existing] = bank;
                    }
                    else
                    {
                        // If no bank of type BankType exists, FindLastIndex returns -1, so the new
                        // bank goes first. Otherwise it goes right after the last bank of that
                        // type.
                        banks.Insert(banks.FindLastIndex(b => b.Type == BankType) + 1, bank);
                    }
                    // Each entry is rebuilt from the disc's original data, not from an earlier
                    // rebuild in this loop.
                    modifiedEntries[entry] = SoundPacks.Build(banks);
                    if (!modified.Contains(change.Room))
                    {
                        modified.Add(change.Room);
                    }
                }
                foreach ((ushort file, IReadOnlyDictionary<int, (byte[] Bytes, string Name)> voices) in players ?? new Dictionary<ushort, IReadOnlyDictionary<int, (byte[] Bytes, string Name)>>())
                {
                    // Voice files are found by their key in disc.Keys. Keys that are not on this
                    // disc are ignored.
                    int entry = Array.IndexOf(disc.Keys.ToArray(), file);
                    if (entry >= 0)
                    {
                        modifiedEntries[entry] = PlayerSounds.Replace(disc.Afs.ReadEntry(entry), voices);
                    }
                }
                string output = Path.Combine(directory, disc.Name + ".AFS");
                // If nothing changed on this disc, an output file left from an earlier run is
                // deleted, so no stale archive remains.
                if (modifiedEntries.Count > 0)
                {
                    AfsWriter.Write(disc.Afs, modifiedEntries, output);
                }
                else if (File.Exists(output))
                {
                    File.Delete(output);
                }
            }
        }
        finally
        {
            foreach (SoundPacks disc in discs)
            {
                disc.Dispose();
            }
        }
        return modified;
    }
}
