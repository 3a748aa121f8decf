/*
 * Pairs the stored camera count with the raw camera table bytes.
 */
namespace Rentador.Formats.Rdx;

public readonly record struct RdxCameraList(int Count, ReadOnlyMemory<byte> Data);
