/*
 * Wraps a message block whose leading 32-bit int is its count, or 0 when shorter than four bytes.
 */
using System.Runtime.InteropServices;

namespace Rentador.Formats.Rdx;

public readonly struct RdxMessageList
{
    public RdxMessageList(ReadOnlyMemory<byte> data) { Data = data; }

    public ReadOnlyMemory<byte> Data { get; }

    public int Count => Data.Length >= 4 ? MemoryMarshal.Read<int>(Data.Span) : 0;
}
