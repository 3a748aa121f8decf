/*
 * Describes one enemy kind and works out two limits from it: the ratio the given settings assign
 * to it, and its cap at a difficulty level.
 */
namespace Rentador.Rando.Data
{
    public sealed class EnemyKind
    {
        public const int DefaultRatio = 4;
        public const int MaxRatio = 7;

        public int Type { get; set; }

        public int? Version { get; set; }
        public string Name { get; set; } = "";
        public string[] Aliases { get; set; } = Array.Empty<string>();
        public double Weight { get; set; } = 1.0;

        /// <summary>Cap per difficulty level; empty means unlimited.</summary>
        public int[] Max { get; set; } = Array.Empty<int>();

        public string[] Donors { get; set; } = Array.Empty<string>();

        public float Radius { get; set; } = 4.0f;
        public int Difficulty { get; set; }
        public string Colour { get; set; } = "#808080";

        public short Effect { get; set; }

        /// <summary>Given no ratio unless the settings name one.</summary>
        public bool Untested { get; set; }

        /// <summary>
        /// Tries Name first, then each alias in order, and the first one found in the settings
        /// wins, clamped to 0 through MaxRatio, so 9 gives 7 and -2 gives 0. With no match, an
        /// untested kind gets 0 and any other kind gets DefaultRatio.
        /// </summary>
        public int RatioIn(RandoSettings settings)
        {
            foreach (var name in Aliases.Prepend(Name))
                if (settings.EnemyRatios.TryGetValue(name, out var ratio)) return Math.Clamp(ratio, 0, MaxRatio);

            return Untested ? 0 : DefaultRatio;
        }

        /// <summary>
        /// Difficulties beyond either end use the first or last entry: with Max of [2, 3],
        /// difficulty 5 gives 3 and difficulty -1 gives 2.
        /// </summary>
        public int MaxAt(int difficulty)
            => Max.Length == 0 ? int.MaxValue : Max[Math.Clamp(difficulty, 0, Max.Length - 1)];

        public override string ToString() => Name;
    }
}
