using System.Linq;
using AionDpsMeter.Services.Models;
using AionDpsMeter.Core.Models;

namespace AionDpsMeter.Services.Services.Session;

/// <summary>
/// Datos de un jugador concreto en una pelea de Historial — lo que lee
/// la ventana de detalle, no solo las filas de la tabla. Los golpes van
/// ordenados cronológicamente para poder recorrerlos con el cursor del replay.
/// </summary>
public sealed class PlayerFight
{
    public long PlayerId { get; init; }
    public string PlayerName { get; init; } = string.Empty;
    public int ClassId { get; init; }
    public string ClassName { get; init; } = string.Empty;
    public bool IsUser { get; init; }
    public int CombatPower { get; init; }
    public double Share { get; init; }
    public int Deaths { get; init; }

    public System.Guid SessionId { get; init; }
    public int TargetId { get; init; }
    public string TargetName { get; init; } = string.Empty;
    public bool IsRunning { get; init; }

    public DateTime Start { get; init; }
    public DateTime End { get; init; }
    /// <summary>
    /// Duration never drops below one second, so per-second values divided by it stay finite; a
    /// zero-length or reversed fight counts as one second.
    /// </summary>
    public double Seconds => Math.Max((End - Start).TotalSeconds, 1);

    public IReadOnlyList<PlayerDamage> Hits { get; init; } = Array.Empty<PlayerDamage>();
    public IReadOnlyList<BuffEvent> Buffs { get; init; } = Array.Empty<BuffEvent>();
    public IReadOnlyList<BuffEvent> TargetDebuffs { get; init; } = Array.Empty<BuffEvent>();
    public IReadOnlyList<LifeSample> BossLife { get; init; } = Array.Empty<LifeSample>();
    public IReadOnlyList<CastMark>? Casts { get; init; }
    public IReadOnlyList<PartyLine> Party { get; init; } = Array.Empty<PartyLine>();

    /// <summary>Curación y UPTIME de REGEN recibidos de otros personajes.
    /// Vacío en las peleas que no lo tienen guardado.</summary>
    public HistoryPlayerSupport? Support { get; init; }

    /// <summary>
    /// isRunning is only copied through; the snapshot data is read the same way for a fight in
    /// progress.
    /// </summary>
    public static PlayerFight? From(HistorySessionSnapshot snapshot, long playerId, bool isRunning = false)
    {
        // Returns null when the snapshot has no stats row for this player; callers must handle
        // that instead of an empty fight.
        var stats = snapshot.PlayerStats.FirstOrDefault(p => p.PlayerId == playerId);
        if (stats == null) return null;

        // Extras can be missing from the snapshot, or the player can be missing from it; Casts and
        // Support then stay null, and the lists fall back to empty.
        var extras = snapshot.Extras?.Players.GetValueOrDefault(playerId);

        var start = snapshot.SessionStart;
        // A session whose end is not after its start is clamped to zero length, so End is never
        // before Start; Seconds then reports one.
        var end = snapshot.SessionEnd > start ? snapshot.SessionEnd : start;

        // When the player has no recorded hits, hits stays null and OldestFirst turns it into an
        // empty list.
        snapshot.HitsByPlayer.TryGetValue(playerId, out var hits);

        return new PlayerFight
        {
            PlayerId = playerId,
            PlayerName = stats.PlayerName,
            ClassId = stats.ClassId,
            ClassName = stats.ClassName,
            IsUser = stats.IsUser,
            CombatPower = stats.CombatPower,
            Share = stats.DamagePercentage,
            Deaths = stats.PlayerDeaths,

            SessionId = snapshot.SessionId,
            TargetId = snapshot.TargetId,
            TargetName = snapshot.TargetName,
            IsRunning = isRunning,
            Start = start,
            End = end,

            Hits = OldestFirst(hits),

            Casts = extras?.Casts,
            Buffs = snapshot.BuffEventsByPlayer.GetValueOrDefault(playerId) ?? Array.Empty<BuffEvent>(),
            TargetDebuffs = extras?.TargetDebuffs ?? new List<BuffEvent>(),
            BossLife = snapshot.Extras?.BossLife ?? new List<LifeSample>(),

            Support = extras,

            Party = snapshot.PlayerStats
                .Where(p => p.PlayerId != playerId && snapshot.HitsByPlayer.ContainsKey(p.PlayerId))
                .Select(p => new PartyLine(p.PlayerId, p.PlayerName, p.ClassId, p.IsUser,
                    FightAnalyzer.PerSecond(snapshot.HitsByPlayer[p.PlayerId], start, end)))
                .ToList(),
        };
    }

    /// <summary>Los GOLPES van por instante porque son el recorrido en el
    /// tiempo.</summary>
    private static List<PlayerDamage> OldestFirst(System.Collections.Generic.IReadOnlyList<PlayerDamage>? hits)
        => hits == null ? new List<PlayerDamage>() : hits.OrderBy(h => h.DateTime).ToList();
}

/// <summary>Línea del MAPA DE VALOR de la pelista: todo el combate de un
/// integrante, segundo a segundo — iguala el eje temporal del daño propio.</summary>
public sealed record PartyLine(
    long PlayerId, string Name, int ClassId, bool IsUser, long[] PerSecond);

/// <summary>
/// Una habilidad dentro de una pelea — lo que muestra la pestaña Habilidades.
/// </summary>
public sealed class SkillRow
{
    public int SkillId { get; init; }
    public string Name { get; init; } = string.Empty;
    public string? Icon { get; init; }
    public long Damage { get; init; }
    /// <summary>% del daño del analizado que aporta esta habilidad.</summary>
    public double Share { get; init; }
    public double Dps { get; init; }
    public int Hits { get; init; }
    public int Ticks { get; init; }

    /// <summary>Usos de la habilidad. <see cref="UsesFromCasts"/> indica si
    /// se contaron por pulsaciones y no por golpes.</summary>
    public int Uses { get; init; }
    public bool UsesFromCasts { get; init; }

    /// <summary>Usos por minuto dentro del combate.</summary>
    public double UsesPerMinute { get; init; }

    /// <summary>Media de segundos entre dos usos consecutivos de la misma
    /// habilidad; <c>null</c> hasta tener al menos dos.</summary>
    public double? AverageInterval { get; init; }

    /// <summary>Instante de cada uso en la pelea, en orden — base de la fila
    /// de puntos temporal por habilidad.</summary>
    public IReadOnlyList<DateTime> UseTimes { get; init; } = Array.Empty<DateTime>();

    /// <summary>BUFS que estaban vigentes en los usos de la habilidad, y
    /// en qué porcentaje de sus usos estuvo cada uno.</summary>
    public IReadOnlyList<BuffAtUse> BuffsAtUse { get; init; } = Array.Empty<BuffAtUse>();

    public double CritRate { get; init; }
    public double BackRate { get; init; }
    public double FrontRate { get; init; }
    public double PerfectRate { get; init; }
    public double DoubleRate { get; init; }
    public double ParryRate { get; init; }
    /// <summary>Qué ramas de especialización están aprendidas.</summary>
    public bool[] Specializations { get; init; } = Array.Empty<bool>();

    public double AverageHit { get; init; }
    public long MaxHit { get; init; }
}

/// <summary>Buff que estaba vigente cuando se pulsó una habilidad, y sobre qué
/// porcentaje de sus usos estuvo presente.</summary>
public sealed record BuffAtUse(string Name, string Icon, double Percent);

/// <summary>Resumen del combate: tiempo total y ACTIVO, DPS sobre cada uno
/// y tasas de la pelea entera.</summary>
public sealed class FightSummary
{
    public long Damage { get; init; }
    public double FightSeconds { get; init; }
    public double ActiveSeconds { get; init; }
    /// <summary>
    /// ActivePercent is capped at 100 and is 0 when FightSeconds is 0. For example, 45 active
    /// seconds in a 60 second fight gives 75.
    /// </summary>
    public double ActivePercent =>
        FightSeconds > 0 ? Math.Min(100.0, ActiveSeconds / FightSeconds * 100.0) : 0;

    /// <summary>DPS por segundos de PELEA: incluye el tiempo en el que no se pega.</summary>
    public double EffectiveDps => Damage / Math.Max(FightSeconds, 1);
    /// <summary>DPS por segundos ACTIVOS.</summary>
    public double ActiveDps => Damage / Math.Max(ActiveSeconds, 1);

    public int Hits { get; init; }
    public int Ticks { get; init; }
    public double CritRate { get; init; }
    public double BackRate { get; init; }
    public double FrontRate { get; init; }
    public double PerfectRate { get; init; }
    public double DoubleRate { get; init; }
    public double ParryRate { get; init; }
    public long MaxHit { get; init; }
}

/// <summary>Racha de daño entre dos segundos de la pelea y su DPS.</summary>
public sealed record BurstWindow(int StartSecond, int EndSecond, double Dps);

/// <summary>Pulsación de una habilidad en un instante de la pelea.</summary>
public sealed record CastEntry(double Offset, int SkillId, string Name, string Icon);

/// <summary>
/// Cuánto del combate se pasó con un buff o debuff encima y cuántas veces
/// se aplicó.
/// </summary>
public sealed record BuffUptime(int BuffId, string Name, string? Icon,
    int Applications, double Seconds, double Percent);
