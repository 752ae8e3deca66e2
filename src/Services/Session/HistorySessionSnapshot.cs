using AionDpsMeter.Core.Models;
using AionDpsMeter.Services.Models;

namespace AionDpsMeter.Services.Services.Session;

/// <summary>
/// Everything kept of one fight in the history: the target, the time span, each player's row,
/// hits and buffs (keyed by player id) and the supporting extras.
/// </summary>
public sealed class HistorySessionSnapshot
{
    public Guid SessionId { get; init; }
    public int TargetId { get; init; }
    public string TargetName { get; init; } = string.Empty;
    public long TargetHpTotal { get; init; }
    public DateTime SessionStart { get; init; }
    public DateTime SessionEnd { get; init; }
    public SessionState State { get; init; }
    /// <summary>True when the target died, false when it did not, null when unknown.</summary>
    public bool? Killed { get; init; }
    /// <summary>A fight against another player.</summary>
    public bool IsPvp { get; init; }
    public IReadOnlyList<PlayerStats> PlayerStats { get; init; } = Array.Empty<PlayerStats>();
    public IReadOnlyDictionary<long, IReadOnlyList<PlayerDamage>> HitsByPlayer { get; init; } =
        new Dictionary<long, IReadOnlyList<PlayerDamage>>();
    public IReadOnlyDictionary<long, IReadOnlyList<BuffEvent>> BuffEventsByPlayer { get; init; } =
        new Dictionary<long, IReadOnlyList<BuffEvent>>();
    public HistorySessionExtras? Extras { get; init; }
}
