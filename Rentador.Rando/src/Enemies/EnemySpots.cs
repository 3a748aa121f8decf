/*
 * Finds candidate enemy spawn spots in a room from its collision data. Map turns boundaries, floor
 * triggers, doors and player entrances into areas, then flood-fills a grid at each floor height.
 * The fills start from entrances, known enemy positions and floor-trigger centres. Regions next to
 * an entrance, or linked to one through slopes, are kept; points near doors or without clearance
 * are dropped. Spots far enough from every entrance are preferred. Known gathers the existing
 * enemy positions that Map uses as extra seeds, and Find returns only the final spots.
 */
using Rentador.Formats;
using Rentador.Formats.Rdx;
using Rentador.Rando.Data;

namespace Rentador.Rando.Enemies;

public static class EnemySpots
{
    /// <summary>
    /// Grid spacing for the flood fill, also used as the clearance radius each grid cell must have
    /// against walls.
    /// </summary>
    public const float Cell = 2f;

    public const float Passage = 2f;

    /// <summary>
    /// Horizontal margin around each door area inside which candidates are discarded.
    /// </summary>
    public const float DoorDistance = 10f;

    /// <summary>The enemy's height, which decides whether a candidate spot fits under the ceiling.</summary>
    private const float EnemyHeight = 18f;

    /// <summary>
    /// Heights closer than this count as one floor when grouping seeds into layers, matching floor
    /// triggers and comparing points that share a cell.
    /// </summary>
    private const float SameFloor = 1.5f;

    /// <summary>
    /// Extra height allowed when testing whether a region reaches a slope's vertical range.
    /// </summary>
    private const float StairStep = 3f;

    /// <summary>
    /// Scanned rooms matching stage and room are added in key order, then positions from data;
    /// duplicates are kept.
    /// </summary>
    public static List<RdxVectorF> Known(RoomId id, RoomArchive archive, RandoData data)
    {
        var known = new List<RdxVectorF>();
        foreach (var (roomId, room) in EnemyScan.Of(archive).Where(r => r.Key.Stage == id.Stage && r.Key.Room == id.Room).OrderBy(r => r.Key))
            known.AddRange(room.Positions);
        known.AddRange(data.EnemyPositions
            .Where(p => p.RoomId.Stage == id.Stage && p.RoomId.Room == id.Room)
            .Select(p => new RdxVectorF(p.X, p.Y, p.Z)));
        return known;
    }

    public static IReadOnlyList<Spot> Find(RdxFile room, IEnumerable<RdxVectorF> known) => Map(room, known).Spots;

    public static SpotMap Map(RdxFile room, IEnumerable<RdxVectorF> known)
    {
        // Materialised once because it is enumerated several times below.
        var knownPositions = known.ToList();
        // Only enabled boundaries of types 0 to 6 count: 0/1 are rectangles, 4/5 triangles, 2/3
        // circles of radius W, and 6 slopes.
        var walls = room.Boundaries.ToArray().Select(b => Area.Of(b.Type, b.Flags1, b.Position, b.Size))
            .Where(a => a.On && a.Type <= 6).ToList();
        // Ceiling read as a float at byte 24 when at least 28 bytes exist, otherwise 10000; walls
        // of zero height reach this high.
        var roomHeight = room.AfterCounts.Length >= 28 ? BitConverter.ToSingle(room.AfterCounts.Span[24..]) : 10000;
        var floor = room.Triggers.ToArray().Select(t => Area.Of(t.Type, t.Attrs1, t.Position, t.Size)).Where(a => a.On && a.Type == 1).ToList();
        var doors = room.Aots.ToArray().Where(a => a.Kind == 0 && (a.Unk00 & 1) != 0).Select(a => Area.Of(0, 0, a.Position, a.Size)).ToList();
        var entrances = room.Players.ToArray().Select(p => p.Position).ToList();

        // True when a circle of radius r at (x, z) overlaps a wall whose vertical span meets the
        // column y to y + EnemyHeight. Flood fills pass slopes false so slopes do not split
        // walkable ground; spawn checks pass true.
        bool Blocked(float x, float y, float z, float r, bool slopes)
        {
            foreach (var w in walls)
            {
                var height = w.H == 0 ? roomHeight : w.H;
                if (y + EnemyHeight < w.Y || y > w.Y + height)
                    continue;
                switch (w.Type)
                {
                    case 0 or 1:
                        if (w.Contains(x, z, r)) return true;
                        break;
                    case 4 or 5:
                        if (w.Contains(x, z, r) && InTriangle(w, x, z, r)) return true;
                        break;
                    case 2 or 3:
                        if (MathF.Sqrt((x - w.X) * (x - w.X) + (z - w.Z) * (z - w.Z)) < w.W + r) return true;
                        break;
                    case 6:
                        if (slopes && w.Contains(x, z, r)) return true;
                        break;
                }
            }
            return false;
        }

        bool OutsideDoors(RdxVectorF p) => !doors.Any(d => d.Contains(p.X, p.Z, DoorDistance));

        // Room is the last clearance before the first blocked one: free at 4.5 and 5.5 but blocked
        // at 6.5 gives 5.5; blocked at 4.5 gives 0, which is filtered out below.
        Spot Spawn(RdxVectorF p) => new(p, Clearances.TakeWhile(r => !Blocked(p.X, p.Y, p.Z, r, true)).LastOrDefault());

        // Bounding rectangles of all walls, floors, entrances and known points fix the grid's
        // extent.
        var boxes = walls.Where(w => w.Type is 0 or 1 or 4 or 5).Select(w => (w.MinX, w.MaxX, w.MinZ, w.MaxZ))
            .Concat(walls.Where(w => w.Type is 2 or 3).Select(w => (w.X - w.W, w.X + w.W, w.Z - w.W, w.Z + w.W)))
            .Concat(floor.Select(a => (a.MinX, a.MaxX, a.MinZ, a.MaxZ)))
            .Concat((entrances.Concat(knownPositions)).Select(p => (p.X, p.X, p.Z, p.Z)))
            .ToList();
        var reachable = new List<RdxVectorF>();
        if (boxes.Count > 0)
        {
            // With X spanning -10 to 30, padding gives -14 to 34 and (48 / 2) + 1 = 25 columns.
            var minX = boxes.Min(b => b.Item1) - 4; var maxX = boxes.Max(b => b.Item2) + 4;
            var minZ = boxes.Min(b => b.Item3) - 4; var maxZ = boxes.Max(b => b.Item4) + 4;
            var columns = (int)((maxX - minX) / Cell) + 1;
            var rows = (int)((maxZ - minZ) / Cell) + 1;
            if ((long)columns * rows > 2_000_000)
                // The grid is too large: the room gets no candidates, but its floor, walls and entrances are returned as they are.
                return new SpotMap(Floors(floor), Walls(walls), Array.Empty<RdxVectorF>(), Array.Empty<Spot>(), entrances, knownPositions);
            var seeds = entrances.Concat(knownPositions)
                .Concat(floor.Select(a => new RdxVectorF((a.MinX + a.MaxX) / 2, a.Y, (a.MinZ + a.MaxZ) / 2)))
                .OrderBy(p => p.Y)
                .ToList();
            var layers = new List<List<RdxVectorF>>();
            // A seed joins the last layer when within SameFloor of that layer's first, lowest
            // point, so heights 0, 1, 1.4, 2 form {0, 1, 1.4} and {2}.
            foreach (var p in seeds)
                if (layers.Count > 0 && p.Y - layers[^1][0].Y < SameFloor)
                    layers[^1].Add(p);
                else
                    layers.Add(new List<RdxVectorF> { p });
            var regions = new List<(List<RdxVectorF> Points, bool Entered)>();
            foreach (var layer in layers)
            {
                var y = layer[0].Y;
                // Per layer, a seed in an already filled cell is skipped, and a fill overlapping
                // earlier regions is dropped.
                var taken = new HashSet<(int, int)>();
                foreach (var p in layer)
                {
                    var cell = ((int)MathF.Round((p.X - minX) / Cell), (int)MathF.Round((p.Z - minZ) / Cell));
                    if (taken.Contains(cell))
                        continue;
                    var region = Fill(cell, columns, rows, (i, k) => !Blocked(minX + i * Cell, y, minZ + k * Cell, Cell, false), out var escaped);
                    if (region is null || taken.Overlaps(region))
                        continue;
                    taken.UnionWith(region);
                    var points = region.Select(c => new RdxVectorF(minX + c.Item1 * Cell, y, minZ + c.Item2 * Cell));
                    // A fill that reached the grid edge has leaked past the walls, so only points
                    // on a floor trigger at this height remain.
                    if (escaped)
                        points = points.Where(q => floor.Any(a => Math.Abs(a.Y - y) < SameFloor && a.Contains(q.X, q.Z)));
                    var list = points.ToList();
                    // Entered when some point lies within 8 units horizontally (squared 64) of an
                    // entrance in this layer.
                    regions.Add((list, layer.Any(e => entrances.Contains(e) && list.Any(q => Dist2(q, e) < 64))));
                }
            }
            var slopes = walls.Where(w => w.Type == 6).ToList();
            var accepted = regions.Where(r => r.Entered && r.Points.Count > 0).Select(r => r.Points).ToList();
            var rest = regions.Where(r => !r.Entered && r.Points.Count > 0).Select(r => r.Points).ToList();
            var changed = true;
            // Repeats until nothing moves, so chains of slopes link regions: a region is accepted
            // once one slope touches both it and an accepted region.
            while (changed)
            {
                changed = false;
                foreach (var region in rest.ToList())
                    if (slopes.Any(s => OnSlope(region, s) && accepted.Any(a => OnSlope(a, s))))
                    {
                        accepted.Add(region);
                        rest.Remove(region);
                        changed = true;
                    }
            }
            // Lowest accepted height per world-aligned cell; CellOf ignores the grid origin.
            var below = accepted.SelectMany(r => r).GroupBy(CellOf).ToDictionary(g => g.Key, g => g.Min(p => p.Y));
            // A point stays if it is the lowest in its cell within SameFloor, or stands on a floor
            // trigger at its height.
            reachable.AddRange(accepted.SelectMany(r => r).Where(p => below[CellOf(p)] >= p.Y - SameFloor ||
                floor.Any(a => Math.Abs(a.Y - p.Y) < SameFloor && a.Contains(p.X, p.Z))));
        }
        var spots = reachable.Where(OutsideDoors).Select(Spawn).Where(s => s.Room > 0).ToList();
        // Tries 30 then 20, measuring horizontal and vertical distance together; if neither leaves
        // a spot, Spots is empty.
        foreach (var distance in EntranceDistances)
        {
            var further = spots.Where(s => entrances.All(e => Dist2(e, s.Position) + (e.Y - s.Position.Y) * (e.Y - s.Position.Y) >= distance * distance)).ToList();
            if (further.Count > 0)
                return new SpotMap(Floors(floor), Walls(walls), reachable, further, entrances, knownPositions);
        }
        return new SpotMap(Floors(floor), Walls(walls), reachable, Array.Empty<Spot>(), entrances, knownPositions);
    }

    /// <summary>
    /// Searches square rings up to 3 cells out for an open start cell, returning null if none, then
    /// fills 4-connected open cells breadth-first; escaped is set when any filled cell lies on the
    /// grid border.
    /// </summary>
    private static HashSet<(int, int)>? Fill((int, int) start, int columns, int rows, Func<int, int, bool> open, out bool escaped)
    {
        escaped = false;
        (int X, int Z)? seed = null;
        for (var depth = 0; depth <= 3 && seed is null; depth++)
            for (var dx = -depth; dx <= depth && seed is null; dx++)
                for (var dz = -depth; dz <= depth && seed is null; dz++)
                {
                    var x = start.Item1 + dx;
                    var z = start.Item2 + dz;
                    if (x >= 0 && z >= 0 && x < columns && z < rows && open(x, z))
                        seed = (x, z);
                }
        if (seed is not { } s)
            return null;
        var result = new HashSet<(int, int)> { s };
        var queue = new Queue<(int, int)>(new[] { s });
        while (queue.Count > 0)
        {
            var (x, z) = queue.Dequeue();
            if (x == 0 || z == 0 || x == columns - 1 || z == rows - 1) escaped = true;
            foreach (var next in new[] { (x + 1, z), (x - 1, z), (x, z + 1), (x, z - 1) })
                if (next.Item1 >= 0 && next.Item2 >= 0 && next.Item1 < columns && next.Item2 < rows
                    && !result.Contains(next) && open(next.Item1, next.Item2))
                {
                    result.Add(next);
                    queue.Enqueue(next);
                }
        }
        return result;
    }

    /// <summary>
    /// Right triangle with corners (X, Z), (X + W, Z) and (X, Z + D). Mixed cross-product signs
    /// mean the point is outside, so it blocks only within r of an edge; otherwise it is inside.
    /// </summary>
    private static bool InTriangle(Area w, float x, float z, float r)
    {
        var o = (w.X, w.Z);
        var p = (w.X + w.W, w.Z);
        var q = (w.X, w.Z + w.D);
        var a = Cross(o, p, x, z);
        var b = Cross(p, q, x, z);
        var c = Cross(q, o, x, z);
        if ((a < 0 || b < 0 || c < 0) && (a > 0 || b > 0 || c > 0))
            return Math.Min(EdgeDistance(o, p, x, z), Math.Min(EdgeDistance(p, q, x, z), EdgeDistance(q, o, x, z))) < r;
        return true;
    }

    private static float Cross((float, float) o, (float, float) p, float x, float z) =>
        (p.Item1 - o.Item1) * (z - o.Item2) - (p.Item2 - o.Item2) * (x - o.Item1);

    private static float EdgeDistance((float, float) p, (float, float) q, float x, float z)
    {
        var f = q.Item1 - p.Item1;
        var g = q.Item2 - p.Item2;
        // Projection of the point onto the segment, clamped so the nearest point stays between p
        // and q.
        var t = Math.Clamp(((x - p.Item1) * f + (z - p.Item2) * g) / (f * f + g * g), 0f, 1f);
        var dx = p.Item1 + t * f - x;
        var dz = p.Item2 + t * g - z;
        return MathF.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>
    /// Each floor becomes (x, z, width, depth, y) with non-negative sizes.
    /// </summary>
    private static List<(float, float, float, float, float)> Floors(List<Area> floor) =>
        floor.Select<Area, (float, float, float, float, float)>(a => (a.MinX, a.MinZ, a.MaxX - a.MinX, a.MaxZ - a.MinZ, a.Y)).ToList();

    /// <summary>
    /// Circles become their bounding squares; a zero height gives an open top of float.MaxValue.
    /// </summary>
    private static List<(int, float, float, float, float, float, float)> Walls(List<Area> walls) =>
        walls.Select<Area, (int, float, float, float, float, float, float)>(w => w.Type is 2 or 3
            ? (w.Type, w.X - w.W, w.Z - w.W, 2 * w.W, 2 * w.W, w.Y, w.H == 0 ? float.MaxValue : w.Y + w.H)
            : (w.Type, w.MinX, w.MinZ, w.MaxX - w.MinX, w.MaxZ - w.MinZ, w.Y, w.H == 0 ? float.MaxValue : w.Y + w.H)).ToList();

    /// <summary>
    /// Horizontal squared distance only; Y is ignored.
    /// </summary>
    private static float Dist2(RdxVectorF a, RdxVectorF b) => (a.X - b.X) * (a.X - b.X) + (a.Z - b.Z) * (a.Z - b.Z);

    private readonly record struct Area(int Flags, int Type, int Id, int Floor, int Attr, float X, float Y, float Z, float W, float H, float D)
    {
        /// <summary>
        /// The packed head splits into low byte flags, then type, then id, and a signed top byte
        /// for floor; size supplies W, H, D.
        /// </summary>
        public static Area Of(int head, int attr, RdxVectorF p, RdxVectorF s) =>
            new(head & 0xFF, (head >> 8) & 0xFF, (head >> 16) & 0xFF, (sbyte)(head >> 24), attr, p.X, p.Y, p.Z, s.X, s.Y, s.Z);
        public bool On => (Flags & 1) != 0;
        public float MinX => Math.Min(X, X + W);
        public float MaxX => Math.Max(X, X + W);
        public float MinZ => Math.Min(Z, Z + D);
        public float MaxZ => Math.Max(Z, Z + D);
        public bool Contains(float x, float z, float margin = 0) =>
            x >= MinX - margin && x <= MaxX + margin && z >= MinZ - margin && z <= MaxZ + margin;
    }

    public sealed record SpotMap(IReadOnlyList<(float X, float Z, float W, float D, float Y)> Floor,
        IReadOnlyList<(int Type, float X, float Z, float W, float D, float Y, float H)> Walls,
        IReadOnlyList<RdxVectorF> Reachable, IReadOnlyList<Spot> Spots, IReadOnlyList<RdxVectorF> Entrances, IReadOnlyList<RdxVectorF> Known);

    /// <param name="Room">The radius of free space around the spot: the largest enemy that fits there.</param>
    public sealed record Spot(RdxVectorF Position, float Room)
    {
        /// <summary>
        /// Half-unit margin: Room 5.5 fits radii up to 5.
        /// </summary>
        public bool Fits(float radius) => Room >= radius + 0.5f;
    }

    /// <summary>
    /// Must stay ascending, since Spawn stops at the first blocked radius.
    /// </summary>
    public static readonly float[] Clearances = { 4.5f, 5.5f, 6.5f };
    public static readonly float[] EntranceDistances = { 30f, 20f };

    /// <summary>
    /// Every point in a region shares its layer height, so the first point stands for all; some
    /// point must also lie within 4 units of the slope's rectangle.
    /// </summary>
    private static bool OnSlope(List<RdxVectorF> region, Area slope) =>
        region[0].Y >= Math.Min(slope.Y, slope.Y + slope.H) - StairStep &&
        region[0].Y <= Math.Max(slope.Y, slope.Y + slope.H) + StairStep &&
        region.Any(p => slope.Contains(p.X, p.Z, 4f));

    private static (int, int) CellOf(RdxVectorF p) => ((int)MathF.Round(p.X / Cell), (int)MathF.Round(p.Z / Cell));
}
