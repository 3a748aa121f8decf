// Stand-in for the game's install folder: the sounds part (SOUND1.AFS, SOUND2.AFS).
using System.Text;
using Rentador.Formats;

namespace Rentador.Stubs;

public static class StandInSounds
{
    /// <summary>The rooms with a pack on each disc: the enemy rooms and the donor rooms.</summary>
    static readonly string[][] Rooms =
    [
        ["1020", "2000", "3000", "9010", "9050", "9030", "2020"],
        ["1020", "3000", "9010"],
    ];

    /// <summary>Rooms whose pack holds no enemy bank (2020: enemies placed there get one inserted).</summary>
    static readonly string[] NoEnemyBank = ["2020"];

    /// <summary>Writes SOUND1.AFS and SOUND2.AFS: each room's pack, the players' packs (0xFFF0
    /// Claire, 0xFFF1 Chris), then the key list.</summary>
    public static void Write(string dir)
    {
        for (int disc = 1; disc <= 2; disc++)
        {
            List<byte[]> entries = [];
            List<ushort> keys = [];
            foreach (string key in Rooms[disc - 1])
            {
                RoomId room = RoomId.ParseBioRand(key);
                List<SoundBank> banks = [new(2, 0, Bytes($"room sounds {key}"))];
                if (!NoEnemyBank.Contains(key)) banks.Add(new(2, 3, EnemyBank(room)));
                banks.Add(new(3, 1, Bytes($"ambience {key}")));
                entries.Add(SoundPacks.Build(banks));
                keys.Add(SoundPacks.KeyOf(room));
            }
            foreach (string player in new[] { "Claire", "Chris" })
            {
                entries.Add(StandInCharacters.PlayerPack(player));
                keys.Add((ushort)(player == "Chris" ? 0xFFF1 : 0xFFF0));
            }
            entries.Add([.. keys.SelectMany(BitConverter.GetBytes)]);
            AfsWriter.Write(entries, Path.Combine(dir, $"SOUND{disc}.AFS"));
        }
    }

    /// <summary>A room's enemy sounds (bank type 2 no. 3): bytes of its own, the same on both discs.</summary>
    public static byte[] EnemyBank(RoomId room) => Bytes($"enemy sounds of {room.Name}");

    static byte[] Bytes(string text) => Encoding.ASCII.GetBytes(text.PadRight(48, '.'));
}
