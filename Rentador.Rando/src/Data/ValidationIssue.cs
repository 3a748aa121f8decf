namespace Rentador.Rando.Data;

/// <summary>
/// A problem found during validation, with its severity and the room it concerns.
/// </summary>
public sealed record ValidationIssue(IssueSeverity Severity, string Room, string Message)
{
    /// <summary>
    /// Left-padding severity and room to seven characters lines up the columns, unless a value runs
    /// longer.
    /// </summary>
    public override string ToString() => $"{Severity,-7} {Room,-7} {Message}";
}
