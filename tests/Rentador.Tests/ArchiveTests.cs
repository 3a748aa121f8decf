/*
 * Checks the archive layer: PRS compression round-trips, AFS writing that replaces and appends
 * entries, a room archive that rewrites only the rooms it is given, and the two text forms of room
 * ids. Each test writes into its own temporary folder, which Dispose deletes with everything in
 * it.
 */
using Rentador.Formats;
using Rentador.Formats.Rdx;

namespace Rentador.Tests;

public sealed class ArchiveTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("rentador-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void PrsRoundTrips()
    {
        // A fixed seed keeps the random block, and so the compressed size checked below, the same
        // on every run.
        var random = new Random(7);
        var block = new byte[600];
        random.NextBytes(block);
        // Literals, short matches, runs past 256 (extended form) and repeats further than 256 back
        // (long form).
        byte[] mixed = [.. block, .. new byte[700], .. block, 1, 2, 3, 1, 2, 3, 1, 2, .. block.AsSpan(100, 7), .. block];
        // The empty and one-byte inputs cover the edges where no match can be found.
        foreach (var data in new[] { [], [42], mixed })
        {
            Assert.Equal(data, Prs.Decompress(Prs.Compress(data)));
        }
        // mixed is 600 + 700 + 600 + 8 + 7 + 600 = 2515 bytes, and 600 random bytes barely
        // compress, so staying under 1000 shows the repeated block and the zero run were matched
        // rather than stored as literals.
        Assert.True(Prs.Compress(mixed).Length < 1000);
    }

    [Fact]
    public void AfsWriterReplacesAndAppends()
    {
        var first = Path.Combine(_dir, "a.afs");
        AfsWriter.Write([[1, 2, 3], [], new byte[3000]], first);
        var second = Path.Combine(_dir, "b.afs");
        using (var source = AfsArchive.Open(first))
        {
            // Entry 1 is replaced and entry 5 lies past the source's three entries; as the checks
            // below show, the gaps 3 and 4 take the last argument's bytes.
            AfsWriter.Write(source, new Dictionary<int, byte[]> { [1] = [9], [5] = [8, 8] }, second, [5]);
        }

        using var afs = AfsArchive.Open(second);
        Assert.Equal(6, afs.Count);
        Assert.Equal([1, 2, 3], afs.ReadEntry(0));
        Assert.Equal([9], afs.ReadEntry(1));
        Assert.Equal(new byte[3000], afs.ReadEntry(2));
        Assert.Equal([5], afs.ReadEntry(3));
        Assert.Equal([5], afs.ReadEntry(4));
        Assert.Equal([8, 8], afs.ReadEntry(5));
        Assert.Equal([0, 1, 2, 3, 4, 5], afs.Entries.Select(e => e.Index));
    }

    [Fact]
    public void RoomArchiveWritesChangedRoomsAndKeepsTheRest()
    {
        // A table makes the file reach the tables' start, which an empty builder's does not.
        static RdxFile Room(int lights) => new RdxFile.Builder { Lighting = new byte[4], LightingCount = lights }.ToFile();
        var plain = Room(0);
        var path = Path.Combine(_dir, "RDX_LNK.AFS");
        AfsWriter.Write([.. RoomTable.All.Select(_ => Prs.Compress(plain.Data.Span))], path);
        var changed = RoomId.ParseBioRand("70A0");
        var output = Path.Combine(_dir, "out.afs");
        // Only 70A0 is handed over, so every other room must come back byte for byte as the plain
        // room.
        new RoomArchive(path).WriteModified(output, new Dictionary<RoomId, RdxFile> { [changed] = Room(3) });

        var rooms = new RoomArchive(output);
        Assert.Equal(3, rooms.ReadRoom(changed).LightingCount);
        Assert.All(RoomTable.All.Where(r => r != changed), r => Assert.Equal(plain.Data.ToArray(), rooms.ReadExpanded(r)));
    }

    [Fact]
    public void RoomIdTextForms()
    {
        Assert.Equal(205, RoomTable.All.Count);
        Assert.Equal(RoomTable.All.Order(), RoomTable.All);
        Assert.All(RoomTable.All, r =>
        {
            Assert.Equal(r, RoomId.ParseBioRand(r.BioRandId));
            Assert.Equal(r, RoomId.ParseName(r.Name));
        });
        // The first hex digit is the stage (A = 10), the next two the room (0x15), the last the
        // variant (0).
        Assert.Equal(new RoomId(10, 0x15, 0), RoomId.ParseBioRand("A150"));
        Assert.Equal("ROOM_8_16_1", RoomId.ParseBioRand("8161").Name);
        // Too short, too long, non-hex digits, a leading space and a sign must all fail in both
        // the Try form and the throwing form.
        foreach (var bad in new[] { "100", "10000", "1G00", "100X", " 100", "-100" })
        {
            Assert.False(RoomId.TryParseBioRand(bad, out _));
            Assert.Throws<FormatException>(() => RoomId.ParseBioRand(bad));
        }
        Assert.Throws<FormatException>(() => RoomId.ParseName("ROOM_1-00_0"));
    }
}
