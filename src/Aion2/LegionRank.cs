namespace AionDpsMeter.Services.Aion2;

/// <summary>
/// A member's rank within a legion.
/// </summary>
public enum LegionRank
{
    /// <summary>
    /// Underlying values follow declaration order, Leader = 0. Reordering changes any stored or
    /// compared number.
    /// </summary>
    Leader,
    Officer,
    Member
}
