/*
 * Swaps the looks of the game's NPCs and, optionally, of player characters, then plans the room,
 * model, status-screen and voice changes that go with the new looks. Apply is the entry point. It
 * picks a look for each character and builds a replacement model for each changed character. It
 * registers a rebuild for every room whose enemy layout can take the swap, and returns an
 * NpcResult holding the assignment, player files, hurt sounds, status images and voice swaps. The
 * static Write methods later turn those results into output archives, reading the stock archives
 * from the game directory and deleting stale outputs when there is nothing to write.
 */
using Rentador.Formats;
using Rentador.Formats.Models;
using Rentador.Formats.Rdx;
using Rentador.Rando.Data;
using Rentador.Rando.Items;
using Rentador.Rando.Music;

namespace Rentador.Rando.Npcs;

/// <summary>
/// With shuffle false, NPCs keep their own looks and the library ids in characters are ignored;
/// players maps a player character name to a requested library look id.
/// </summary>
public sealed class NpcRandomizer(RandoData data, RoomArchive archive, Rng rng, CharacterLibrary? library = null, IReadOnlyList<string>? characters = null, IReadOnlyDictionary<string, string>? players = null, bool shuffle = true) {
    private readonly RandoData data = data;
    private readonly RoomArchive archive = archive;
    private readonly Rng rng = rng;
    private readonly CharacterLibrary? library = library;
    private readonly IReadOnlyList<string>? characters = characters;
    private readonly IReadOnlyDictionary<string, string>? players = players;
    private readonly bool shuffle = shuffle;

    public NpcResult Apply(ItemPatcher rooms) {
        // Look ids are lowercased so they match library ids and the keys of the Pld maps below.
        var playerLooks = (this.players ?? new Dictionary<string, string>())
            .ToDictionary(x => x.Key, x => x.Value.ToLowerInvariant());
        // Player characters join the working set only when a look was requested for them, so
        // unrequested players never get models, enemy types or voice changes.
        var characters = this.data.Npcs.Characters
            .Concat(this.data.Npcs.Players.Where(p => playerLooks.ContainsKey(p.Name)))
            .ToList();
        var byName = characters.ToDictionary(c => c.Name);
        IReadOnlyList<string> bioRandSource = this.shuffle ? this.characters ?? [] : [];
        var bioRandChars = bioRandSource.Select(c => c.ToLowerInvariant()).ToHashSet();
        var plds = this.ReadPlds(bioRandChars);
        var forPlayers = this.ReadPlds(playerLooks.Values.ToHashSet());
        // Any requested id that did not load, whether absent from the library, unreadable or too
        // small, is reported once, sorted ordinally so the list is stable.
        var missing = bioRandChars.Concat(playerLooks.Values).Where(c => !plds.ContainsKey(c) && !forPlayers.ContainsKey(c))
            .Distinct().Order(StringComparer.Ordinal).ToList();
        var names = this.data.Npcs.Characters.Select(c => c.Name).ToList();
        // Three cases: no shuffle maps every NPC to itself; shuffle with no library models
        // deranges the stock NPCs; otherwise each NPC draws from stock names plus loaded library
        // ids, so there are more looks than NPCs.
        var looks = !this.shuffle ? names.ToDictionary(n => n, n => n)
            : plds.Count == 0 ? this.Derange(names)
                : this.Assign(names, [.. names,
                    ..plds.Keys]);
        // A requested player look that failed to load falls back to the player's own name, which
        // later steps treat as unchanged.
        foreach (var (player, look) in playerLooks) {
            looks[player] = forPlayers.ContainsKey(look) ? look : player;
        }

        // TryAdd keeps the NPC entry when an id was loaded for both, so one Pld map serves both
        // model conversion and player files.
        foreach (var (player, pld) in forPlayers) {
            plds.TryAdd(player, pld);
        }

        var originalModels = new Dictionary<string, (ReadOnlyMemory<byte> Model, ReadOnlyMemory<byte>[] Textures)>();
        // Each character's Look is a "room:index" reference to the enemy whose stock model and
        // textures define that character; texture indexes are resolved to the room's texture
        // groups.
        foreach (var c in characters) {
            var (room, k) = ParseLook(c.Look);
            var layout = RdxEnemyLayout.Read(this.archive.ReadRoom(room));
            var e = layout.Enemies[k];
            originalModels[c.Name] = (e.Model, e.Textures.Select(t => layout.TextureGroups[t]).ToArray());
        }

        var lookOf = new Dictionary<string, (ReadOnlyMemory<byte> Model, ReadOnlyMemory<byte>[] Textures)>();
        // k is the position in characters, players included, and gives each converted character
        // its own block of 16 global indexes, e.g. k = 2 starts at FirstGlobalIndex + 32.
        foreach (var (c, k) in characters.Select((c, k) => (c, k))) {
            if (looks[c.Name] == c.Name) {
                continue;
            }

            var donor = looks[c.Name];
            // Stock donors lend their unmodified model and textures; library donors are converted
            // onto this character's own model.
            if (!NpcResult.IsBioRand(donor)) {
                lookOf[c.Name] = originalModels[donor];
                continue;
            }

            var (model, textures) = originalModels[c.Name];
            // The first model on the character's own page is the template and the first 256x256
            // picture of image type 5 among its textures is the garment; First throws if either is
            // absent.
            var page = ModelPage.Read(model.Span);
            var template = page.Models.First();
            var garment = textures.SelectMany(t => TextureEntry.Read(t.Span).Pictures).First(p => p is { Width: 256, Height: 256, ImageType: 5 });
            var converted = CharacterConverter.Convert(plds[donor], template, garment, CharacterConverter.FirstGlobalIndex + (uint)(k * 16));
            lookOf[c.Name] = (converted.Page.ToBytes(), [converted.Textures.ToBytes()]);
        }

        // ToDictionary throws if two characters list the same enemy type.
        var typeOf = characters.SelectMany(c => c.Types.Select(t => (Type: t, Name: c.Name))).ToDictionary(x => x.Type, x => x.Name);
        var predicted = new List<RoomId>();
        var skipped = new List<RoomId>();
        foreach (var id in RoomTable.All) {
            var layout = RdxEnemyLayout.Read(this.archive.ReadRoom(id));
            var targets = layout.Enemies.Where(e => typeOf.ContainsKey(e.Type) && looks[typeOf[e.Type]] != typeOf[e.Type]).ToList();
            if (targets.Count == 0) {
                continue;
            }

            // Rooms with an inconsistent layout or any enemy without a model are recorded as
            // skipped rather than rewritten.
            if (!layout.IsConsistent || layout.Enemies.Any(e => !e.HasModel)) {
                skipped.Add(id);
                continue;
            }

            // Each target keeps its own index, type, model version, motion and entry effect, takes
            // the replacement model and textures, and passes the high byte of its entry index.
            var plan = targets.ToDictionary(e => e.Index, e => {
                var (model, textures) = lookOf[typeOf[e.Type]];
                return new RdxEnemyDonor(id, e.Index, e.Type, e.ModelVersion,
                    e.Entry.Effect, (byte)(e.Entry.Index >> 8), model, e.Motion,
                    textures);
            });
            // The rewrite runs once here on the room's current bytes as a trial; a result over the
            // fixed size limit, a conflict or invalid data marks the room skipped with no rebuild
            // registered.
            try {
                if (RdxEnemyRewriter.Replace(rooms.Current(id), plan).Length > 11094912) {
                    skipped.Add(id);
                    continue;
                }
            } catch (Exception e) when (e is RdxEnemyRewriter.ConflictException or InvalidDataException) {
                skipped.Add(id);
                continue;
            }

            // The same plan runs again when the patcher rebuilds the room, so predicted lists
            // rooms expected to change, not rooms already written.
            rooms.SetRebuild(id, file => RdxEnemyRewriter.Replace(file, plan));
            predicted.Add(id);
        }

        return new NpcResult(looks, predicted, skipped, this.Voices(looks, byName)) {
            MissingCharacters = missing,
            PlayerFiles = this.PlayerFiles(looks, plds),
            PlayerSounds = this.HurtSounds(looks),
            StatusLooks = this.StatusLooks(looks)
        };
    }

    private Dictionary<string, Pld> ReadPlds(IReadOnlySet<string> ids) {
        var result = new Dictionary<string, Pld>();
        // Without a library nothing is found, so every requested id ends up in missing.
        var found = this.library?.Characters.Where(c => ids.Contains(c.Id)) ?? [];
        foreach (var c in found) {
            try {
                var pld = Pld.Read(CharacterLibrary.ReadPld(c));
                // Models under 15 bones or 15 mesh parts are dropped, and read failures of the
                // listed kinds are swallowed, so a bad library entry just counts as not loaded.
                if (pld.Armature.Count >= 15 && pld.Mesh.Parts.Count >= 15) {
                    result[c.Id] = pld;
                }
            } catch (Exception e) when (e is InvalidDataException or NotSupportedException or IOException or IndexOutOfRangeException or ArgumentOutOfRangeException) {
            }
        }

        return result;
    }

    private Dictionary<int, byte[]> PlayerFiles(Dictionary<string, string> looks, Dictionary<string, Pld> plds) {
        var result = new Dictionary<int, byte[]>();
        var swapped = this.data.Npcs.Players.Where(p => looks.TryGetValue(p.Name, out var look) && NpcResult.IsBioRand(look)).ToList();
        // Player files are rebuilt from the game's own player archive, so without GameData nothing
        // is produced.
        if (swapped.Count == 0 || this.archive.Data is not GameData game) {
            return result;
        }

        using var system = AfsArchive.Open(Path.Combine(game.Directory, PlayerModel.Archive));
        foreach (var c in swapped) {
            // Every archive entry of the player is rebuilt with the donor Pld and that entry's
            // global index; result is keyed by entry number.
            foreach (var entry in PlayerModel.EntriesOf(c.Name)) {
                result[entry] = PlayerModel.Replace(system.ReadEntry(entry), plds[looks[c.Name]], PlayerModel.GlobalIndexOf(entry));
            }
        }

        return result;
    }

    /// <summary>Status images for bio-rand player looks, keyed 1 for Chris and 0 otherwise. Stock looks are already there.</summary>
    private Dictionary<int, StatusLook> StatusLooks(Dictionary<string, string> looks) {
        var result = new Dictionary<int, StatusLook>();
        foreach (var c in this.data.Npcs.Players) {
            if (!looks.TryGetValue(c.Name, out var look) || !NpcResult.IsBioRand(look)) {
                continue;
            }

            // A player whose look is missing from the library or has no face image gets no entry,
            // so the stock image stays.
            if (this.library?.Get(look) is not LibraryCharacter donor) {
                continue;
            }

            if (CharacterLibrary.ReadFace(donor) is byte[] face) {
                // Non-Chris players share key 0, so if several have library looks the last one in
                // Players wins.
                result[(c.Name == "Chris") ? 1 : 0] = new StatusLook(StatusScreen.NameOf(look), face);
            }
        }

        return result;
    }

    private Dictionary<ushort, IReadOnlyDictionary<int, (byte[] Bytes, string Name)>> HurtSounds(Dictionary<string, string> looks) {
        var result = new Dictionary<ushort, IReadOnlyDictionary<int, (byte[] Bytes, string Name)>>();
        foreach (var c in this.data.Npcs.Players) {
            if (this.library is null || !looks.TryGetValue(c.Name, out var look) || !NpcResult.IsBioRand(look)) {
                continue;
            }

            // Clips keep the library's integer keys with their Ogg bytes and name; a player with
            // no clips gets no entry, leaving stock sounds.
            var clips = this.library.HurtClips(look).ToDictionary(x => x.Key, x => (Bytes: CharacterLibrary.ReadOgg(x.Value), x.Value.Name));
            if (clips.Count != 0) {
                result[PlayerSounds.KeyOf(c.Name)] = clips;
            }
        }

        return result;
    }

    public static void WritePlayers(GameData game, IReadOnlyDictionary<int, byte[]> files, string directory) {
        var target = Path.Combine(directory, PlayerModel.Archive);
        // An empty set removes any archive left by an earlier run instead of leaving stale output.
        if (files.Count == 0) {
            if (File.Exists(target)) {
                File.Delete(target);
            }

            return;
        }

        using var original = AfsArchive.Open(Path.Combine(game.Directory, PlayerModel.Archive));
        AfsWriter.Write(original, files.ToDictionary(x => x.Key, x => x.Value), target);
    }

    public static void WriteStatus(GameData game, IReadOnlyDictionary<int, StatusLook> looks, string directory) {
        // Each status archive is deleted when there are no looks, otherwise copied from stock with
        // entry 145 rebuilt from its stock bytes.
        foreach (var name in StatusScreen.Archives) {
            var target = Path.Combine(directory, name);
            if (looks.Count == 0) {
                if (File.Exists(target)) {
                    File.Delete(target);
                }

                continue;
            }

            using var original = AfsArchive.Open(Path.Combine(game.Directory, name));
            AfsWriter.Write(original, new Dictionary<int, byte[]> { [145] = StatusScreen.Make(original.ReadEntry(145), looks) }, target);
        }
    }

    private Dictionary<string, string> Assign(List<string> names, List<string> pool) {
        // Each name takes the first shuffled look that is neither its own nor already taken; with
        // names A, B and pool B, x, A, A gets B and B skips B and gets x.
        var shuffled = this.rng.Shuffle(pool);
        var result = new Dictionary<string, string>();
        foreach (var name in names) {
            var pick = shuffled.First(l => l != name && !result.ContainsValue(l));
            result[name] = pick;
        }

        return result;
    }

    private Dictionary<string, string> Derange(List<string> names) {
        // Reshuffles until no name lands on itself, giving up after 100 retries and keeping the
        // last order; a single name can never be deranged, so it maps to itself.
        for (var t = 0; ; t++) {
            var order = this.rng.Shuffle(names);
            // For names A, B, C, the order B, C, A is accepted, while A, C, B is rejected because
            // A stays A.
            if (t >= 100 || !names.Where((n, i) => order[i] == n).Any()) {
                return names.Select((n, i) => (name: n, look: order[i])).ToDictionary(x => x.name, x => x.look);
            }
        }
    }

    private static (RoomId Room, int Index) ParseLook(string look) {
        // The part before the colon is parsed as a room name and the part after as the enemy
        // index; int.Parse throws on a non-number.
        var s = look.Split(':');
        return (RoomId.ParseName(s[0]), int.Parse(s[1]));
    }

    private List<VoiceSwap> Voices(Dictionary<string, string> looks, Dictionary<string, NpcCharacter> byName) {
        var game = this.archive.Data;
        if (game is null) {
            return [];
        }

        var lines = new List<(int Disc, int Entry, string Clip, double Seconds)>();
        // For discs 1 and 2, the data maps archive entries to the voice clip name they belong to.
        foreach (int disc in (int[])[1, 2]) {
            if (this.data.Npcs.Voices.TryGetValue(disc.ToString(), out var clips)) {
                using var afs = AfsArchive.Open(Path.Combine(game.Directory, $"VOICE{disc}.AFS"));
                foreach (var kv in clips.OrderBy(x => x.Key)) {
                    (int entry, string clip) = kv;
                    // Entries past the archive's end, or whose header AdxInfo cannot read, are
                    // skipped; at most the first 64 bytes are passed to get the duration.
                    if (entry >= afs.Count) {
                        continue;
                    }

                    if (AdxInfo.Read(afs.ReadEntry(entry).AsSpan(0, Math.Min(64, afs.Entries[entry].Size))) is AdxInfo info) {
                        lines.Add((disc, entry, clip, info.Seconds));
                    }
                }
            }
        }

        var oldVoices = byName.Values.ToDictionary(c => c.Name, c => c.Voice);
        var used = new Dictionary<(int Disc, int Entry), int>();
        var swaps = new List<VoiceSwap>();
        // Per distinct library look, only clips with no kind and positive length are usable; plain
        // ones are preferred unless fewer than 10 exist.
        var pool = looks.Values.Where(NpcResult.IsBioRand).Distinct().ToDictionary(l => l, l => {
            var all = this.library?.VoiceClips(l).Where(c => c is { HasNoKind: true, Seconds: > 0 }).ToList() ?? [];
            var plain = all.Where(c => c.IsPlain).ToList();
            return plain.Count < 10 ? all : plain;
        });
        var clipUse = new Dictionary<VoiceClip, int>();
        foreach (var line in lines) {
            // A line belongs to the first character whose Voice equals its clip name; lines of
            // unknown or unchanged characters keep their audio.
            var character = byName.Values.FirstOrDefault(c => c.Voice == line.Clip);
            if (character is null || looks[character.Name] == character.Name) {
                continue;
            }

            if (NpcResult.IsBioRand(looks[character.Name])) {
                // The four clips closest in length are candidates, e.g. a 2.0 s line prefers 1.9 s
                // and 2.2 s clips over a 4 s one.
                var clips = pool[looks[character.Name]].OrderBy(c => Math.Abs(c.Seconds - line.Seconds)).Take(4);
                // Least-used clips first, ties broken at random.
                if (clips.OrderBy(c => clipUse.GetValueOrDefault(c)).ThenBy(a => this.rng.Next(1000)).FirstOrDefault() is VoiceClip clip) {
                    // Counting uses spreads repeats across candidates; the swap carries the
                    // library clip and no source entry.
                    clipUse[clip] = clipUse.GetValueOrDefault(clip) + 1;
                    swaps.Add(new VoiceSwap(line.Disc, line.Entry, line.Clip, 0, 0, clip));
                }
            } else {
                // A stock donor lends its recorded lines: among the four donor lines closest in
                // length, the least used becomes the source copied over this line.
                var newVoice = oldVoices[looks[character.Name]];
                var near = lines.Where(l => l.Clip == newVoice)
                    .OrderBy(l => Math.Abs(l.Seconds - line.Seconds)).Take(4);
                var from = near.OrderBy(l => used.GetValueOrDefault((l.Disc, l.Entry)))
                    .ThenBy(a => this.rng.Next(1000)).FirstOrDefault();
                // When the donor has no lines, from is the default tuple with a null Clip and the
                // line is left alone.
                if (from.Clip is not null) {
                    used[(from.Disc, from.Entry)] = used.GetValueOrDefault((from.Disc, from.Entry)) + 1;
                    swaps.Add(new VoiceSwap(line.Disc, line.Entry, line.Clip, from.Disc, from.Entry, null));
                }
            }
        }

        return swaps;
    }

    public static byte[] ClipAsAdx(VoiceClip clip, byte[] original) {
        (short[][] ch, var rate) = MusicLibrary.DecodeOgg(CharacterLibrary.ReadOgg(clip));
        var mono = new short[ch[0].Length];
        for (var i = 0; i < mono.Length; i++) {
            mono[i] = (short)((ch[0][i] + ch[1][i]) / 2);
        }

        (double Rms, int Peak) clipLevel = MusicLibrary.Level([mono]);
        var (stockLevel, _) = MusicLibrary.Level(Adx.Decode(original).Channels);
        // The gain brings the clip toward the level of the stock entry it replaces.
        var gain = MusicLibrary.MatchGain(clipLevel.Rms, clipLevel.Peak, stockLevel);
        // Gains within 1% of unity are skipped; otherwise samples are scaled, rounded and clamped,
        // e.g. 30000 at gain 1.2 becomes 32767.
        if (Math.Abs(gain - 1) > 0.01) {
            for (var i = 0; i < mono.Length; i++) {
                mono[i] = (short)Math.Clamp(Math.Round(mono[i] * gain), short.MinValue, short.MaxValue);
            }
        }

        return Adx.Encode([mono], rate);
    }

    public static void WriteVoices(GameData game, IReadOnlyList<VoiceSwap> swaps, string directory) {
        // Stock archives are opened lazily and cached by disc, because one disc's swaps can copy
        // from the other; finally disposes them all even if writing fails.
        var sources = new Dictionary<int, AfsArchive>();
        try {
            foreach (int disc in new[] { 1, 2 }) {
                var target = Path.Combine(directory, $"VOICE{disc}.AFS");
                var here = swaps.Where(s => s.Disc == disc).ToList();
                if (here.Count == 0) {
                    if (File.Exists(target)) {
                        File.Delete(target);
                    }

                    continue;
                }

                AfsArchive Source(int d) => sources.TryGetValue(d, out var a) ? a : sources[d] = AfsArchive.Open(Path.Combine(game.Directory, $"VOICE{d}.AFS"));
                // Library clips are converted with the replaced stock entry as loudness reference;
                // stock-donor swaps copy the source entry's bytes unchanged.
                var files = here.ToDictionary(s => s.Entry, s => s.Clip is { } clip
                    ? ClipAsAdx(clip, Source(disc).ReadEntry(s.Entry))
                    : Source(s.FromDisc).ReadEntry(s.FromEntry));
                AfsWriter.Write(Source(disc), files, target);
            }
        } finally {
            foreach (var a in sources.Values) {
                a.Dispose();
            }
        }
    }
}
