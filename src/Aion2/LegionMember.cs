namespace AionDpsMeter.Services.Aion2;

/// <summary>
/// One member of the legion as <see cref="LegionTracker"/> saw it.
/// </summary>
public sealed record LegionMember(string Name, int Level, LegionRank Rank, int ItemLevel, long CombatPower, DateTime? LastOnlineUtc = null);
