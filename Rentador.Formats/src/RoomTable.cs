namespace Rentador.Formats;

/// <summary>The rooms of <c>RDX_LNK.AFS</c>, one entry each, in archive order.</summary>
/// <remarks>
/// 205 rooms sorted by stage, room and variant: rooms 0x00 to 0x12 of stages 1 to 10 in case 0,
/// the later rooms 8160, 8161, 8180 and A150, and the second cases 6001 and 1001 to 1091.
/// </remarks>
public static class RoomTable
{
    public static IReadOnlyList<RoomId> All { get; } =
        Enumerable.Range(1, 10).SelectMany(stage => Enumerable.Range(0, 0x13).Select(room => new RoomId(stage, room, 0)))
            .Concat(Enumerable.Range(0, 10).Select(room => new RoomId(1, room, 1)))
            .Concat([new(8, 0x16, 0), new(8, 0x16, 1), new(8, 0x18, 0), new(10, 0x15, 0), new(6, 0, 1)])
            .Order()
            .ToArray();

    private static readonly Dictionary<RoomId, int> Index = All.Select((id, i) => (id, i)).ToDictionary(x => x.id, x => x.i);

    public static bool Contains(RoomId id) => Index.ContainsKey(id);

    /// <summary>The room's entry in <c>RDX_LNK.AFS</c>; a room not in the table throws.</summary>
    public static int IndexOf(RoomId id) => Index[id];

    public static RoomId Get(int index) => All[index];
}
