using Rentador.Formats;
using Rentador.Rando.Data;
using System.Collections.Generic;

namespace Rentador.Rando.Enemies
{
    /// <summary>One room's enemy change.</summary>
    public sealed record EnemyRoomChange(RoomId Room, string Key, int Count,
        IReadOnlyList<int> OldTypes, EnemyKind NewKind, IReadOnlyList<RoomId> Donors,
        RoomId? SoundFrom, int Added = 0, int Hidden = 0, bool Moved = false);
}
