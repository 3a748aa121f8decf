/*
 * Rebuilds a player model file with a converted body in place of its first model. Layout.Read
 * first splits the file into a length-prefixed model page, a motions section, a run of texture
 * banks and a tail. Replace converts the body with the face texture taken from the first bank. It
 * then writes the page back block by block, copies the motions as they were, swaps the first three
 * texture banks for the converted textures and copies the tail.
 */
using System.Buffers.Binary;
using Rentador.Formats.Models;

namespace Rentador.Rando.Npcs;

public static class PlayerModel
{
    public const string Archive = "SYSTEM.AFS";

    public const int BlinkModels = 2;

    public const int PonytailModel = 4;

    /// <summary>Each player's entries.</summary>
    public static IReadOnlyList<int> EntriesOf(string player) => player == "Chris" ? [11] : [10, 14];

    /// <summary>
    /// A fixed base plus 16 per entry; entry 10 gives 60817920 + 160 = 60818080.
    /// </summary>
    public static uint GlobalIndexOf(int entry) => 60817920u + (uint) entry * 16;

    /// <summary>The file with a converted body in place of its first model
    /// — pages, motions, textures and all.</summary>
    public static byte[] Replace(byte[] file, Pld pld, uint globalIndex)
    {
        Layout layout = Layout.Read(file);
        // The first block that has a parsed model is the body; its index also locates the skin
        // block dropped below.
        int first = layout.Page.Blocks.FindIndex(b => b.Model != null);
        if (first < 0 || layout.Page.Blocks[first].Model.Objects.Count != CharacterRig.Player.Objects)
            throw new InvalidDataException("The player file's first model is not a 22-object body.");

        NjModel body = layout.Page.Blocks[first].Model;
        // First() throws if the first texture bank has no 256×256 picture of image type 5.
        Tim2Picture face = TextureEntry.Read(layout.Textures[0].Data).Pictures.First(p => p.Width == 256 && p.Height == 256 && p.ImageType == 5);

        ConvertedCharacter converted = CharacterConverter.Convert(pld, body, face, globalIndex, CharacterRig.Player);

        using MemoryStream output = new();
        using BinaryWriter writer = new(output);

        // The page: each block put back as it was read — models re-serialized
        // against their own offset.
        using (MemoryStream stream = new())
        using (BinaryWriter pages = new(stream))
        {
            // Starts at -1 so the first model block seen brings it to 0.
            int model = -1;
            foreach ((ModelPageBlock block, int i) in layout.Page.Blocks.Select((b, i) => (b, i)))
            {
                // Model blocks are counted from zero, so PonytailModel is the fifth one.
                if (block.Kind == ModelPageBlockKind.Model) model++;
                // The skin table directly before the replaced model is dropped. The converted page
                // carries a single model block, which Single() enforces.
                if (i == first - 1 && block.Kind == ModelPageBlockKind.Skin) continue;
                // Empty blocks become a bare zero length with no payload.
                if (block.Kind == ModelPageBlockKind.Empty) { pages.Write(0); continue; }

                byte[] data;
                if (i == first)
                    data = converted.Page.Blocks.Single().Model.ToBytes((int) stream.Position + 4);
                else if (block.Kind == ModelPageBlockKind.Model && model == PonytailModel)
                {
                    NjModel? ponytail = block.Model;
                    if (ponytail != null)
                    {
                        // The hide flag is set on every object of the ponytail model only. All
                        // other blocks go back byte for byte.
                        foreach (NjObject obj in ponytail.Objects) obj.EvalFlags |= NjObject.EvalHide;
                        data = ponytail.ToBytes((int) stream.Position + 4);
                    }
                    else data = block.Data;
                }
                else data = block.Data;

                // Every non-empty block is stored as an Int32 length followed by its bytes.
                pages.Write(data.Length);
                pages.Write(data);
            }

            // A length of -1 marks the end of the block list; the page's own trailing bytes follow
            // it.
            pages.Write(-1);
            pages.Write(layout.Page.Tail);
            pages.Flush();

            // This length prefix is the one Layout.Read takes from offset 0.
            writer.Write((int) stream.Length);
            writer.Write(stream.ToArray());
        }

        // Copies the two length-prefixed motion chunks unchanged.
        writer.Write(file, layout.MotionsAt, layout.TexturesAt - layout.MotionsAt);

        byte[] textures = converted.Textures.ToBytes();
        foreach (((byte[] Data, bool Aligned) original, int i) in layout.Textures.Select((t, i) => (t, i)))
        {
            // The same converted texture bytes take the place of each of banks 0, 1 and 2; later
            // banks are kept.
            byte[] data = i <= 2 ? textures : original.Data;
            // The high bit of the length flags a bank whose data starts on a 32-byte boundary, as
            // Layout.Read expects.
            writer.Write(data.Length | (original.Aligned ? unchecked((int) 0x80000000) : 0));
            // Pads to a multiple of 32 from the start of the output, matching the reader's
            // rounding of the file offset.
            if (original.Aligned) while (output.Position % 32 != 0) writer.Write((byte) 0);
            writer.Write(data);
        }

        // Everything after the last recognised texture bank is copied as is.
        writer.Write(file, layout.TailAt, file.Length - layout.TailAt);
        writer.Flush();
        return output.ToArray();
    }

    public sealed record Layout(ModelPage Page, int MotionsAt, int TexturesAt, IReadOnlyList<(byte[] Data, bool Aligned)> Textures, int TailAt)
    {
        public static Layout Read(byte[] file)
        {
            int Int(int at) => BinaryPrimitives.ReadInt32LittleEndian(file.AsSpan(at));

            int pageLength = Int(0);
            ModelPage page = ModelPage.Read(file.AsSpan(4, pageLength));
            int motionsAt = 4 + pageLength;
            int at = motionsAt;
            // Skips two length-prefixed chunks (each 4 + length bytes) to reach the texture banks.
            at += 4 + Int(at);
            at += 4 + Int(at);
            int texturesAt = at;

            List<(byte[], bool)> banks = [];
            // Texture banks are read until a header does not describe a plausible TIM2 bank;
            // whatever follows is the tail.
            while (at + 4 <= file.Length)
            {
                uint raw = BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan(at));
                bool aligned = (raw & 0x80000000) != 0;
                // An aligned bank's data is rounded up to 32: a header at 100 gives (104 + 31) &
                // ~31 = 128.
                int data = aligned ? (at + 4 + 31) & ~31 : at + 4;
                raw &= 0x7FFFFFFF;
                // Stops on a length under 0x20, a bank running past the file, or data not starting
                // with the TIM2 code.
                if (raw < 0x20 || data + raw > file.Length || BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan(data)) != TextureRecord.Tim2Code) break;
                banks.Add((file.AsSpan(data, (int) raw).ToArray(), aligned));
                at = data + (int) raw;
            }
            if (banks.Count == 0) throw new InvalidDataException("The player file has no textures for its body.");
            // `at` is where scanning stopped, so the tail starts at the first bytes not taken as a
            // bank.
            return new Layout(page, motionsAt, texturesAt, banks, at);
        }
    }
}
