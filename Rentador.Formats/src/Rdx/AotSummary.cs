namespace Rentador.Formats.Rdx;

/// <summary>One AOT object.</summary>
public sealed record AotSummary(
    int Index,
    string Kind,
    int KindValue,
    int Flags,
    int Prm0,
    int Prm1,
    int Prm2,
    int Prm3,
    string DoorTarget,
    float X,
    float Y,
    float Z,
    int FileOffset);
