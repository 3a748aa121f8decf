/*
 * Rewrites the player's voice bank in a sound pack, replacing chosen programs' samples with
 * decoded WAV or Ogg clips. Replace finds bank 4 of type 2 and reads the bank header's head and
 * PCM offsets. Programs walks the head's program, tone, keymap and VAG tables to list each
 * distinct VAG entry. For each one, Replace either decodes, resamples, trims, level-matches and
 * VAG-encodes a clip, or copies the old VAG frames. It then writes the new start offset and rate
 * into the head and packs all samples back to back into a new PCM area. Decode and Resample are
 * the helpers that bring a clip to mono 22050 Hz samples.
 */
using System.Buffers.Binary;
using System.Text;
using Rentador.Formats;
using Rentador.Rando.Music;

namespace Rentador.Rando.Npcs;

/// <summary>The player's own pack: bank 4, one voice per program, the PCM
/// inside the pack.</summary>
public static class PlayerSounds
{
    public const int BankType = 2;
    public const int BankNo = 4;
    /// <summary>The pack's rate — and what re-encoded clips go in at.</summary>
    public const int Rate = 22050;

    /// <summary>
    /// Sets the low bit only for "Chris": 0xFFF1 for him, 0xFFF0 for anyone else.
    /// </summary>
    public static ushort KeyOf(string player) => (ushort) (0xFFF0 | (player == "Chris" ? 1 : 0));

    /// <summary>Which clip each of the player's programs stands for.</summary>
    static readonly int[] ClipOf = [0, 3, 1, 2];

    /// <summary>The pack with its bank-4 PCM swapped for the given clips;
    /// programs without a clip keep their own voice.</summary>
    public static byte[] Replace(byte[] pack, IReadOnlyDictionary<int, (byte[] Data, string Name)> clips)
    {
        List<SoundBank> banks = SoundPacks.Parse(pack);
        int index = banks.FindIndex(b => b.Type == BankType && b.BankNo == BankNo);
        if (index < 0) throw new InvalidDataException("The player's sound pack has no bank 4.");

        byte[] bank = banks[index].Data.ToArray();
        uint U32(byte[] b, int offset) => BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(offset));
        // The bank starts with four UInt32 values: head offset, head size, PCM start and PCM
        // length.
        int headAt = (int) U32(bank, 0), headSize = (int) U32(bank, 4), pcmStart = (int) U32(bank, 8), pcmLength = (int) U32(bank, 12);
        // A copy of the head, patched per program below and written back into the rebuilt bank.
        byte[] head = bank.AsSpan(headAt, headSize).ToArray();
        Span<byte> oldPcm = bank.AsSpan(pcmStart, pcmLength);

        using MemoryStream pcm = new();
        // `at` is the offset of the program's VAG entry in the head: a UInt32 sample start, then a
        // UInt16 rate at +4.
        foreach ((int program, int at) in Programs(head))
        {
            int start = (int) U32(head, at), rate;
            // The original sample is decoded even when it is kept, since its level is the target
            // for a replacement.
            short[] original = Vag.Decode(oldPcm, start);
            byte[] samples;

            // Only programs 0 to 3 can be replaced; program 1 takes clip 3, programs 2 and 3 take
            // clips 1 and 2.
            if (program < ClipOf.Length && clips.TryGetValue(ClipOf[program], out var replacement))
            {
                (short[] decoded, int from) = Decode(replacement.Data, replacement.Name);
                decoded = Resample(decoded, from, Rate);

                // Clip 3 may run 3 seconds (66150 samples), every other clip 1.2 seconds (26460
                // samples).
                int limit = (int) (Rate * (ClipOf[program] == 3 ? 3d : 1.2));
                if (decoded.Length > limit) decoded = decoded[..limit];

                // Matched to the clip it stands in for.
                var (recordedRms, recordedPeak) = MusicLibrary.Level([decoded]);
                var (originalRms, _) = MusicLibrary.Level([original]);
                // Gain is matched to the original sample's RMS level. The result is clamped so loud
                // samples saturate instead of wrapping.
                double match = MusicLibrary.MatchGain(recordedRms, recordedPeak, originalRms);
                for (int s = 0; s < decoded.Length; s++)
                    decoded[s] = (short) Math.Clamp(Math.Round(decoded[s] * match), short.MinValue, short.MaxValue);

                samples = Vag.Encode(decoded);
                rate = Rate;
            }
            else
            {
                // Walks 16-byte VAG frames from the start until one whose second byte has bit 0
                // set, and keeps that frame as well.
                int end = start;
                while (end + 16 <= oldPcm.Length && (oldPcm[end + 1] & 1) == 0) end += 16;
                samples = oldPcm[start..Math.Min(oldPcm.Length, end + 16)].ToArray();
                // A kept sample keeps the rate already stored in its head entry.
                rate = BinaryPrimitives.ReadUInt16LittleEndian(head.AsSpan(at + 4));
            }

            // Samples are packed in the order Programs returns them, so each start is the new PCM
            // size so far.
            BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(at), (uint) pcm.Position);
            BinaryPrimitives.WriteUInt16LittleEndian(head.AsSpan(at + 4), (ushort) rate);
            pcm.Write(samples);
        }

        byte[] newPcm = pcm.ToArray();
        // The new bank keeps every byte before the PCM, then the patched head over its old place,
        // then the new PCM.
        byte[] data = new byte[pcmStart + newPcm.Length];
        bank.AsSpan(0, pcmStart).CopyTo(data);
        head.CopyTo(data.AsSpan(headAt));
        newPcm.CopyTo(data.AsSpan(pcmStart));
        // Updates the PCM length field of the bank header; the PCM start stays the same.
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(12), (uint) newPcm.Length);

        banks[index] = new SoundBank(BankType, BankNo, data);
        return SoundPacks.Build(banks);
    }

    /// <summary>Each program together with its head offset, once apiece.</summary>
    public static List<(int Index, int At)> Programs(byte[] head)
    {
        int U32(int p) => (int) BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(p));
        int U16(int p) => BinaryPrimitives.ReadUInt16LittleEndian(head.AsSpan(p));
        // Chunk offsets are UInt32s at head offset 16 + field, so fields 20 to 32 are read from
        // offsets 36 to 48.
        int Chunk(int field) => U32(16 + field);
        int Entry(int chunk, int h)
        {
            // A chunk holds its highest entry index at +12 and a table of UInt32 offsets, relative
            // to the chunk, from +16.
            if (chunk < 0 || chunk + 16 > head.Length || h > U32(chunk + 12)) return -1;
            uint rel = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(chunk + 16 + 4 * h));
            // 0xFFFFFFFF marks an empty slot.
            return rel == 0xFFFFFFFF ? -1 : chunk + (int) rel;
        }

        int programs = Chunk(20), tones = Chunk(24), keymaps = Chunk(28), vags = Chunk(32);
        List<(int, int)> found = [];
        // Inclusive bound: the count field holds the highest index, not the number of entries.
        for (int h = 0; h <= U32(programs + 12); h++)
        {
            int program = Entry(programs, h);
            // Programs that are absent or have a zero byte at +4 are skipped.
            if (program < 0 || head[program + 4] == 0) continue;
            int tone = Entry(tones, U16(program + U32(program)));
            int keymap = tone < 0 ? -1 : Entry(keymaps, U16(tone + 4));
            int vag = keymap < 0 ? -1 : Entry(vags, U16(keymap));
            // Programs sharing a VAG entry are listed once, under the first program index that
            // reaches it.
            if (vag >= 0 && !found.Any(r => r.Item2 == vag)) found.Add((h, vag));
        }
        return found;
    }

    /// <summary>A .wav's or .ogg's samples, mixed to mono, and its rate.</summary>
    public static (short[] Samples, int Rate) Decode(byte[] data, string name)
    {
        if (name.EndsWith(".ogg", StringComparison.OrdinalIgnoreCase))
        {
            var (tracks, oggRate) = MusicLibrary.DecodeOgg(data, 1);
            // Averages tracks 0 and 1 into one mono track.
            return (tracks[0].Zip(tracks[1], (l, r) => (short) ((l + r) / 2)).ToArray(), oggRate);
        }

        // If the WAV has no "fmt " chunk, it is read as mono 16-bit at 22050 Hz.
        int at = 12, channels = 1, rate = Rate, bits = 16;
        ReadOnlySpan<byte> pcm = default;
        // Walks RIFF chunks after the 12-byte RIFF header until the "data" chunk.
        while (at + 8 <= data.Length)
        {
            string tag = Encoding.ASCII.GetString(data, at, 4);
            int size = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(at + 4));
            if (tag == "fmt ")
            {
                channels = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(at + 10));
                rate = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(at + 12));
                bits = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(at + 22));
            }
            else if (tag == "data") { pcm = data.AsSpan(at + 8, Math.Min(size, data.Length - at - 8)); break; }
            // Chunks with an odd size are followed by one pad byte.
            at += 8 + size + (size & 1);
        }
        if (bits != 16) throw new InvalidDataException($"{name}: {bits}-bit WAV, only 16-bit is read.");

        // For example, 4000 bytes of 16-bit stereo give 4000 / 2 / 2 = 1000 frames.
        int frames = pcm.Length / 2 / channels;
        short[] output = new short[frames];
        for (int i = 0; i < frames; i++)
        {
            int sum = 0;
            for (int c = 0; c < channels; c++) sum += BinaryPrimitives.ReadInt16LittleEndian(pcm[((i * channels + c) * 2)..]);
            // Integer division rounds the channel average toward zero.
            output[i] = (short) (sum / channels);
        }
        return (output, rate);
    }

    /// <summary>Straight-line resampling.</summary>
    public static short[] Resample(short[] pcm, int from, int to)
    {
        if (from == to || pcm.Length == 0) return pcm;
        // Output length scales by to/from; 1000 samples at 44100 Hz become 500 at 22050 Hz.
        short[] output = new short[(int) ((long) pcm.Length * to / from)];
        for (int i = 0; i < output.Length; i++)
        {
            // Maps each output sample back to a fractional input position; from 44100 to 22050
            // gives 2i, so t is 0 and every other sample is picked.
            double at = i * (double) from / to;
            int low = (int) at;
            double t = at - low;
            // Indices are clamped so the last positions reuse the final input sample instead of
            // reading past the end.
            short a = pcm[Math.Min(low, pcm.Length - 1)], b = pcm[Math.Min(low + 1, pcm.Length - 1)];
            output[i] = (short) Math.Round(a + (b - a) * t);
        }
        return output;
    }
}
