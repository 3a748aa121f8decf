namespace Rentador.Formats.Rdx;

/// <summary>One entry point: where a level is entered, and which way.</summary>
public sealed record EntrySummary(int Index, float X, float Y, float Z, int Direction);
