using Rentador.Formats;
using Rentador.Formats.Models;
using Rentador.Formats.Rdx;
using Rentador.Rando;
using Rentador.Rando.Data;
using Rentador.Rando.Items;
using Rentador.Rando.Npcs;
using Rentador.Stubs;

namespace Rentador.Tests;

public sealed class NpcJobTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("rentador-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private static byte[] Entry(string dir, string archive, int entry)
    {
        using var afs = AfsArchive.Open(Path.Combine(dir, archive));
        return afs.ReadEntry(entry);
    }

    private static Pld LibraryPld => Pld.Read(StandInCharacters.PlayerPld(0));

    [Fact]
    public void GenerateGivesLibraryLooksThenWithoutLibraryDerangesTheStockOnes()
    {
        var (game, mod, settings) = (StandInGame.GameDir, Path.Combine(_dir, "mod"), Path.Combine(_dir, "settings.json"));
        File.WriteAllText(settings, """{ "Seed": 7, "RandomItems": false, "RandomMusic": false, "RandomNpcs": true, "NpcCharacters": ["ana.guard", "zed.gone"], "RandomPlayers": true, "ClaireLook": "ben.medic" }""");

        Assert.Equal(0, Program.Main(["generate", game, mod, settings, "--library", StandInGame.LibraryDir]));
        var spoiler = File.ReadAllText(Path.Combine(mod, "spoiler.txt"));
        Assert.Contains("Claire   looks and sounds like Ben", spoiler);
        Assert.Contains("left out: Zed", spoiler);
        // Both players' bodies are converted; portraits, hurt sounds and voice lines are replaced.
        foreach (var entry in new[] { 10, 11, 14 })
            Assert.Equal(["bio00", "bio01"], PlayerModel.Layout.Read(Entry(mod, "SYSTEM.AFS", entry)).Page.Models.First().Textures);
        Assert.NotEqual(Entry(game, "STATUS1.AFS", 145), Entry(mod, "STATUS1.AFS", 145));
        using (var sounds = SoundPacks.Open(new GameData(game), 1))
        {
            var claire = sounds.Keys.ToList().IndexOf(0xFFF0);
            Assert.NotEqual(sounds.Afs.ReadEntry(claire), Entry(mod, "SOUND1.AFS", claire));
        }
        Assert.NotEqual(Entry(game, "VOICE1.AFS", 3), Entry(mod, "VOICE1.AFS", 3));
        // Claire's NPC room holds the converted body.
        var room = new RdxFile(Prs.Decompress(Entry(mod, "RDX_LNK.AFS", RoomTable.IndexOf(RoomId.ParseBioRand("9020")))));
        var npc = RdxEnemyLayout.Read(room).Enemies[0];
        Assert.Equal(13, ModelPage.Read(npc.Model.Span).Models.Single().Objects.Count(o => o.Model != null));

        // Without a library the two NPCs trade looks, the players stay and their files go.
        Assert.Equal(0, Program.Main(["generate", game, mod, settings]));
        spoiler = File.ReadAllText(Path.Combine(mod, "spoiler.txt"));
        Assert.Contains("NPCs: Warden as Doctor, Doctor as Warden", spoiler);
        Assert.Contains("Claire and Chris: unchanged", spoiler);
        Assert.All(new[] { "SYSTEM.AFS", "STATUS1.AFS", "SOUND1.AFS" }, f => Assert.False(File.Exists(Path.Combine(mod, f))));

        // A library of one character: Claire takes it and Chris keeps his own look.
        var library = CharacterLibrary.Open(StandInGame.LibraryDir)!;
        Assert.Equal(["Claire"], Generator.PlayerLooks(new RandoSettings(), new CharacterLibrary { Directory = library.Directory, Characters = [library.Characters[0]] }).Keys);
    }

    [Fact]
    public void ConverterFitsThePldOnTheRigWithAPagePerKey()
    {
        var (model, textures) = StandInCharacters.LookModel(91);
        var skeleton = ModelPage.Read(model).Models.Single();
        var template = TextureEntry.Read(textures).Pictures[0];
        var pld = LibraryPld;

        var converted = CharacterConverter.Convert(pld, skeleton, template);
        var body = converted.Page.Models.Single();
        Assert.Equal(27, body.Objects.Count);
        // Parts 0-7 draw on page 0 and 8-14 on page 1: one 256×256 picture (and name) each.
        Assert.Equal(["bio00", "bio01"], body.Textures);
        Assert.All(converted.Textures.Pictures, p => Assert.Equal((256, 256), (p.Width, p.Height)));
        Assert.Equal(2, converted.Textures.Pictures.Count);

        // The feet stay on the skeleton's floor; the limbs take the PLD's lengths at the skeleton's stature.
        var rig = CharacterRig.Npc;
        var (before, after) = (skeleton.BindPositions(), body.BindPositions());
        Assert.Equal(before[rig.RightAnkle].Y + before[rig.LeftAnkle].Y, after[rig.RightAnkle].Y + after[rig.LeftAnkle].Y, 0.5);
        var rest = pld.Armature.RestPositions();
        var scale = CharacterConverter.Stature(before, rig.Neck, rig.RightAnkle, rig.LeftAnkle) / -CharacterConverter.Stature(rest, 8, 4, 7);
        Assert.Equal((rest[10] - rest[9]).Length() * scale, (after[rig.RightElbow] - after[rig.RightShoulder]).Length(), 0.5);

        // A body of another rig's size is refused.
        Assert.Throws<ArgumentException>(() => CharacterConverter.Convert(pld, skeleton, template, rig: CharacterRig.Player));
    }

    [Fact]
    public void PlayerModelReplacesTheBodyAndKeepsTheRest()
    {
        var file = Entry(StandInGame.GameDir, "SYSTEM.AFS", 10);
        var (before, after) = (PlayerModel.Layout.Read(file), PlayerModel.Layout.Read(PlayerModel.Replace(file, LibraryPld, PlayerModel.GlobalIndexOf(10))));

        // The skin table before the body is dropped; the converted body leads.
        Assert.Equal(ModelPageBlockKind.Skin, before.Page.Blocks[0].Kind);
        Assert.Equal(22, after.Page.Blocks[0].Model!.Objects.Count);
        Assert.Equal(before.Page.Blocks.Count - 1, after.Page.Blocks.Count);
        // The ponytail (fifth model) is flagged; the other blocks go back byte for byte.
        Assert.All(after.Page.Blocks[^1].Model!.Objects, o => Assert.Equal(8u, o.EvalFlags & 8));
        Assert.Equal(before.Page.Blocks[2..^1].Select(b => b.Data), after.Page.Blocks[1..^1].Select(b => b.Data));
        // Motions, the fourth bank and the tail are kept; the first three banks hold the new textures.
        var motions = (after.TexturesAt - after.MotionsAt, before.TexturesAt - before.MotionsAt);
        Assert.Equal(motions.Item2, motions.Item1);
        Assert.Equal(before.Textures[3].Data, after.Textures[3].Data);
        Assert.All(after.Textures.Take(3), t => Assert.Equal(2, TextureEntry.Read(t.Data).Pictures.Count));
        Assert.True(after.Textures[0].Aligned);
    }

    [Fact]
    public void PlayerSoundsReplaceOnlyTheClipsGiven()
    {
        var pack = StandInCharacters.PlayerPack("Claire");
        List<short[]> Samples(byte[] p)
        {
            var bank = SoundPacks.Parse(p).Single(b => b.BankNo == PlayerSounds.BankNo).Data.ToArray();
            var head = bank.AsSpan(BitConverter.ToInt32(bank, 0), BitConverter.ToInt32(bank, 4)).ToArray();
            var pcm = bank.AsSpan(BitConverter.ToInt32(bank, 8), BitConverter.ToInt32(bank, 12)).ToArray();
            return [.. PlayerSounds.Programs(head).Select(q => Vag.Decode(pcm, BitConverter.ToInt32(head, q.At)))];
        }
        var stock = Samples(pack);

        // Without clips every program keeps its sample.
        Assert.Equal(stock, Samples(PlayerSounds.Replace(pack, new Dictionary<int, (byte[], string)>())));

        // Clip 0 (program 0) is cut to 1.2 s; the other programs keep theirs.
        var replaced = Samples(PlayerSounds.Replace(pack, new Dictionary<int, (byte[], string)> { [0] = (StandInMusic.Clip("calm"), "0.ogg") }));
        Assert.Equal(26460, replaced[0].Length);
        Assert.Equal(stock[1..], replaced[1..]);

        Assert.Throws<InvalidDataException>(() => PlayerSounds.Replace(SoundPacks.Build([new SoundBank(2, 3, new byte[16])]), new Dictionary<int, (byte[], string)>()));
    }

    [Fact]
    public void WithoutLibraryNoNpcKeepsItsOwnLook()
    {
        var data = RandoData.Load();
        for (int seed = 0; seed < 4; seed++)
        {
            var rooms = StandInGame.Rooms;
            var looks = new NpcRandomizer(data, rooms, Rng.For(seed, "npcs")).Apply(new ItemPatcher(data, rooms)).Looks;
            Assert.All(data.Npcs.Characters, c => Assert.NotEqual(c.Name, looks[c.Name]));
        }
    }
}
