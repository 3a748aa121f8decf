namespace Rentador.Formats.Rdx;

using System;
using System.Numerics;

/// <summary>
/// High-level counts of a room's contents.
/// </summary>
public sealed record RoomCounts(
    int Cameras, int Lights, int Enemies, int Objects,
    int Items, int Effects, int Boundaries, int Aots,
    int Triggers, int Entrances, int Events, int Messages);

/// <summary>
/// A compact enemy record for listing and spatial queries.
/// </summary>
public sealed record EnemySummary(
    int Index, int Type, int Variant, int Effect, int Number,
    int Flags, float X, float Y, float Z, int Direction);

/// <summary>
/// A compact item record for listing and spatial queries.
/// </summary>
public sealed record ItemSummary(
    int Index, int ItemId, int Type, uint Flags, int Floor, int ModelVersion,
    float X, float Y, float Z);
