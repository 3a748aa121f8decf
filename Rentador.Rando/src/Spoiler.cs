/*
 * Builds the plain-text spoiler log for one randomizer run from a GenerationResult, using
 * RandoData for item, enemy and character names. Write first prints a settings header, then one
 * section for each part of the result that has content (doors, items, story checks, enemies,
 * music, NPCs, starting items, pickup amounts), and skips any part that is null or empty. It ends
 * with a count of changed rooms and patches. The local functions Looks and TypeName capture result
 * and data, while RoomLabel, MusicFrom and EnemyMix are static helpers. All text goes into one
 * StringBuilder, so the order of sections in the log is the order of the code.
 */
using Rentador.Formats;
using Rentador.Rando.Data;
using Rentador.Rando.Doors;
using Rentador.Rando.Enemies;
using Rentador.Rando.Items;
using Rentador.Rando.Music;
using Rentador.Rando.Npcs;
using Rentador.Rando.Title;
using System.Text;

namespace Rentador.Rando;

/// <summary>The spoiler log: the seed and the exact placement of everything it changed.</summary>
public static class Spoiler
{
    /// <summary>
    /// Only reads result and data and returns the whole log as one string.
    /// </summary>
    public static string Write(GenerationResult result, RandoData data)
    {
        var s = result.Settings;
        var items = data.Items;
        var sb = new StringBuilder();

        sb.AppendLine("RENTADOR Randomizer spoiler log");
        sb.AppendLine("==========================");
        sb.AppendLine($"Seed: {s.Seed}");
        // The "(Claire's half only)" suffix is added only when items are random, Chris is excluded
        // and doors are off.
        sb.AppendLine($"Items: {(s.RandomItems ? s.ItemMode.ToString().ToLowerInvariant() : "off")}" + (s.RandomItems && !s.IncludeChris && !s.RandomDoors ? " (Claire's half only)" : ""));
        // The segment size is printed as a fraction of DoorRandomizer.MaxSize.
        sb.AppendLine($"Doors: {(s.RandomDoors ? $"random, {s.DoorCharacter} only, {s.DoorSegments} segments, size {s.DoorSegmentSize}/{DoorRandomizer.MaxSize}" : "off")}");
        if (s.StartSidePack)
            sb.AppendLine("Side pack: from the start");
        sb.AppendLine($"Enemies: {(s.RandomEnemies ? $"random, difficulty {s.EnemyDifficulty}" + EnemyMix(s, data) : "off")}");
        sb.AppendLine($"Music: {(s.RandomMusic ? "shuffled" + MusicFrom(s, result) : "off")}");
        // Prints "off" when NPCs are random but no NPC result exists. Otherwise only the names
        // that have an entry in Looks are listed.
        sb.AppendLine($"NPCs: {(s.RandomNpcs && result.Npcs != null ? Looks(data.Npcs.Characters.Select(c => c.Name)) : "off")}");
        if (s.RandomPlayers)
            sb.AppendLine($"Claire and Chris: {(result.Npcs != null ? Looks(data.Npcs.Players.Select(c => c.Name)) is { Length: > 0 } l ? l : "unchanged (no BioRand folder with characters)" : "unchanged (no BioRand folder with characters)")}");
        sb.AppendLine($"Title screen: {(result.TitleBackground is not null ? "BioRand's, with " + TitleScreen.Caption : "the game's (no BioRand folder)")}");
        if (s.RandomTitleCall)
            sb.AppendLine($"Title call: {(result.TitleCall is { } tc ? $"BioRand's {tc.Name}" : "the game's (no BioRand folder with title calls)")}");
        sb.AppendLine();

        if (result.Doors is { } plan)
        {
            var start = RoomId.ParseBioRand(plan.StartRoom);
            sb.AppendLine("Doors");
            sb.AppendLine("-----");
            sb.AppendLine($"  {plan.Character} plays the whole run; a new game starts in {RoomLabel(start)}.");
            sb.AppendLine($"  {plan.Rooms.Count} rooms in {plan.Segments.Count} segments:");
            foreach (var (segment, i) in plan.Segments.Select((x, i) => (x, i)))
            {
                // Only the segment whose exit is plan.EndRoom is called the end; every other
                // segment ends at a one-way door. Segments are numbered from 1.
                var kind = segment.Exit == plan.EndRoom ? "the end" : "a one-way door";
                sb.AppendLine($"    {i + 1}. {RoomLabel(RoomId.ParseBioRand(segment.Entry))} to {RoomLabel(RoomId.ParseBioRand(segment.Exit))} ({kind}), {segment.Rooms.Count} rooms");
            }

            // Links are grouped by source room and the rooms are sorted by ordinal string order,
            // so the listing stays stable between runs. Within a room, doors are sorted by index.
            foreach (var bySource in plan.Links.Values.GroupBy(l => l.Door.Room).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.AppendLine($"  {RoomLabel(RoomId.ParseBioRand(bySource.Key))}");
                foreach (var link in bySource.OrderBy(l => l.Door.Index))
                {
                    // A link back into its own room is either locked or loops back. Otherwise the
                    // target room and its arrival entrance are shown.
                    var arrows = link.TargetRoom == link.Door.Room
                        ? (link.Locked ? "locked (leads nowhere)" : "back into this room")
                        : RoomLabel(RoomId.ParseBioRand(link.TargetRoom)) + " entrance " + link.Arrival;
                    sb.AppendLine($"    door to {link.Door.OriginalTarget,-5} -> {arrows}");
                }
            }
            sb.AppendLine();
        }

        if (result.Items is { } placement)
        {
            sb.AppendLine("Key items, in the order the logic expects them");
            sb.AppendLine("----------------------------------------------");
            foreach (var item in placement.KeyOrder)
            {
                // When doors are randomized, the plan's single character is shown for every item.
                // Otherwise the room's IsChris flag picks Chris or Claire.
                var who = result.Doors?.Character.ToString() ?? (item.Location.Room.IsChris ? "Chris" : "Claire");
                // The -28 width left-aligns item names so the room column lines up.
                sb.AppendLine($"  {items.NameOf(item.Type),-28} {RoomLabel(item.Location.Room.Id)}  ({who})");
            }
            if (placement.GivenKeys.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("  Handed over by the game (not randomized):");
                foreach (var (name, type) in placement.GivenKeys)
                    sb.AppendLine($"    {items.NameOf(type)} ({name})");
            }
            sb.AppendLine();
            sb.AppendLine("All pickups by room");
            sb.AppendLine("-------------------");
            // Pickups are grouped by room and the rooms are ordered by their Key string, then
            // sorted by GlobalId inside each room.
            foreach (var byRoom in placement.ByGlobalId.Values.GroupBy(a => a.Location.Room).OrderBy(g => g.Key.Key, StringComparer.Ordinal))
            {
                sb.AppendLine($"  {RoomLabel(byRoom.Key.Id)}");
                foreach (var a in byRoom.OrderBy(a => a.Location.GlobalId))
                {
                    // An item that keeps its original type is marked "(unchanged)"; any other item
                    // names the type it replaced.
                    var original = a.Location.OriginalType == a.Type ? "(unchanged)" : $"(was {items.NameOf(a.Location.OriginalType)})";
                    sb.AppendLine($"    {items.NameOf(a.Type),-28} {original}{(a.IsKey ? "  [key]" : "")}");
                }
            }
            sb.AppendLine();
        }

        if (result.StoryFlags.Count > 0)
        {
            sb.AppendLine("Story checks (item flags other rooms read)");
            sb.AppendLine("------------");
            // Keeps only checks that have a target flag and a reason starting with "follows ",
            // except "follows its spot". They are grouped by reason and flag, so each line lists
            // every room sharing that pair.
            foreach (var group in result.StoryFlags.Where(c => c.To.HasValue && c.Why.StartsWith("follows ", StringComparison.Ordinal) && c.Why != "follows its spot")
                .GroupBy(c => (c.Why, c.To)).OrderBy(g => g.Key.Why, StringComparer.Ordinal))
            {
                // [8..] drops the eight characters of "follows ", so "follows X" prints as "X".
                // Room names are deduplicated.
                sb.AppendLine($"  {group.Key.Why[8..]} (flag {group.Key.To}): {string.Join(", ", group.Select(c => c.Room.Name).Distinct())}");
            }
            // Reasons ending in "(unchanged)" are printed once for each room and reason pair.
            foreach (var c in result.StoryFlags.Where(c => c.Why.EndsWith("(unchanged)", StringComparison.Ordinal)).DistinctBy(c => (c.Room, c.Why)))
                sb.AppendLine($"  {c.Room.Name}: {c.Why}");
            // Checks with no target flag are printed as they are, without deduplication.
            foreach (var c in result.StoryFlags.Where(c => !c.To.HasValue))
                sb.AppendLine($"  {c.Room.Name}: {c.Why}");
            sb.AppendLine();
        }

        if (result.Enemies.Count > 0 || result.EnemiesCleared.Count > 0)
        {
            sb.AppendLine("Enemies");
            sb.AppendLine("-------");
            foreach (var change in result.Enemies)
            {
                // Old types are counted per type in order of first appearance. For example, types
                // [3, 3, 5] print as "2 <name of 3>, 1 <name of 5>", and an unknown type prints as
                // "enemy N".
                var was = change.OldTypes.Count == 0 ? "none" : string.Join(", ", change.OldTypes.GroupBy(t => t).Select(g => $"{g.Count()} {TypeName(g.Key)}"));
                var now = change.Moved ? $"{change.Count} {change.NewKind.Name}" : change.NewKind.Name;
                // The note appears only for moved enemies, and Added and Hidden appear only when
                // they are nonzero. For example, Added 2 and Hidden 0 give "  (new places, 2
                // more)".
                var word = change.Moved ? $"  (new places" + (change.Added != 0 ? $", {change.Added} more" : "") + (change.Hidden != 0 ? $", {change.Hidden} gone" : "") + ")" : "";
                sb.AppendLine($"  {RoomLabel(change.Room)}  {was} -> {now}{word}{(change.SoundFrom is null ? "  (sounds unchanged)" : "")}");
            }
            foreach (var room in result.EnemiesCleared)
                sb.AppendLine($"  {RoomLabel(room)}  no enemies");
            // SharedEnemyFlags is a count of enemies, printed only when it is nonzero.
            if (result.SharedEnemyFlags != 0)
                sb.AppendLine($"  ({result.SharedEnemyFlags} new enemies share a death flag with another room's: killing one also clears the other)");
            sb.AppendLine();
        }

        if (result.Music.Count > 0)
        {
            sb.AppendLine("Music (track numbers as in dump-music)");
            sb.AppendLine("-----");
            foreach (var byCategory in result.Music.GroupBy(m => m.Category))
            {
                // Categories appear in order of first appearance. Tracks that are not imported go
                // on one line, showing From alone when unchanged and From->To otherwise. Each
                // imported track gets its own line below.
                sb.AppendLine($"  {byCategory.Key}: {string.Join(", ", byCategory.Where(m => m.Import is null).Select(m => m.From == m.To ? $"{m.From}" : $"{m.From}->{m.To}"))}");
                foreach (var swap in byCategory.Where(m => m.Import is not null))
                    sb.AppendLine($"    {swap.From,3} -> {MusicLibrary.DisplayName(swap.Import!.Game)}: {swap.Import.Tag}/{swap.Import.Name}");
            }
            sb.AppendLine();
        }

        if (result.Npcs is { } npcs)
        {
            sb.AppendLine(s.RandomPlayers ? "Characters (look and voice)" : "NPCs (look and voice)");
            sb.AppendLine(s.RandomPlayers ? "---------------------------" : "---------------------");
            // Only characters whose look differs from their own name are listed.
            foreach (var (who, look) in npcs.Looks.Where(x => x.Key != x.Value))
                sb.AppendLine(NpcResult.IsBioRand(look) ? $"  {who,-8} looks and sounds like {NpcResult.LookName(look)} (BioRand's model and voice clips)" : $"  {who,-8} looks and sounds like {look}");
            if (npcs.MissingCharacters.Count > 0)
                sb.AppendLine("  Not in the BioRand folder, left out: " + string.Join(", ", npcs.MissingCharacters.Select(NpcResult.LookName)));
            sb.AppendLine($"  {npcs.ChangedRooms.Count} rooms changed, {npcs.Voices.Count} voice lines given to the new voices.");
            // Players are listed only if PlayerSounds holds their key, and Looks is then expected
            // to hold an entry for that player.
            foreach (var player in data.Npcs.Players.Where(p => npcs.PlayerSounds.ContainsKey(PlayerSounds.KeyOf(p.Name))))
                sb.AppendLine($"  {player.Name}'s pain and death sounds are {NpcResult.LookName(npcs.Looks[player.Name])}'s.");
            sb.AppendLine("  Rooms: " + string.Join(" ", npcs.ChangedRooms.Select(r => r.Name)));
            if (npcs.KeptRooms.Count != 0)
                sb.AppendLine("  Unchanged (room data not understood or too big): " + string.Join(" ", npcs.KeptRooms.Select(r => r.Name)));
            sb.AppendLine();
        }

        foreach (var inventory in result.StartInventories)
        {
            // "chris" maps to Chris and any other value maps to Claire.
            var who = inventory.Character == "chris" ? "Chris" : "Claire";
            sb.AppendLine($"{who}'s starting items");
            // 17 is the length of "'s starting items", so the dashes match the heading's width.
            sb.AppendLine(new string('-', who.Length + 17));
            foreach (var item in inventory.Items)
                sb.AppendLine($"  {items.NameOf(item.Type),-28} {item.Count}");
            sb.AppendLine();
        }

        if (result.PickupAmounts.Count > 0)
        {
            sb.AppendLine("Pickup amounts");
            sb.AppendLine("--------------");
            // Amounts are sorted by item type.
            foreach (var (type, count) in result.PickupAmounts.OrderBy(x => x.Key))
                sb.AppendLine($"  {items.NameOf(type),-28} {count}");
            sb.AppendLine();
        }

        sb.AppendLine($"{result.ChangedRooms.Count} room files changed, {result.Patches.Count} patches.");
        return sb.ToString();

        // Names with no entry in Looks are skipped. Both callers check that result.Npcs is not
        // null before calling this.
        string Looks(IEnumerable<string> who)
            => string.Join(", ", who.Where(w => result.Npcs!.Looks.ContainsKey(w)).Select(w => w + " as " + NpcResult.LookName(result.Npcs!.Looks[w])));

        // Enemy types missing from the data fall back to "enemy N".
        string TypeName(int type)
            => data.Enemies.Types.FirstOrDefault(k => k.Type == type)?.Name ?? $"enemy {type}";
    }

    /// <summary>
    /// The room name comes first, followed by its BioRand id in parentheses.
    /// </summary>
    static string RoomLabel(RoomId id) => $"{id.Name} ({id.BioRandId})";

    static string MusicFrom(RandoSettings s, GenerationResult result)
    {
        // Returns nothing when every selected game is the game's own, including when none is
        // selected, since All is true on an empty list.
        if (s.MusicGames.All(g => g == MusicLibrary.OwnGame)) return "";
        var from = s.MusicGames.Select(MusicLibrary.DisplayName).ToList();
        var text = ", with music from " + string.Join(", ", from);
        // Selected games that were not found are named after the list.
        if (result.MissingMusicGames.Count != 0)
            text += " (not in the BioRand folder, left out: " + string.Join(", ", result.MissingMusicGames.Select(MusicLibrary.DisplayName)) + ")";
        return text;
    }

    /// <summary>
    /// Empty when no ratios are set. Otherwise every enemy type is listed with its ratio out of
    /// EnemyKind.MaxRatio.
    /// </summary>
    static string EnemyMix(RandoSettings s, RandoData data)
        => s.EnemyRatios.Count == 0 ? "" : ", mix " + string.Join(", ", data.Enemies.Types.Select(k => $"{k.Name} {k.RatioIn(s)}/{EnemyKind.MaxRatio}"));
}
