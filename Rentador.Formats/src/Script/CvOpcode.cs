namespace Rentador.Formats.Script;

/// <summary>
/// One opcode of a room script: where it lies in the room file, the procedure it belongs to, and
/// its bytes (the opcode byte, then its arguments), a view over the file it was read from. A
/// default opcode, whose Bytes are empty, stands for none.
/// </summary>
/// <param name="Offset">The file offset of the opcode byte, so Offset + i is the file offset of byte i.</param>
/// <param name="Procedure">The procedure's index in the script; procedure 0 runs when the room starts.</param>
public readonly record struct CvOpcode(int Offset, int Procedure, byte Opcode, string Name, ReadOnlyMemory<byte> Bytes)
{
    public int Length => Bytes.Length;
}
