using System.Text.Json.Serialization;
using AionDpsMeter.Services.Aion2;

namespace AionDpsMeter.Services.Models;

/// <summary>
/// Supporting detail written into a history file alongside the rows the GUI already
/// shows: who healed whom, who hurt whom, and what the boss's HP bar looked like over
/// the fight.
/// </summary>
public sealed class HistorySessionExtras
{
    /// <summary>Keyed by the player id.</summary>
    public Dictionary<long, HistoryPlayerSupport> Players { get; init; } = new();

    /// <summary>The boss rival sheet, or null.</summary>
    public RivalSheet? Rival { get; set; }

    /// <summary>Boss HP over the fight.</summary>
    public List<LifeSample> BossLife { get; set; } = new();

    /// <summary>
    /// Folds the captured, per-player pipelines into the shape history archives. The
    /// caller supplies the object-id-to-entity lookup.
    /// </summary>
    public static HistorySessionExtras Build(
        IEnumerable<PlayerStats> players,
        Func<long, int?> entityOf,
        IReadOnlyCollection<DamageReceivedEvent> damageTaken,
        IReadOnlyCollection<HealingEvent> healing)
    {
        var extras = new HistorySessionExtras();
        foreach (var p in players)
        {
            // Events carry entity ids, so each player is matched through the lookup. A player the
            // lookup cannot resolve gets no entry at all.
            if (entityOf(p.PlayerId) is not { } whom)
                continue;
            // Indexer assignment, so a repeated player id replaces the earlier entry. Each list is
            // ordered by total amount, largest first, and HealingDone takes each skill's icon from
            // its first event.
            extras.Players[p.PlayerId] = new HistoryPlayerSupport
            {
                DamageTaken = damageTaken.Where(e => e.TargetPlayerId == whom)
                    .GroupBy(e => e.SourceName)
                    .Select(g => new HistoryAmount(g.Key, g.Sum(e => e.Damage), g.Count()))
                    .OrderByDescending(a => a.Amount).ToList(),
                HealingDone = healing.Where(e => e.HealerPlayerId == whom)
                    .GroupBy(e => e.Skill.Name)
                    .Select(g => new HistoryAmount(g.Key, g.Sum(e => e.Amount), g.Count(), g.First().Skill.Icon))
                    .OrderByDescending(a => a.Amount).ToList(),
                HealingReceived = healing.Where(e => e.TargetPlayerId == whom)
                    .GroupBy(e => e.HealerName)
                    .Select(g => new HistoryAmount(g.Key, g.Sum(e => e.Amount), g.Count()))
                    .OrderByDescending(a => a.Amount).ToList()
            };
        }
        return extras;
    }
}

public class PacketInfo
{
    public int Offset { get; init; }
    public int Length { get; init; }
    public byte[] Data { get; init; }
}

public class PacketExtractionResult
{
    public List<byte[]> Packets { get; init; }
    public List<byte[]> RemainingSegments { get; init; }
}

public sealed class PlayerStatSnapshot
{
    public DateTime CapturedAt { get; init; }

    /// <summary>Wraps the given stats, stamped now by default.</summary>
    public static PlayerStatSnapshot Create(PlayerCharacterStats stats, DateTime? capturedAt = null)
    {
        // A null stats argument throws ArgumentNullException instead of producing an empty
        // snapshot.
        ArgumentNullException.ThrowIfNull(stats);
        return new PlayerStatSnapshot
        {
            CapturedAt = capturedAt ?? DateTime.Now,
            Stats = stats
        };
    }

    /// <summary>
    /// Defaults to an empty stat map, so Stats is never null when an initializer leaves it out.
    /// </summary>
    public PlayerCharacterStats Stats { get; init; } = new PlayerCharacterStats(new Dictionary<ushort, int>());
}
