using Rentador.Formats.Rdx;

namespace Rentador.Formats.Script;

/// <summary>
/// One thing a trigger area can be. Type 0 is a door, to stage Prm0, room Prm1, entrance Prm2;
/// type 3 an event; type 4 an item, picking up item slot Prm0.
/// </summary>
public readonly record struct AotState(byte Type, byte Prm0, byte Prm1, byte Prm2)
{
    public string Describe() => Type switch
    {
        0 => $"door to {Prm0:X}{Prm1:X2} entrance {Prm2}",
        3 => "event",
        4 => $"item slot {Prm0}",
        _ => $"kind {Type}",
    };
}

/// <summary>
/// What each trigger area of a room can be: its row of the AOT table (the row's index is the
/// area), then every <c>set_etc_atari2</c> of the script that sets it up, in script order.
/// </summary>
public sealed class AotStates
{
    private readonly Dictionary<int, List<AotState>> _areas = [];

    private AotStates(int staticCount) { StaticCount = staticCount; }

    /// <summary>The number of rows in the AOT table.</summary>
    public int StaticCount { get; }

    /// <summary>Empty for an area that neither the table nor the script makes.</summary>
    public IReadOnlyList<AotState> Get(int area) => _areas.TryGetValue(area, out var states) ? states : [];

    public static AotStates Read(RdxFile file, IReadOnlyList<CvOpcode> opcodes)
    {
        var aots = file.Aots;
        var states = new AotStates(aots.Length);
        for (var i = 0; i < aots.Length; i++) { states.Add(i, new(aots[i].Kind, aots[i].Prm0, aots[i].Prm1, aots[i].Prm2)); }
        foreach (var o in opcodes)
        {
            if (o.Opcode != 0x25) { continue; }
            var b = o.Bytes.Span;
            states.Add(b[1], new(b[8], b[4], b[5], b[6]));
        }
        return states;
    }

    private void Add(int area, AotState state)
    {
        if (!_areas.TryGetValue(area, out var list)) { _areas[area] = list = []; }
        list.Add(state);
    }
}
