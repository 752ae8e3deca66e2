using AionDpsMeter.Core.Models;

namespace AionDpsMeter.Services.Models;

/// <summary>
/// Heal &amp; Tank block of the history detail panel: healing done and
/// received, damage taken, casts on the target, target debuffs and deaths
/// with the hits leading up to them.
/// </summary>
public sealed class HistoryPlayerSupport
{
    /// <summary>Healing dealt (this player healed someone else), by target.</summary>
    public List<HistoryAmount> HealingDone { get; init; } = [];
    /// <summary>Healing received (someone healed this player), by healer.</summary>
    public List<HistoryAmount> HealingReceived { get; init; } = [];
    /// <summary>Damage taken by this player, by attacker.</summary>
    public List<HistoryAmount> DamageTaken { get; init; } = [];
    /// <summary>Casts on the target, chronologically.</summary>
    public List<CastMark> Casts { get; set; } = [];
    /// <summary>Every death this player had during the encounter, with the preceding hits.</summary>
    public List<DeathRecap> Deaths { get; set; } = [];
    /// <summary>Debuffs which the encounter target carried.</summary>
    public List<BuffEvent> TargetDebuffs { get; set; } = [];
}

/// <summary>One cast at a specific timestamp.</summary>
public sealed record CastMark(DateTime At, int SkillId, string Name = "", string? Icon = null);

/// <summary>
/// A health reading for a player at one moment, given as a percentage rather than absolute points.
/// </summary>
public sealed record LifeSample(DateTime At, double Percent);

/// <summary>One incoming hit on a player, used by the death-recap dialog.</summary>
public sealed record TakenHit(DateTime At, string Source, string Skill, long Damage);

/// <summary>Snapshot of the last few hits taken when a player dies.</summary>
public sealed record DeathRecap(DateTime At, List<TakenHit> LastHits);
