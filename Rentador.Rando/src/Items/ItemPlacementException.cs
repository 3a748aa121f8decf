/*
 * An exception type holding only the message passed to its constructor.
 */
using Rentador.Formats;
using Rentador.Rando.Data;

namespace Rentador.Rando.Items;

public sealed class ItemPlacementException(string message) : Exception(message);
