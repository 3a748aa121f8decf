using System.IO.Compression;
using Rentador.Rando.Music;

namespace Rentador.Rando.Npcs;

/// <summary>One <c>voice/&lt;character&gt;</c> or <c>hurt/&lt;character&gt;</c> clip, found in the game data or inside a datapack:
/// the character's folder, the clip's file name, where it lives (the loose file, or the datapack with its <see cref="Entry"/>) and
/// its length in seconds, 0 where it was not measured.</summary>
public sealed record VoiceClip(string Character, string Name, string Source, string? Entry, double Seconds)
{
	/// <summary>Its name holds neither a <c>_</c> nor a <c>-</c>.</summary>
	public bool IsPlain => !Path.GetFileNameWithoutExtension(Name).AsSpan().ContainsAny("_-");

	/// <summary>Its name holds no <c>_</c>.</summary>
	public bool HasNoKind => !Path.GetFileNameWithoutExtension(Name).Contains('_');
}

/// <summary>A game's characters as the game folder and its datapacks present them: every <c>data/re2/pld0</c> or <c>pld1</c>
/// character folder with the file that holds its <c>PL0?.PLD</c>.</summary>
public sealed class CharacterLibrary
{
	/// <summary>The folder that was read.</summary>
	public required string Directory { get; init; }

	/// <summary>Every character found, ordered by id.</summary>
	public required IReadOnlyList<LibraryCharacter> Characters { get; init; }

	/// <summary>The character with this id, <see langword="null"/> where none is.</summary>
	public LibraryCharacter? Get(string id) =>
		Characters.FirstOrDefault(c => c.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

	/// <summary>An id's name for a drop-down: the part before the first <c>.</c> with its first letter capitalised, then the rest's
	/// name and its <c>$</c> part in brackets; the id itself where it has no such part.</summary>
	public static string DisplayName(string id)
	{
		// A missing dot, or a dot at the very start, leaves the id as it is.
		var dot = id.IndexOf('.');
		if (dot <= 0)
			return id;

		// For leon.pro$b this gives the nickname "Leon", and the parts are "pro" and "b".
		var nickname = char.ToUpperInvariant(id[0]) + id[1..dot];
		var parts = id[(dot + 1)..].Split('$');
		return $"{nickname} ({MusicLibrary.DisplayName(parts[0])}{(parts.Length > 1 ? ", " + parts[1] : "")})";
	}

	/// <summary>Reads a character source folder, its <c>data/re2</c> folder and each of its datapacks, <see langword="null"/>
	/// where the folder is missing or holds no character.</summary>
	public static CharacterLibrary? Open(string directory)
	{
		if (string.IsNullOrEmpty(directory) || !System.IO.Directory.Exists(directory))
			return null;

		var found = new Dictionary<string, LibraryCharacter>(StringComparer.OrdinalIgnoreCase);

		var folder = Path.Combine(directory, "data", "re2");
		if (System.IO.Directory.Exists(folder))
			foreach (var file in System.IO.Directory.EnumerateFiles(folder, "PL0?.PLD", SearchOption.AllDirectories))
				AddPld(Path.GetRelativePath(directory, file), file, null);

		// A datapack's characters keep the same folder shape inside the archive.
		var packs = Path.Combine(directory, "datapacks");
		if (System.IO.Directory.Exists(packs))
			foreach (var zip in System.IO.Directory.EnumerateFiles(packs, "*.zip").Order(StringComparer.OrdinalIgnoreCase))
				try
				{
					// A pack that cannot be opened or read is skipped, and the rest are still
					// searched.
					using var archive = ZipFile.OpenRead(zip);
					foreach (var entry in archive.Entries)
						AddPld(entry.FullName, zip, entry.FullName);
				}
				catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException) { }

		// Returning null here lets Find keep searching.
		if (found.Count == 0)
			return null;

		return new CharacterLibrary { Directory = directory, Characters = [.. found.Values.OrderBy(c => c.Id, StringComparer.Ordinal)] };

		void AddPld(string path, string source, string? entry)
		{
			var parts = path.Replace('\\', '/').Split('/');
			// Only a path ending in data/re2/pld0/<name.with.dot>/PL00.PLD, or pld1 with PL01.PLD,
			// counts; anything may come before data. For example, data/re2/pld1/ada.alt/PL01.PLD
			// gives id ada.alt. The pld0 and pld1 folder names must match case exactly.
			if (parts.Length < 5 ||
				!parts[^5].Equals("data", StringComparison.OrdinalIgnoreCase) ||
				!parts[^4].Equals("re2", StringComparison.OrdinalIgnoreCase) ||
				parts[^3] is not ("pld0" or "pld1") ||
				!parts[^1].Equals(parts[^3] == "pld0" ? "PL00.PLD" : "PL01.PLD", StringComparison.OrdinalIgnoreCase) ||
				!parts[^2].Contains('.'))
				return;

			// The first copy of a folder name wins, compared case-insensitively. Loose files are
			// read before any datapack and packs in name order, so the game folder overrides the
			// packs and an earlier pack overrides a later one. The id is kept lower-case.
			found.TryAdd(parts[^2], new LibraryCharacter(parts[^2].ToLowerInvariant(), source, entry));
		}
	}

	/// <summary>The library in <paramref name="remembered"/>, or else the first <c>biorand</c> folder found beside each of the
	/// <paramref name="starts"/> or any folder above it.</summary>
	public static CharacterLibrary? Find(string? remembered, params string?[] starts)
	{
		// Open returns null for a null or empty path, so a missing remembered folder falls through
		// to the search.
		var library = Open(remembered!);
		if (library is not null)
			return library;

		// Each start climbs to the root before the next start is tried. Both spellings are checked
		// for file systems that tell case apart.
		foreach (var start in starts)
			for (var dir = string.IsNullOrEmpty(start) ? null : new DirectoryInfo(start); dir is not null; dir = dir.Parent)
				foreach (var name in new[] { "biorand", "BioRand" })
				{
					var found = Open(Path.Combine(dir.FullName, name));
					if (found is not null)
						return found;
				}

		return null;
	}

	/// <summary>The voice clips one character speaks — the loose <c>voice/&lt;character&gt;</c> files of the game folder (taking
	/// precedence over a datapack's copies) and then each datapack's — in the order the names sort. Read on every call, so whoever
	/// asks once keeps the list rather than this return.</summary>
	public IReadOnlyList<VoiceClip> VoiceClips(string id)
	{
		// Only the part before $ names the folder, so leon.pro$b reads voice/leon.pro.
		var folder = id.Split('$')[0].ToLowerInvariant();
		var found = new Dictionary<string, VoiceClip>(StringComparer.OrdinalIgnoreCase);

		var loose = Path.Combine(Directory, "data", "voice", folder);
		if (System.IO.Directory.Exists(loose))
			foreach (var file in System.IO.Directory.EnumerateFiles(loose, "*.ogg"))
				Add(Path.GetFileName(file), file, null, () => File.OpenRead(file));

		var packs = Path.Combine(Directory, "datapacks");
		if (System.IO.Directory.Exists(packs))
		{
			var prefix = "data/voice/" + folder + "/";
			foreach (var zip in System.IO.Directory.EnumerateFiles(packs, "*.zip").Order(StringComparer.OrdinalIgnoreCase))
				try
				{
					using var archive = ZipFile.OpenRead(zip);
					// Requiring a longer name skips the entry for the folder itself.
					foreach (var entry in archive.Entries.Where(e => e.FullName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && e.FullName.Length > prefix.Length))
						Add(entry.Name, zip, entry.FullName, () =>
						{
							// The open call runs inside Add while the archive is still open. The
							// entry is copied into memory so that the reader gets a stream it can
							// seek, and the result no longer depends on the archive.
							using var s = entry.Open(); var m = new MemoryStream(); s.CopyTo(m); m.Position = 0; return m;
						});
				}
				catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException) { }
		}

		return [.. found.Values.OrderBy(c => c.Name, StringComparer.Ordinal)];

		// Its length from the Vorbis stream; a clip that cannot be read is left out.
		void Add(string name, string source, string? entry, Func<Stream> open)
		{
			// A clip is added only after it reads, so a name that fails in one place can still
			// come from a later pack. Once a name is in, later copies are ignored.
			if (!name.EndsWith(".ogg", StringComparison.OrdinalIgnoreCase) || found.ContainsKey(name))
				return;
			try
			{
				using var stream = open();
				// The reader leaves the stream open; the using above disposes it.
				using var reader = new NVorbis.VorbisReader(stream, false);
				found[name] = new VoiceClip(folder, name, source, entry, reader.TotalTime.TotalSeconds);
			}
			catch (Exception ex) when (ex is InvalidDataException or IOException or ArgumentException) { }
		}
	}

	/// <summary>The hurt clips of one character's <c>hurt/&lt;character&gt;</c> folder, loose and in each datapack, keyed by the
	/// number each file is named, 0 to 3; <see cref="VoiceClip.Seconds"/> is 0 for them all.</summary>
	public IReadOnlyDictionary<int, VoiceClip> HurtClips(string id)
	{
		var folder = id.Split('$')[0].ToLowerInvariant();
		var found = new Dictionary<int, VoiceClip>();

		var loose = Path.Combine(Directory, "data", "hurt", folder);
		if (System.IO.Directory.Exists(loose))
			foreach (var file in System.IO.Directory.EnumerateFiles(loose))
				Add(Path.GetFileName(file), file, null);

		var packs = Path.Combine(Directory, "datapacks");
		if (System.IO.Directory.Exists(packs))
		{
			var prefix = "data/hurt/" + folder + "/";
			foreach (var zip in System.IO.Directory.EnumerateFiles(packs, "*.zip").Order(StringComparer.OrdinalIgnoreCase))
				try
				{
					using var archive = ZipFile.OpenRead(zip);
					foreach (var entry in archive.Entries.Where(e => e.FullName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && e.FullName.Length > prefix.Length))
						Add(entry.Name, zip, entry.FullName);
				}
				catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException) { }
		}

		return found;

		void Add(string name, string source, string? entry)
		{
			var stem = Path.GetFileNameWithoutExtension(name);
			var extension = Path.GetExtension(name).ToLowerInvariant();
			// Only .ogg or .wav files whose stem parses to 0 through 3 count, so 2.ogg and 02.wav
			// both give key 2. The first one found for a number wins.
			if (extension is ".ogg" or ".wav" && int.TryParse(stem, out var health) && health is >= 0 and <= 3)
				found.TryAdd(health, new(folder, name, source, entry, 0));
		}
	}

	/// <summary>The bytes of a clip — its loose file's, or its archive entry's.</summary>
	public static byte[] ReadOgg(VoiceClip clip)
	{
		if (clip.Entry is null)
			return File.ReadAllBytes(clip.Source);
		using var archive = ZipFile.OpenRead(clip.Source);
		// An entry gone since the scan throws rather than returning empty bytes.
		using var input = archive.GetEntry(clip.Entry)?.Open()
			?? throw new FileNotFoundException(clip.Entry + " is not in " + clip.Source + ".");
		using var output = new MemoryStream();
		input.CopyTo(output);
		return output.ToArray();
	}

	/// <summary>The bytes of a character's <c>face.png</c> — loose beside its <c>PL0?.PLD</c>, or in the same folder of its datapack
	/// as its <see cref="LibraryCharacter.Entry"/>; <see langword="null"/> where the character has none.</summary>
	public static byte[]? ReadFace(LibraryCharacter character)
	{
		if (character.Entry is null)
		{
			var file = Path.Combine(Path.GetDirectoryName(character.Source)!, "face.png");
			return File.Exists(file) ? File.ReadAllBytes(file) : null;
		}
		using var archive = ZipFile.OpenRead(character.Source);
		// Keeps the entry's folder with its trailing slash. For example,
		// data/re2/pld0/leon.alt/PL00.PLD becomes data/re2/pld0/leon.alt/face.png.
		var entry = archive.GetEntry(character.Entry[..(character.Entry.LastIndexOf('/') + 1)] + "face.png");
		if (entry is null)
			return null;
		using var input = entry.Open();
		using var output = new MemoryStream();
		input.CopyTo(output);
		return output.ToArray();
	}

	/// <summary>The bytes of a character's <c>PL0?.PLD</c> — the file itself where it is loose in the game folder, its archive
	/// entry where a datapack holds it.</summary>
	public static byte[] ReadPld(LibraryCharacter character)
	{
		if (character.Entry is null)
			return File.ReadAllBytes(character.Source);
		using var archive = ZipFile.OpenRead(character.Source);
		using var input = archive.GetEntry(character.Entry)?.Open()
			?? throw new FileNotFoundException(character.Entry + " is not in " + character.Source + ".");
		using var output = new MemoryStream();
		input.CopyTo(output);
		return output.ToArray();
	}
}

/// <summary>One voice swap: the entry it replaces, who speaks, the entry its line comes from, and the clip to play where one was
/// chosen.</summary>
public sealed record VoiceSwap(int Disc, int Entry, string Speaker, int FromDisc, int FromEntry, VoiceClip? Clip = null);
