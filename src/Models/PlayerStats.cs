/*
 * Holds one player's figures for a fight as a flat record: identity and display fields, readiness
 * and tickets, and hit counters with damage totals and rates.
 */
using AionDPS.Aion2;

namespace AionDpsMeter.Services.Models;

/// <summary>One player's row in a fight: identity, display and combat figures.</summary>
public sealed class PlayerStats
{
    public long PlayerId { get; init; }
    public string PlayerName { get; init; } = string.Empty;
    public bool IsUser { get; init; }
    public bool IsShared { get; init; }
    public bool IsPartial { get; init; }
    public bool IsIdentified { get; init; }
    public string? PlayerIcon { get; init; }
    public string ClassName { get; init; } = string.Empty;
    public int ClassId { get; init; }
    public string? ClassIcon { get; init; }
    public int GearScore { get; init; }
    public int CombatPower { get; init; }
    public string ServerName { get; init; } = string.Empty;
    /// <summary>
    /// A nullable bool, so null is a third state beside true and false.
    /// </summary>
    public bool? IsReady { get; init; }
    /// <summary>
    /// Defaults to an empty array, so a row built without tickets never holds null here.
    /// </summary>
    public IReadOnlyList<TicketReading> ContentTickets { get; init; } = Array.Empty<TicketReading>();
    public int PlayerDeaths { get; init; }
    public long TotalDamage { get; init; }
    public int HitCount { get; init; }
    public int CriticalHits { get; init; }
    public int BackAttacks { get; init; }
    public int FrontAttacks { get; init; }
    public int PerfectHits { get; init; }
    public int DoubleDamageHits { get; init; }
    public int ParryHits { get; init; }
    public double DamagePerSecond { get; init; }
    /// <summary>
    /// The only settable property, so it can be filled in after the row is built, unlike every
    /// other field.
    /// </summary>
    public double DamagePercentage { get; set; }
    public DateTime FirstHit { get; init; }
    public DateTime LastHit { get; init; }
}
