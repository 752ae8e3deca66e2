using AionDpsMeter.Core.Models;

namespace AionDpsMeter.Services.Services.Session;

/// <summary>
/// Row of the session history list.
/// </summary>
public sealed class HistorySessionListItem
{
    public Guid SessionId { get; init; }

    public int TargetId { get; init; }

    public long TargetHpTotal { get; init; }

    public string TargetName { get; init; } = string.Empty;

    public DateTime SessionStart { get; init; }

    public DateTime SessionEnd { get; init; }

    public SessionState State { get; init; }

    public long TotalDamage { get; init; }

    public int PlayerCount { get; init; }

    public bool IsPinned { get; init; }

    /// <summary>Player's character name.</summary>
    public string UserName { get; init; } = string.Empty;

    /// <summary>Whether the target was killed by the party. null = not recorded.</summary>
    public bool? Killed { get; init; }

    /// <summary>Player's DPS for this session.</summary>
    public double UserDps { get; init; }

    /// <summary>Player rank in this session (1 = top DPS).</summary>
    public int UserRank { get; init; }

    /// <summary>
    /// An end that is not later than the start gives zero rather than a negative span. A start of
    /// 10:00:00 and an end of 10:02:30 give 150 seconds.
    /// </summary>
    public TimeSpan Duration =>
        SessionEnd > SessionStart ? SessionEnd - SessionStart : TimeSpan.Zero;

    /// <summary>
    /// 300,000 damage over 150 seconds gives 2,000. A zero duration gives 0 instead of infinity or
    /// NaN from the double division.
    /// </summary>
    public double PartyDps =>
        Duration.TotalSeconds > 0 ? TotalDamage / Duration.TotalSeconds : 0;
}
