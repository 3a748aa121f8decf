using Rentador.Formats;

namespace Rentador.Rando.Items;

/// <summary>One story-flag literal the action pass rewrote, kept for inspection.</summary>
public sealed record StoryFlagChange(
    RoomId Room,     // which room holds it
    int Offset,      // the literal's offset within the room's script data
    string Opcode,   // the opcode that uses the literal
    int From,        // the original value
    int? To,         // the new value, or null when it was not rewritten
    string Why);     // why it was changed
