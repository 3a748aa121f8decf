using System.Text;
using System.Xml.Linq;
using Rentador.Rando.Data;
using Rentador.Rando.Items;

namespace Rentador.Rando;

/// <summary>
/// Renders the keyed item graph into something that can actually be looked at.
///
/// Two formats are offered rather than one. Graphviz DOT is the quick look: a plain text graph
/// that Graphviz lays out as a picture. DGML is the other representation the same information
/// wants: a named graph with typed nodes and links, which Visual Studio and the VS Code DGML
/// plugins open as an interactive diagram.
///
/// Each edge is written once. An edge whose destination has an unlocked edge leading back is
/// drawn as one undirected pair. Edges without a return leg are drawn as arrows, dashed when
/// they are marked as having no return. Locked edges are left out.
/// </summary>
public static class GraphExport
{
    private sealed record Line(RoomNode A, RoomNode B, bool TwoWay, bool NoReturn, string Label);

    /// <summary>
    /// Every unlocked edge exactly once, in a stable order. A returning edge found for an edge is
    /// folded into the same line, so it is not drawn a second time.
    /// </summary>
    private static List<Line> Lines(ItemGraph graph, ItemCatalog items)
    {
        var done = new HashSet<DoorEdge>();
        string Needs(DoorEdge e) => string.Join(", ", e.Requires.Select(items.NameOf));

        var lines = new List<Line>();
        foreach (var node in graph.Rooms.Values.OrderBy(r => r.Key, StringComparer.Ordinal))
        {
            foreach (var e in node.Edges.Where(e => !e.Locked))
            {
                // A room's returning edge may already have been folded in from the other side.
                // This skip keeps each edge on one line.
                if (!done.Add(e)) continue;

                // Matching the destination back to this node is all it takes to fold the pair into
                // one line; NoReturn edges have no twin to fold.
                var back = e.NoReturn ? null : e.To.Edges.FirstOrDefault(
                    x => x.To == node && !x.NoReturn && !x.Locked && !done.Contains(x));
                // Marking the return leg here stops it from becoming a second, reversed line when
                // its own room's turn comes. Because rooms are walked in ordinal key order, A of a
                // two-way line is the room with the smaller key.
                if (back != null) done.Add(back);

                // Empty requirement lists are dropped and identical ones merged. For example,
                // "Bat" and "Bat" give "Bat", "Bat" and none give "Bat", and "Bat" and "Key" give
                // "Bat / Key".
                var label = string.Join(" / ", new[] { Needs(e), back == null ? "" : Needs(back) }
                    .Where(x => x.Length != 0).Distinct());
                lines.Add(new(node, e.To, back != null, e.NoReturn, label));
            }
        }
        return lines;
    }

    /// <summary>Rooms reachable from the start over unlocked edges, ordered by key.</summary>
    private static IEnumerable<RoomNode> Reachable(ItemGraph graph)
    {
        var seen = new HashSet<RoomNode>();
        // The start room is always included, even with no unlocked edges.
        var todo = new Stack<RoomNode>([graph.Start]);
        while (todo.Count != 0)
        {
            var node = todo.Pop();
            // Rooms are pushed again whenever any edge reaches them. This check is what ends the
            // walk on cycles and repeats.
            if (!seen.Add(node)) continue;
            foreach (var e in node.Edges.Where(e => !e.Locked)) todo.Push(e.To);
        }
        return seen.OrderBy(r => r.Key, StringComparer.Ordinal);
    }

    private static string Label(RoomNode r) => $"{r.Id.Name} ({r.Key})";

    // ------------------------------------------------------------------ DOT

    public static string Dot(ItemGraph graph, ItemCatalog items, ISet<string>? saveRooms = null)
    {
        // The hash set is for membership tests only. It has no order, so the loop below sorts
        // again to keep output stable.
        var rooms = Reachable(graph).ToHashSet();
        var sb = new StringBuilder();
        sb.AppendLine("digraph rentador {");
        sb.AppendLine("  node [shape=box, fontname=\"Segoe UI\", fontsize=10];");
        sb.AppendLine("  edge [fontname=\"Segoe UI\", fontsize=9];");
        foreach (var r in rooms.OrderBy(r => r.Key, StringComparer.Ordinal))
        {
            string attrs = "";
            // Start takes precedence over End, and End over a save room. A room that is both start
            // and end is coloured as start.
            if (r == graph.Start) attrs = ", style=filled, fillcolor=\"#b8e0b8\"";
            else if (r == graph.End) attrs = ", style=filled, fillcolor=\"#e0b8b8\"";
            else if (saveRooms != null && saveRooms.Contains(r.Key)) attrs = ", style=filled, fillcolor=\"#b8cce0\"";
            sb.AppendLine($"  \"{r.Key}\" [label=\"{Label(r)}\"{attrs}];");
        }

        // Only edges leaving a reachable room are drawn.
        foreach (var l in Lines(graph, items).Where(l => rooms.Contains(l.A)))
        {
            var attrs = new List<string>();
            // The graph is a digraph, so a folded pair needs its arrowheads removed to read as
            // two-way.
            if (l.TwoWay) attrs.Add("dir=none");
            if (l.NoReturn) attrs.Add("style=dashed");
            if (l.Label.Length != 0) attrs.Add($"label=\"{l.Label}\"");
            sb.AppendLine($"  \"{l.A.Key}\" -> \"{l.B.Key}\"" + (attrs.Count != 0 ? $" [{string.Join(", ", attrs)}]" : "") + ";");
        }

        sb.AppendLine("}");
        return sb.ToString();
    }

    // ------------------------------------------------------------------ DGML

    /// <summary>
    /// DGML, the format Visual Studio (and the VS Code DGML plugins) open as an interactive
    /// diagram: nodes and links as designer data rather than picture coordinates, so typed
    /// categories can carry the styling instead of this file choosing colours per element.
    /// </summary>
    public static string Dgml(ItemGraph graph, ItemCatalog items, ISet<string>? saveRooms = null)
    {
        var ns = (XNamespace)"http://schemas.microsoft.com/vs/2009/dgml";
        var rooms = Reachable(graph).ToHashSet();

        // Same precedence as the DOT colouring, so both formats mark the same rooms.
        string Cat(RoomNode r) => r == graph.Start ? "Start"
            : r == graph.End ? "End"
            : saveRooms != null && saveRooms.Contains(r.Key) ? "Save"
            : "Room";

        var doc = new XDocument(new XElement(ns + "DirectedGraph",
            new XElement(ns + "Nodes",
                rooms.OrderBy(r => r.Key, StringComparer.Ordinal).Select(r =>
                    new XElement(ns + "Node",
                        new XAttribute("Id", r.Key),
                        new XAttribute("Label", Label(r)),
                        new XAttribute("Category", Cat(r))))),
            new XElement(ns + "Links",
                Lines(graph, items).Where(l => rooms.Contains(l.A)).Select(l =>
                {
                    var link = new XElement(ns + "Link",
                        new XAttribute("Source", l.A.Key),
                        new XAttribute("Target", l.B.Key),
                        new XAttribute("Category", l.NoReturn ? "OneWay" : l.TwoWay ? "TwoWay" : "Door"));
                    // An empty label is left off rather than written as an empty attribute.
                    if (l.Label.Length != 0) link.Add(new XAttribute("Label", l.Label));
                    return link;
                })),
            new XElement(ns + "Categories",
                new XElement(ns + "Category", new XAttribute("Id", "Start"), new XAttribute("Background", "#FFB8E0B8")),
                new XElement(ns + "Category", new XAttribute("Id", "End"), new XAttribute("Background", "#FFE0B8B8")),
                new XElement(ns + "Category", new XAttribute("Id", "Save"), new XAttribute("Background", "#FFB8CCE0")),
                new XElement(ns + "Category", new XAttribute("Id", "Room")),
                new XElement(ns + "Category", new XAttribute("Id", "Door")),
                new XElement(ns + "Category", new XAttribute("Id", "TwoWay")),
                new XElement(ns + "Category", new XAttribute("Id", "OneWay"), new XAttribute("StrokeDashArray", "4 2")))));

        // ToString() drops the declaration, so it is written in front.
        return "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + Environment.NewLine + doc;
    }
}
