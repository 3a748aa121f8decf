namespace Rentador.Rando.Items;

public sealed partial class ItemGraph
{
    /// <summary>
    /// A door needs the same keys from both sides: where two rooms are joined by one edge each way,
    /// both edges take the keys of either. Redirected and one-way edges, and room pairs with more
    /// than one edge in a direction, are left as they are.
    /// </summary>
    private static void SameKeysBothWays(IEnumerable<RoomNode> rooms)
    {
        ILookup<(RoomNode, RoomNode), DoorEdge> edges = rooms.SelectMany(r => r.Edges).Where(e => !e.Redirected && !e.NoReturn).ToLookup(e => (e.From, e.To));
        foreach (IGrouping<(RoomNode From, RoomNode To), DoorEdge> way in edges)
        {
            if (way.Count() != 1 || edges[(way.Key.To, way.Key.From)].ToList() is not [DoorEdge back]) continue;
            DoorEdge edge = way.Single();
            edge.Requires = back.Requires = [.. edge.Requires.Union(back.Requires)];
        }
    }
}
