/*
 * Groups track numbers into named music categories and stores a target RMS level, all as settable
 * properties read from JSON.
 */
namespace Rentador.Rando.Data
{
    public sealed class MusicCatalog
    {
        public List<MusicCategory> Categories { get; set; } = new();
        public double TargetRms { get; set; }
    }

    public sealed class MusicCategory
    {
        public string Name { get; set; } = "";

        public string[] BioRand { get; set; } = Array.Empty<string>();
        public int[] Tracks { get; set; } = Array.Empty<int>();
    }
}
