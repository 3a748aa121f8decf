using System.Buffers.Binary;

namespace Rentador.Formats.Models;

/// <summary>
/// One block of an NJM page.
/// <para>
/// A page is one block after another. A 4-byte count, then that many bytes; a count of
/// zero is an empty block. The page ends on the <c>0xFFFFFFFF</c> count, and what follows
/// it is the page's own tail. The blocks are models, skin tables and masks.
/// </para>
/// </summary>
public sealed class ModelPageBlock
{
    public required ModelPageBlockKind Kind { get; init; }

    /// <summary>The block's bytes, as many as its count.</summary>
    public byte[] Data { get; init; } = [];

    /// <summary>The model, when the block is one and reads.</summary>
    public NjModel? Model { get; set; }

    /// <summary>Block that holds a model.</summary>
    public static ModelPageBlock FromModel(NjModel model)
    {
        return new()
        {
            Kind = ModelPageBlockKind.Model,
            Model = model
        };
    }

    /// <summary>Block that holds a skin.</summary>
    public static ModelPageBlock FromSkin(SkinData skin)
    {
        return new()
        {
            Kind = ModelPageBlockKind.Skin,
            Data = skin.ToBytes()
        };
    }
}

/// <summary>One NJM page.</summary>
public sealed class ModelPage
{
    /// <summary>Id before the skin data: <c>'SKIN'</c>.</summary>
    public const uint SkinMagic = 0x4E49_4B53;

    /// <summary>Id before the mask data: <c>'MASK'</c>.</summary>
    public const uint MaskMagic = 0x4B53_414D;

    /// <summary>Every block, in order.</summary>
    public List<ModelPageBlock> Blocks { get; } = [];

    /// <summary>The models the blocks hold.</summary>
    public IEnumerable<NjModel> Models => Blocks.Select(b => b.Model).OfType<NjModel>();

    /// <summary>Bytes after the end count: what the page carries that is not a block.</summary>
    public byte[] Tail { get; set; } = [];

    /// <summary>Reads a page.</summary>
    /// <exception cref="InvalidDataException">
    /// The page has no end count, or a block runs past it.
    /// </exception>
    public static ModelPage Read(ReadOnlySpan<byte> data)
    {
        var page = new ModelPage();
        var pos = 0;

        while (true)
        {
            if (pos + 4 > data.Length)
                throw new InvalidDataException("Model page has no end marker.");

            var count = BinaryPrimitives.ReadUInt32LittleEndian(data[pos..]);
            pos += 4;
            // The end count is tested first, so 0xFFFFFFFF is never taken as a block size.
            if (count == 0xFFFF_FFFF)
                break;

            // A zero count holds no bytes and no id, so the block keeps empty Data and is written
            // back as a lone zero.
            if (count == 0)
            {
                page.Blocks.Add(new()
                {
                    Kind = ModelPageBlockKind.Empty
                });
                continue;
            }

            // An int plus a uint is summed as a long, so a count near 4 GiB cannot wrap past this
            // check.
            if (pos + count > data.Length)
                throw new InvalidDataException($"Model page block at 0x{pos - 4:X} runs past the end.");

            var block = data.Slice(pos, (int)count);
            var id = BinaryPrimitives.ReadUInt32LittleEndian(block);
            // Any id that is neither MASK nor SKIN makes the block a model block.
            var kind =
                id == MaskMagic
                    ? ModelPageBlockKind.Mask
                    : id == SkinMagic
                        ? ModelPageBlockKind.Skin
                        : ModelPageBlockKind.Model;

            // Data is kept even for a model block. When the chunk test fails, Model stays null and
            // the bytes are written back unchanged.
            page.Blocks.Add(new()
            {
                Kind = kind,
                Data = block.ToArray(),
                Model = kind == ModelPageBlockKind.Model && NjModel.IsChunkModel(block)
                    ? NjModel.Read(block)
                    : null
            });

            pos += (int)count;
        }

        // Everything after the end count is kept as it is, so it survives a round trip.
        page.Tail = data[pos..].ToArray();
        return page;
    }

    /// <summary>
    /// Lays the page down.
    /// <para>
    /// Each block is its count, four bytes, then its bytes; an empty block is a zero count.
    /// A block that holds a model is written from the model. Then <c>-1</c> and the tail.
    /// </para>
    /// </summary>
    public byte[] ToBytes()
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);

        foreach (var block in Blocks)
        {
            if (block.Kind == ModelPageBlockKind.Empty)
            {
                writer.Write(0);
                continue;
            }

            // The model's offsets start where its bytes will, which is just past the count.
            var bytes = block.Model is not null
                ? block.Model.ToBytes((int)stream.Position + 4)
                : block.Data;

            // The count comes from the bytes actually written, so a rebuilt model records its new
            // size. After a 100-byte first block, a second model's bytes start at 4 + 100 + 4 =
            // 108.
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }

        // As an int, -1 is the 0xFFFFFFFF end count that Read stops on.
        writer.Write(-1);
        writer.Write(Tail);
        writer.Flush();
        return stream.ToArray();
    }
}
