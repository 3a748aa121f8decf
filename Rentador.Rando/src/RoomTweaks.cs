using Rentador.Formats;
using Rentador.Rando.Data;
using Rentador.Rando.Items;

namespace Rentador.Rando;

/// <summary>
/// The room fixes that go with a placement: the <see cref="RoomTweak"/>s, the emblem's tie to the
/// courtyard, and the side pack from the start.
/// </summary>
public static class RoomTweaks
{
    /// <summary>Every tweak; <see cref="Apply"/> runs the ones that hold for the settings. Offsets are
    /// file offsets, like the map's.</summary>
    public static IReadOnlyList<RoomTweak> All { get; } =
    [
        new("1020", TweakMode.Always, "the pickup table's bounds guard stops one entry short") { Nop = new(0x8020, 0x8020) },
        // The check at 0x800A (ck group 3 flag 0x21) wants the flag clear; the patch wants it set, and the flag is set as the room starts.
        new("2050", TweakMode.ItemsOnly, "the pickup only shows once the room's event has run") { Patch = (0x800F, 1), Flag = (3, 0x21, 1) },
        new("4030", TweakMode.DoorsOnly, "the stray pickup entry only guards the door's wiring") { Nop = new(0x8011, 0x8016), KeepDoors = true },
    ];

    /// <summary>The door opcodes a <see cref="RoomTweak.KeepDoors"/> nop must leave alone.</summary>
    private static readonly byte[] DoorOpcodes = [0x33, 0x37, 0xB6];

    /// <summary>The pickup flag (group 7) the courtyard's story checks read: the emblem's.</summary>
    public const int CourtyardFlag = 0x04;

    /// <summary>Player state flag (group 0x0A) 0x1F, the side pack's, set as a new game starts.</summary>
    private static readonly RoomTweak[] SidePack =
    [
        new("1000", TweakMode.Always, "Claire starts with the side pack") { Flag = (0x0A, 0x1F, 1) },
        new("8180", TweakMode.Always, "Chris starts with the side pack") { Flag = (0x0A, 0x1F, 1) },
    ];

    /// <summary>
    /// Applies the tweaks that hold for the settings, in rooms the map knows: the nop (skipped for
    /// <see cref="RoomTweak.KeepDoors"/> where it would cover a door opcode), the byte patch, and
    /// the flag set at the start of the room.
    /// </summary>
    public static void Apply(ItemPatcher patcher, RandoSettings settings, RandoData data)
    {
        foreach (var tweak in All.Where(t => t.AppliesTo(settings)))
        {
            var room = RoomId.ParseBioRand(tweak.Room);
            if (data.Map.GetRoom(room) is null) continue;
            if (tweak.Nop is { } nop && !(tweak.KeepDoors && patcher.RangeHas(room, nop, DoorOpcodes)))
                patcher.Nop(room, nop);
            if (tweak.Patch is (int offset, byte value))
                patcher.PatchByte(room, offset, value);
            patcher.AddStartOpcodes(room, tweak.FlagOpcode());
        }
    }

    /// <summary>
    /// Where the placement moved the emblem (the item of the spot whose pickup sets
    /// <see cref="CourtyardFlag"/>), its new spot's pickup flag and the courtyard's are exchanged,
    /// so the courtyard still opens when the emblem is picked up. Exchanges the pickups' flags here
    /// and returns the other flag, which <see cref="StoryFlags.Apply"/> exchanges in the checks; null
    /// when the emblem stayed, is not placed, or its new spot has no pickup flag.
    /// </summary>
    public static int? TieCourtyardToEmblem(ItemPatcher patcher, RoomArchive archive, RandoData data, ItemPlacementResult placement, RandoSettings settings)
    {
        var pickups = PickupFlags.Uses(archive).Where(u => u.IsPickup).ToList();
        // The global id of the map item a pickup opcode belongs to: same room, id = the opcode's area.
        int? SpotOf(PickupFlagUse use) => data.Map.GetRoom(use.Room)?.Items?
            .FirstOrDefault(i => i.Id == use.Area && i.GlobalId is not null && i.Type is not null && (i.DoorRando is not { } dr || dr == settings.RandomDoors))?.GlobalId;

        if (pickups.Where(u => u.Flag == CourtyardFlag).Select(SpotOf).FirstOrDefault(g => g is not null) is not { } spot
            || !placement.ByGlobalId.TryGetValue(spot, out var there) || there.Type == there.Location.OriginalType)
            return null;
        var emblem = there.Location.OriginalType;
        // The first spot by global id that now holds the emblem and has a pickup flag.
        var holder = pickups.Select(u => (Use: u, Spot: SpotOf(u)))
            .Where(x => x.Use.Flag != CourtyardFlag && x.Spot is { } g && placement.ByGlobalId.TryGetValue(g, out var a) && a.Type == emblem)
            .OrderBy(x => x.Spot).Select(x => (int?)x.Use.Flag).FirstOrDefault();
        if (holder is not { } flag) return null;
        foreach (var use in pickups.Where(u => u.Flag == flag || u.Flag == CourtyardFlag))
            PickupFlags.Retarget(patcher, use, use.Flag == flag ? CourtyardFlag : flag);
        return flag;
    }

    /// <summary>Sets the side pack's flag at the start of Claire's and Chris's first rooms, so the
    /// player has it from the start.</summary>
    public static void ApplySidePack(ItemPatcher patcher)
    {
        foreach (var tweak in SidePack)
            patcher.AddStartOpcodes(RoomId.ParseBioRand(tweak.Room), tweak.FlagOpcode());
    }
}
