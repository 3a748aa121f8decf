/*
 * Holds the outcome of a validation pass: issues, per-room count records and tallies of what was
 * checked, with views over the issues filtered by severity.
 */
using Rentador.Formats;

namespace Rentador.Rando.Data;

public sealed class ValidationReport
{
    public List<ValidationIssue> Issues { get; } = [];
    public List<UnmappedRoom> UnmappedRooms { get; } = [];
    public int RoomsChecked { get; set; }
    public int DoorsChecked { get; set; }
    public int ItemsChecked { get; set; }
    public int OffsetsChecked { get; set; }

    /// <summary>
    /// Both views are lazy and filter Issues again on each enumeration, so issues added later show
    /// up.
    /// </summary>
    public IEnumerable<ValidationIssue> Errors => Issues.Where(x => x.Severity == IssueSeverity.Error);
    public IEnumerable<ValidationIssue> Warnings => Issues.Where(x => x.Severity == IssueSeverity.Warning);
}

public sealed record UnmappedRoom(
    RoomId Room,
    int Doors,
    int ItemPickups,
    int Items,
    int Enemies,
    int Entrances);
