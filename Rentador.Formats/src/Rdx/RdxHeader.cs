using System.Runtime.InteropServices;

namespace Rentador.Formats.Rdx;

/// <summary>
/// The first 20 bytes of a room file: where the offset table (always 128) and the four lists lie.
/// An offset of 0 means the list is absent. The rest of the 128-byte header block is zero.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public record struct RdxHeader(int TableOffset, int ModelOffset, int MotionOffset, int ScriptOffset, int TextureOffset);
