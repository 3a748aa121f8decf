namespace Rentador.Formats.Rdx;

/// <summary>
/// The parts of a room file: the fixed blocks at its start, the 16 tables of the offset table
/// (Camera to Sysmes, in slot order), and the four lists the header points at.
/// </summary>
public enum RdxChunkKind
{
    Header,
    TableOffsets,
    TableCounts,
    AfterCounts,
    Camera,
    Lighting,
    Enemy,
    Object,
    Item,
    Effect,
    Boundary,
    Aot,
    Trigger,
    Player,
    Event,
    Unknown1,
    Unknown2,
    Action,
    Text,
    Sysmes,
    Model,
    Motion,
    Script,
    Texture,
}
