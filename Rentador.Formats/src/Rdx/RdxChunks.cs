/*
 * Divides a room file's bytes into chunks known only by their start offsets. Each registered chunk
 * runs up to the next registered offset, or to the end of the data, so Register recomputes
 * neighbouring lengths as offsets arrive in any order. Find and Memory then look chunks up by
 * kind, and the first match wins.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Rentador.Formats.Rdx;

internal sealed class RdxChunks(ReadOnlyMemory<byte> data)
{
    private readonly List<Chunk> _chunks = [];

    public IReadOnlyList<Chunk> All => _chunks;

    public void Register(RdxChunkKind kind, int offset)
    {
        if (offset < 0 || offset > data.Length)
            throw new InvalidDataException($"{kind} offset 0x{offset:X} is outside the room file (0x{data.Length:X}).");

        int i = FindInsertIndex(offset);
        // A repeated offset goes after every chunk already there, takes over the last one's length
        // and leaves that one empty.
        if (i < _chunks.Count && _chunks[i].Offset == offset)
        {
            while (i + 1 < _chunks.Count && _chunks[i + 1].Offset == offset) i++;
            int length = _chunks[i].Length;
            _chunks[i] = _chunks[i] with { Length = 0 };
            _chunks.Insert(i + 1, new Chunk(kind, offset, length));
            return;
        }

        // For 0x100 bytes of data, registering 0x10 gives a length of 0xF0; registering 0x40 next
        // gives the new chunk 0xC0 and cuts the first to 0x30.
        int newLength = i == _chunks.Count
            ? data.Length - offset
            : _chunks[i].Offset - offset;
        _chunks.Insert(i, new Chunk(kind, offset, newLength));

        if (i > 0)
        {
            Chunk previous = _chunks[i - 1];
            _chunks[i - 1] = previous with { Length = offset - previous.Offset };
        }
    }

    public Chunk? Find(RdxChunkKind kind)
    {
        int i = _chunks.FindIndex(x => x.Kind == kind);
        return i == -1 ? null : _chunks[i];
    }

    public ReadOnlyMemory<byte> Memory(RdxChunkKind kind)
    {
        if (Find(kind) is not { } chunk) return ReadOnlyMemory<byte>.Empty;
        return data.Slice(chunk.Offset, chunk.Length);
    }

    private int FindInsertIndex(int offset)
    {
        for (int i = 0; i < _chunks.Count; i++)
            if (_chunks[i].Offset >= offset) return i;
        return _chunks.Count;
    }

    public readonly record struct Chunk(RdxChunkKind Kind, int Offset, int Length)
    {
        public int End => Offset + Length;
    }
}
