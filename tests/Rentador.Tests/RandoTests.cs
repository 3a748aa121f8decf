/*
 * Tests for the randomizer's start inventory, item placement, title and status texture redraws,
 * and the command-line exit codes. Each test builds small inputs in memory or in an empty temp
 * folder, then checks only the results that the test name describes.
 */
using Rentador.Formats;
using Rentador.Formats.Models;
using Rentador.Rando;
using Rentador.Rando.Data;
using Rentador.Rando.Items;
using Rentador.Rando.Npcs;
using Rentador.Rando.Title;

namespace Rentador.Tests;

public sealed class RandoTests
{
    [Fact]
    public void StartInventoryEndsOnOneWeightedExtra()
    {
        // With both start weapons set to None, Single requires the inventory to hold exactly one
        // item, which is the weighted extra.
        var none = new RandoSettings { StartWeapon1 = WeaponChoice.None, StartWeapon2 = WeaponChoice.None };
        // 200 seeds are enough for every weighted choice to show up, so the Distinct check below
        // can expect the full set.
        var extras = Enumerable.Range(0, 200).Select(seed => StartInventory.Make("claire", new ItemCatalog([]), none, Rng.For(seed, "inventory")).Items.Single()).ToList();

        Assert.All(extras, i => Assert.Equal(1, i.Count));
        // Across all seeds the extras must be exactly these three types: none may be missing, and
        // no other type may appear.
        Assert.Equal([20, 21, 25], extras.Select(i => i.Type).Distinct().Order());
    }

    [Fact]
    public void DefaultSettingsShuffleTheGamesOwnItems()
    {
        var room = new RoomNode { Id = new RoomId(1, 0, 0), Key = "1000" };
        // The one room holds three locations whose original types are 1, 2 and 3, and each
        // location is also registered as a spot in the room.
        var locations = new[] { 1, 2, 3 }.Select(type => new ItemLocation { GlobalId = type, OriginalType = type, Priority = ItemPriority.Normal }).ToList();
        foreach (var l in locations)
        {
            l.Rooms.Add(room);
            room.Items.Add(new ItemSpot(l, [], []));
        }
        var graph = new ItemGraph { Start = room, End = room, Rooms = new Dictionary<string, RoomNode> { ["1000"] = room }, Locations = locations };

        // With an empty catalog and default settings, the only types the placer has to place are
        // the locations' own.
        var placed = new ItemPlacer(graph, new ItemCatalog([]), new RandoSettings(), Rng.For(1, "items")).Place();

        // Sorting makes the check ignore order, so it only requires each original type to be
        // placed exactly once.
        Assert.Equal([1, 2, 3], placed.ByGlobalId.Values.Select(a => a.Type).Order());
    }

    [Fact]
    public void TitleAndStatusRedrawOnlyTheirPictures()
    {
        // A 2x2 PNG with every RGBA pixel set to 255, 0, 0, 255.
        var red = Png.Encode(2, 2, Enumerable.Repeat(new byte[] { 255, 0, 0, 255 }, 4).SelectMany(p => p).ToArray());
        var first = Tim2Picture.Create(new Tim2Picture(), 1, 64, 48, new byte[64 * 48], [0x80000000]);
        var second = Tim2Picture.Create(new Tim2Picture(), 2, 32, 32, new byte[32 * 32], [0x80000000]);
        var entry = TextureEntry.FromPictures([first, second]).ToBytes();
        // Pictures are compared by their serialized bytes, each wrapped alone in an entry.
        byte[] Of(Tim2Picture p) => TextureEntry.FromPictures([p]).ToBytes();

        var title = TextureEntry.Read(TitleScreen.Make(entry, red, TitleScreen.Caption)).Pictures;
        // The status look is keyed by picture index 1, so only the second picture may change.
        var status = TextureEntry.Read(StatusScreen.Make(entry, new Dictionary<int, StatusLook> { [1] = new(StatusScreen.NameOf("leon.pro$b"), red) })).Pictures;

        Assert.Equal((64, 48, 5), (title[0].Width, title[0].Height, title[0].ImageType));
        Assert.NotEqual(Of(first), Of(title[0]));
        Assert.Equal(Of(second), Of(title[1]));
        Assert.Equal(Of(first), Of(status[0]));
        Assert.Equal((32, 32), (status[1].Width, status[1].Height));
        Assert.NotEqual(Of(second), Of(status[1]));
        Assert.Equal("LEON", StatusScreen.NameOf("leon.pro$b"));
    }

    [Fact]
    public void StartNeedsAGameFolderWithRooms()
    {
        var empty = Directory.CreateTempSubdirectory("rentador-").FullName;
        try
        {
            // No arguments returns 0. A folder with no rooms, or a path that does not exist, makes
            // each command return 1.
            Assert.Equal(0, Program.Main([]));
            Assert.Equal(1, Program.Main(["generate", empty]));
            Assert.Equal(1, Program.Main(["validate", Path.Combine(empty, "none")]));
            Assert.Equal(1, Program.Main(["dump-music", empty]));
        }
        finally { Directory.Delete(empty, true); }
    }
}
