/*
 * Declares four item priorities, with Normal as the default value.
 */
using Rentador.Formats;
using Rentador.Rando.Data;

namespace Rentador.Rando.Items
{
    public enum ItemPriority
    {
        Normal,
        Low,
        Fixed,
        Hidden,
    }
}
