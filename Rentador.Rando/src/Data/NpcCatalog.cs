/*
 * Lists characters and players, each with type numbers, a voice and a look, plus a voice table
 * keyed first by a string and then by a number.
 */
namespace Rentador.Rando.Data
{
    public sealed class NpcCatalog
    {
        public List<NpcCharacter> Characters { get; set; } = new();

        public List<NpcCharacter> Players { get; set; } = new();

        public Dictionary<string, Dictionary<int, string>> Voices { get; set; } = new();
    }

    public sealed class NpcCharacter
    {
        public string Name { get; set; } = "";

        public int[] Types { get; set; } = Array.Empty<int>();
        public string Voice { get; set; } = "";

        public string Look { get; set; } = "";
    }
}
