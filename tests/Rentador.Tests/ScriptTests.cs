using Rentador.Formats.Rdx;
using Rentador.Formats.Script;

namespace Rentador.Tests;

public class ScriptTests
{
    // Procedure 0: set, two nops, ck_have_item 8, then a byte that is no opcode and a bgm_on behind it.
    // Procedure 1: if, ck, set_etc_atari2 making area 5 a door to 2/0x10 entrance 1, endif, then a
    // set cut short by the procedure's end.
    private static readonly RdxFile Room = new RdxFile.Builder
    {
        Aots = [new RdxAot { Kind = 0, Prm0 = 1, Prm1 = 2, Prm2 = 3 }, new RdxAot { Kind = 4, Prm0 = 1 }],
        Script = RdxScript.FromProcedures([
            new byte[] { 0x05, 7, 1, 0, 0, 1, 0xF4, 0xF4, 0x11, 8, 0x00, 0x51, 3 },
            new byte[] { 0x01, 16, 0x04, 0x0A, 0x17, 0, 5, 0, 0x25, 5, 0, 0, 2, 0x10, 1, 0, 0, 0x03, 0x05, 3 },
        ]),
    }.ToFile();

    [Fact]
    public void ReadsOpcodesAtFileOffsetsProcedureByProcedure()
    {
        var ops = Room.ReadOpcodes();

        Assert.Equal(["set", "nop", "nop", "ck_have_item", "if", "ck", "set_etc_atari2", "endif"], ops.Select(o => o.Name));
        Assert.Equal([0, 0, 0, 0, 1, 1, 1, 1], ops.Select(o => o.Procedure));
        // Procedures follow the count and three offsets; procedure 1 starts 13 bytes after procedure 0.
        var start = Room.ScriptOffset + 16;
        Assert.Equal([start, start + 6, start + 7, start + 8, start + 13, start + 15, start + 21, start + 30], ops.Select(o => o.Offset));
        Assert.All(ops, o => Assert.Equal(Room.Data.Slice(o.Offset, o.Length).ToArray(), o.Bytes.ToArray()));

        Assert.Equal([1], CvOpcodes.ItemPositions(ops[3]));
        Assert.Empty(CvOpcodes.ItemPositions(ops[0]));
    }

    [Fact]
    public void AotStatesComeFromTheTableAndTheScriptsSetUps()
    {
        var states = AotStates.Read(Room, Room.ReadOpcodes());

        Assert.Equal(2, states.StaticCount);
        Assert.Equal([new AotState(0, 1, 2, 3)], states.Get(0));
        Assert.Equal([new AotState(4, 1, 0, 0)], states.Get(1));
        Assert.Equal([new AotState(0, 2, 0x10, 1)], states.Get(5));
        Assert.Empty(states.Get(3));
    }
}
