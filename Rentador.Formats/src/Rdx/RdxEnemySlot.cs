namespace Rentador.Formats.Rdx;

/// <summary>
/// One thing in the enemy list of a rebuilt room: the description of the
/// enemy already in the room at that index, or a new enemy, or nothing.
/// </summary>
/// <param name="From">The index, in the room you start from, of an
/// enemy that is already there, or nothing for a new one.</param>
/// <param name="Donor">What a new enemy should be like; for an old
/// one, what it should look and behave like instead of itself.</param>
/// <param name="Position">Where the enemy ended up, or null to
/// leave it where it was.</param>
/// <param name="Direction">The enemy's turn, or null to leave it as it was.</param>
public sealed record RdxEnemySlot(
    int? From,
    RdxEnemyDonor? Donor = null,
    RdxVectorF? Position = null,
    int? Direction = null);
