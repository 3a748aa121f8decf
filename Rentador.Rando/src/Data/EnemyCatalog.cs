/*
 * Holds the enemy kinds together with lists of replaceable type numbers, opcode names and room
 * names, as settable properties filled when RandoData loads its JSON.
 */
namespace Rentador.Rando.Data
{
    public sealed class EnemyCatalog
    {
        public List<EnemyKind> Types { get; set; } = new();

        public int[] Replaceable { get; set; } = Array.Empty<int>();

        public string[] ScriptedOpcodes { get; set; } = Array.Empty<string>();
        public string[] WorkOpcodes { get; set; } = Array.Empty<string>();

        public string[] KeepRooms { get; set; } = Array.Empty<string>();
    }
}
