using System.Buffers.Binary;
using Rentador.Formats.Rdx;

namespace Rentador.Formats.Script;

public static class CvScriptReader
{
    /// <summary>
    /// Every opcode of the room's script, procedure by procedure in byte order. A procedure is read
    /// up to its end, or up to a byte that is no opcode of <see cref="CvOpcodes"/> or an opcode that
    /// runs past the end, whichever comes first. Bytes are views over the file's data.
    /// </summary>
    public static IReadOnlyList<CvOpcode> ReadOpcodes(this RdxFile file)
    {
        var script = file.Script;
        var opcodes = new List<CvOpcode>();
        // The procedures lie back to back from the first offset of the script's table (RdxScript).
        var start = file.ScriptOffset + (script.Count == 0 ? 0 : BinaryPrimitives.ReadInt32LittleEndian(script.Data.Span[4..]));
        for (var p = 0; p < script.Count; p++)
        {
            var procedure = script[p];
            var span = procedure.Span;
            for (var at = 0; at < span.Length;)
            {
                if (!CvOpcodes.TryGet(span[at], out var name, out var length) || at + length > span.Length) { break; }
                opcodes.Add(new(start + at, p, span[at], name, procedure.Slice(at, length)));
                at += length;
            }
            start += procedure.Length;
        }
        return opcodes;
    }
}
