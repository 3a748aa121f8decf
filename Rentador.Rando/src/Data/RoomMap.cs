/*
 * Models the room map as classes shaped like the JSON: rooms keyed by string id, each with
 * optional requirements, doors, items, enemy groups and door rules, plus start and end room pairs
 * and enemy positions. The members of MapRoom are all nullable, so a field missing from the JSON
 * stays null and callers must check before use.
 */
namespace Rentador.Rando.Data
{
    public sealed class EnemyPosition
    {
        public string Room { get; set; } = "";
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
        public int D { get; set; }
        public int F { get; set; }

        /// <summary>
        /// Parsed from Room each time it is read rather than stored.
        /// </summary>
        public Rentador.Formats.RoomId RoomId => Rentador.Formats.RoomId.ParseBioRand(Room);
    }

    public sealed class RoomMap
    {
        public MapRoom? GetRoom(Rentador.Formats.RoomId id)
            => Rooms.TryGetValue(id.BioRandId, out var room) ? room : null;

        public MapStartEnd[] BeginEndRooms { get; set; } = Array.Empty<MapStartEnd>();

        public Dictionary<string, MapRoom> Rooms { get; set; } = new();
    }

    public sealed class MapStartEnd
    {
        public string? Start { get; set; }
        public string? End { get; set; }
        public bool? DoorRando { get; set; }
    }

    public sealed class MapRoom
    {
        public int[]? Requires { get; set; }
        public string[]? RequiresRoom { get; set; }
        public MapRoomDoor[]? Doors { get; set; }
        public MapRoomItem[]? Items { get; set; }
        public MapRoomEnemies[]? Enemies { get; set; }
        public DoorRandoSpec[]? DoorRando { get; set; }
    }

    public sealed class MapRoomDoorEntrance
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int Z { get; set; }
        public int D { get; set; }
        public int Floor { get; set; }
        public int Cut { get; set; }
    }

    public sealed class MapRoomItem
    {
        public int Id { get; set; }

        public int? ItemId { get; set; }

        public int? GlobalId { get; set; }
        public int? Type { get; set; }
        public int? Amount { get; set; }
        /// <summary>
        /// Offsets and Nop hold OffsetSpec values, so each entry may be a plain number or a range
        /// string.
        /// </summary>
        public OffsetSpec[]? Offsets { get; set; }
        public OffsetSpec[]? Nop { get; set; }
        public string? Priority { get; set; }
        public int[]? Requires { get; set; }
        public string[]? RequiresRoom { get; set; }
        public bool? DoorRando { get; set; }

    }

    public sealed class MapRoomEnemies
    {
        public OffsetSpec[]? Nop { get; set; }
        public int[]? ExcludeTypes { get; set; }
        public int[]? IncludeTypes { get; set; }
        public int? MaxDifficulty { get; set; }
        public bool? Restricted { get; set; }
        /// <summary>
        /// Unlike the other fields here, the three Keep flags are plain bools and become false when
        /// absent from the JSON.
        /// </summary>
        public bool KeepState { get; set; }

        public bool KeepAi { get; set; }
        public bool KeepPositions { get; set; }
        public bool? DoorRando { get; set; }

    }

    public sealed class DoorRandoSpec
    {
        public string? Category { get; set; }
        public OffsetSpec[]? Nop { get; set; }
    }

}
