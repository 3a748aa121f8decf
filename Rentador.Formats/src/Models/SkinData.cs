using System.Buffers.Binary;

namespace Rentador.Formats.Models;

/// <summary>
/// An <c>'SKIN'</c> table: the words a model's meshes are skinned with.
/// <para>
/// The table is a stream of words behind a four byte id, walked once against the model's
/// objects in tree order. Each object not flagged as skinned takes:
/// <code>
/// word0              flags: bit 1 means a run follows; zero means no entry
/// mesh               only when word0 is nonzero
/// if bit 1
///   count            how many words the run has
///   words            each one the owner in the high byte and a value in the low
///                    twenty-four bits
/// </code>
/// </para>
/// </summary>
public sealed class SkinData
{
    /// <summary>The words after the magic, all of them.</summary>
    public int[] Words { get; }

    /// <summary>New from the words, which is how it is built.</summary>
    public SkinData(int[] words)
    {
        Words = words;
    }

    /// <summary>Reads a whole block, magic included.</summary>
    public static SkinData Read(ReadOnlySpan<byte> block)
    {
        if (BinaryPrimitives.ReadUInt32LittleEndian(block) != ModelPage.SkinMagic)
            throw new InvalidDataException("Not a SKIN block.");

        // Bytes past the last whole word are dropped. A 14-byte block gives (14 - 4) / 4 = 2
        // words, and ToBytes writes back only 12 bytes.
        var words = new int[(block.Length - 4) / 4];
        for (var i = 0; i < words.Length; i++)
            words[i] = BinaryPrimitives.ReadInt32LittleEndian(block[(4 + i * 4)..]);
        return new SkinData(words);
    }

    /// <summary>Lays the whole block down, magic included.</summary>
    public byte[] ToBytes()
    {
        var data = new byte[4 + Words.Length * 4];
        BinaryPrimitives.WriteUInt32LittleEndian(data, ModelPage.SkinMagic);
        for (var i = 0; i < Words.Length; i++)
            BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(4 + i * 4), Words[i]);
        return data;
    }

    /// <summary>
    /// The entries the words give against a model: one for each object, in tree order,
    /// that is not flagged as skinned and whose first word is nonzero.
    /// </summary>
    public IReadOnlyList<Entry> Entries(NjModel model)
    {
        var entries = new List<Entry>();
        var p = 0;
        foreach (var obj in model.TreeOrder())
        {
            // Skinned objects use up no words, so they do not shift the stream.
            if ((model.Objects[obj].EvalFlags & NjObject.EvalNoSkin) != 0) continue;
            // Once the words run out, the remaining objects get no entry.
            if (p >= Words.Length) break;

            var word0 = Words[p++];
            // A zero first word uses up one word and gives no entry.
            if (word0 == 0) continue;
            var mesh = Words[p++];
            if ((word0 & 2) != 0)
            {
                var n = Words[p++];
                var span = Words.AsSpan(p, n);
                entries.Add(new(
                    obj,
                    word0,
                    mesh,
                    span.ToArray().Select(w => w >>> 24).ToArray(),
                    span.ToArray().Select(w => w & 0xFF_FFFF).ToArray()));
                p += n;
            }
            else
            {
                entries.Add(new(obj, word0, mesh, [], []));
            }
        }
        return entries;
    }

    /// <summary>One mesh's block, in the engine's terms.</summary>
    public sealed record Entry(
        int Object,
        int Flags,
        int Mesh,
        int[] Owners,
        int[] Low);
}
