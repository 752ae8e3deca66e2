using AionDpsMeter.Core.Models;
using AionDpsMeter.Services.Models;


namespace AionDpsMeter.Services.Services.Session;


/// <summary>Lectura de una pelea: desglose por habilidad y qué cuenta el DPS.</summary>
public static class FightAnalyzer
{
    /// <summary>El personaje sigue en combate mientras entre hit y hit no pase más.</summary>
    public const double ActiveGapSeconds = 2.0;

    /// <summary>Un cast puede no llegar a pegar, por eso la separación entre usos es mayor.</summary>
    public const double UseGapSeconds = 1.0;

    /// <summary>Ventana "burst" para medir picos que no se dispersan con la media.</summary>
    public const int BurstSeconds = 5;

    public static FightAnalysis Analyze(PlayerFight fight, DateTime? from = null, DateTime? to = null)
    {
        var start = from ?? fight.Start;
        var end = to ?? fight.End;
        if (end < start)
        {
            // A reversed range collapses to a zero-length one at start instead of giving a
            // negative duration.
            end = start;
        }

        // At least one second, so an empty or zero-length range never divides by zero in DPS and
        // uses per minute.
        var seconds = Math.Max((end - start).TotalSeconds, 1);

        // Both bounds are inclusive.
        var hits = fight.Hits.Where(h => h.DateTime >= start && h.DateTime <= end).ToList();
        // Con rango explícito no se añade margen previo: el rango es decisión del que mira.
        // Con la pelea entera se cuentan también los casts justo antes del inicio.
        var casts = CastsIn(fight, start, end, withLead: from is null);
        var summary = Summarize(hits, seconds);

        var skills = hits.GroupBy(h => h.Skill.Id)
            .Select(g =>
            {
                var skillHits = g.ToList();
                // Null when the fight has no captured casts, so Row falls back to grouping hits; a
                // non-null empty list does the same.
                var uses = casts?.Where(c => c.SkillId == g.Key).Select(c => c.At).ToList();
                return Row(skillHits, uses, fight.Buffs, seconds, summary.Damage);
            })
            .OrderByDescending(r => r.Damage)
            .ToList();

        return new FightAnalysis
        {
            Summary = summary,
            Skills = skills,
            Buffs = Uptime(fight.Buffs, start, end),
            Debuffs = Uptime(fight.TargetDebuffs, start, end)
        };
    }

    /// <summary>
    /// El resumen de la pelea: el daño cuenta todo, los hits y las tasas de crítico,
    /// parry y demás solo lo que no es DoT.
    /// </summary>
    public static FightSummary Summarize(IReadOnlyList<PlayerDamage> hits, double fightSeconds)
    {
        var landed = hits.Where(h => !h.IsDot).ToList();

        return new FightSummary
        {
            Damage = hits.Sum(h => h.Damage),
            FightSeconds = fightSeconds,
            ActiveSeconds = ActiveSeconds(landed.Select(h => h.DateTime)),

            // Los ticks (DoT) se suman al daño pero no son ataques del personaje:
            // no pueden contar como hit ni como crítico ni como parry.
            Hits = landed.Count,
            Ticks = hits.Count - landed.Count,

            CritRate = Rate(landed, h => h.IsCritical),
            BackRate = Rate(landed, h => h.IsBackAttack),
            FrontRate = Rate(landed, h => h.IsFrontAttack),
            PerfectRate = Rate(landed, h => h.IsPerfect),
            DoubleRate = Rate(landed, h => h.IsDoubleDamage),
            ParryRate = Rate(landed, h => h.IsParry),
            MaxHit = hits.Count > 0 ? hits.Max(h => h.Damage) : 0
        };
    }

    /// <summary>Segundos en combate: entre dos hits que pasan de 2s no cuenta la diferencia.</summary>
    public static double ActiveSeconds(IEnumerable<DateTime> hitTimes)
    {
        // Sorted first so every gap is non-negative; a single hit or none gives 0.
        var times = hitTimes.OrderBy(t => t).ToList();

        double active = 0;
        DateTime? previous = null;

        foreach (var moment in times)
        {
            if (previous is { } prev)
            {
                // Gaps above ActiveGapSeconds are dropped whole, not capped: hits at 0, 1.5 and 10
                // s give 1.5 active seconds.
                var gap = (moment - prev).TotalSeconds;
                if (gap <= ActiveGapSeconds)
                {
                    active += gap;
                }
            }

            previous = moment;
        }

        return active;
    }

    /// <summary>
    /// Cuándo se activó la habilidad. Con el cliente capturado es el inicio de cada
    /// casteo; sin él, lo que llegaba al servidor agrupado: hits seguidos a
    /// <see cref="UseGapSeconds"/> de separación cuentan como un mismo uso.
    /// </summary>
    public static List<DateTime> UseTimes(IEnumerable<PlayerDamage> skillHits, IReadOnlyList<DateTime>? casts)
    {
        // Captured casts replace hit grouping entirely; an empty list falls back to grouping.
        if (casts is { Count: > 0 })
        {
            return casts.OrderBy(t => t).ToList();
        }

        var uses = new List<DateTime>();
        DateTime? lastHit = null;

        // DoT ticks are left out because they keep arriving after the cast and would read as extra
        // uses.
        foreach (var hit in skillHits.Where(h => !h.IsDot).OrderBy(h => h.DateTime))
        {
            // The gap is measured from the previous hit, not from the start of the use, so a
            // steady chain of hits 0.8 s apart stays one use however long it runs.
            var startsNewUse = lastHit is null ||
                               (hit.DateTime - lastHit.Value).TotalSeconds > UseGapSeconds;
            if (startsNewUse)
            {
                uses.Add(hit.DateTime);
            }

            lastHit = hit.DateTime;
        }

        return uses;
    }

    private static SkillRow Row(
        List<PlayerDamage> hits,
        List<DateTime>? casts,
        IReadOnlyList<BuffEvent> buffs,
        double seconds,
        long total)
    {
        var damaging = hits.Where(h => !h.IsDot).ToList();
        // Si solo hay ticks, el golpe medio sale de los propios ticks.
        var dealt = damaging.Count > 0 ? damaging : hits;

        var damage = hits.Sum(h => h.Damage);
        var uses = UseTimes(hits, casts);

        return new SkillRow
        {
            SkillId = hits[0].Skill.Id,
            Name = hits[0].Skill.Name,
            Icon = hits[0].Skill.Icon,
            Specializations = hits[0].Skill.SpecializationFlags,
            Damage = damage,
            Share = total > 0 ? damage * 100.0 / total : 0,
            Dps = damage / seconds,

            Hits = damaging.Count,
            Ticks = hits.Count - damaging.Count,

            Uses = uses.Count,
            UsesFromCasts = casts is { Count: > 0 },
            UsesPerMinute = uses.Count / (seconds / 60.0),
            AverageInterval = uses.Count > 1
                ? (uses[^1] - uses[0]).TotalSeconds / (uses.Count - 1)
                : null,

            CritRate = Rate(damaging, h => h.IsCritical),
            BackRate = Rate(damaging, h => h.IsBackAttack),
            FrontRate = Rate(damaging, h => h.IsFrontAttack),
            PerfectRate = Rate(damaging, h => h.IsPerfect),
            DoubleRate = Rate(damaging, h => h.IsDoubleDamage),
            ParryRate = Rate(damaging, h => h.IsParry),
            AverageHit = dealt.Count > 0 ? dealt.Average(h => h.Damage) : 0,
            MaxHit = hits.Max(h => h.Damage),

            UseTimes = uses,
            BuffsAtUse = BuffsAt(uses, buffs, take: 3)
        };
    }

    // ── Contexto de cada uso ─────────────────────────────────────────────────

    /// <summary>
    /// El buff con contexto: cuál SE APLICA al uso. Cuenta quién hay encima del personaje
    /// en el instante del cast (aplicado antes y aún activo), no quién estaba en cualquier
    /// momento de la pelea — eso atribuiría causas a usos que no las vieron.
    /// </summary>
    public static IReadOnlyList<BuffAtUse> BuffsAt(
        IReadOnlyList<DateTime> moments, IReadOnlyList<BuffEvent> buffs, int take)
    {
        if (moments.Count == 0 || buffs.Count == 0)
        {
            return [];
        }

        var counts = new Dictionary<int, (BuffEvent Buff, int Uses)>();

        foreach (var at in moments)
        {
            // Only buffs applied at or before the moment and still running then; the end is
            // exclusive, so a buff expiring exactly at the cast does not count.
            foreach (var b in buffs.Where(b => b.AppliedAt <= at &&
                                               at < b.AppliedAt.AddMilliseconds(b.DurationMs))
                                   .DistinctBy(b => b.BuffId))
            {
                // GetValueOrDefault yields Uses = 0 for a new buff; storing the latest event keeps
                // a name and icon to show.
                counts[b.BuffId] = (b, counts.GetValueOrDefault(b.BuffId).Uses + 1);
            }
        }

        return counts.Values
            .OrderByDescending(c => c.Uses)
            .Take(take)
            .Select(c => new BuffAtUse(c.Buff.BuffName, c.Buff.BuffIcon, c.Uses * 100.0 / moments.Count))
            .ToList();
    }

    private static double Rate(List<PlayerDamage> hits, Func<PlayerDamage, bool> flag)
    {
        return hits.Count > 0 ? hits.Count(flag) * 100.0 / hits.Count : 0;
    }

    /// <summary>Casts capturados de la pelea, opcionalmente con margen previo al corte.</summary>
    private static List<CastMark>? CastsIn(PlayerFight fight, DateTime start, DateTime end, bool withLead)
    {
        if (fight.Casts is not { Count: > 0 } casts)
        {
            return null;
        }

        // The lead only widens the start; the end stays inclusive at end.
        return casts.Where(c => c.At >= (withLead ? start - CastLead : start) && c.At <= end).ToList();
    }

    // ── Puntos ───────────────────────────────────────────────────────────────

    private static readonly TimeSpan CastLead = TimeSpan.FromSeconds(3);

    /// <summary>Daño de cada segundo desde el inicio.</summary>
    public static long[] PerSecond(IEnumerable<PlayerDamage> hits, DateTime start, DateTime end)
    {
        // Ceiling plus one so the last second's bucket exists; a 4.2 s fight gets 6 buckets
        // (0..5), and an end before start still gives one bucket.
        var seconds = (int)Math.Ceiling(Math.Max((end - start).TotalSeconds, 0)) + 1;
        var buckets = new long[seconds];

        foreach (var hit in hits)
        {
            // Floor, not truncation, so a hit slightly before start lands at -1 and is dropped
            // instead of being folded into second 0.
            var second = (int)Math.Floor((hit.DateTime - start).TotalSeconds);
            if (second >= 0 && second < seconds)
            {
                buckets[second] += hit.Damage;
            }
        }

        return buckets;
    }

    /// <summary>Media móvil para la curva: con puntos sueltos la línea no se lee.</summary>
    public static double[] Smooth(long[] perSecond, int radius = 2)
    {
        var result = new double[perSecond.Length];

        for (var i = 0; i < perSecond.Length; i++)
        {
            var from = Math.Max(0, i - radius);
            var to = Math.Min(perSecond.Length - 1, i + radius);

            long sum = 0;
            for (var j = from; j <= to; j++)
            {
                sum += perSecond[j];
            }

            // Divide by the points actually summed, so the edges are averaged over fewer than 2 *
            // radius + 1 seconds rather than being pulled toward zero.
            result[i] = (double)sum / (to - from + 1);
        }

        return result;
    }

    /// <summary>La ventana de <paramref name="width"/> segundos con más daño: el pico real.</summary>
    public static BurstWindow? BestWindow(long[] perSecond, int width = BurstSeconds)
    {
        if (perSecond.Length == 0 || perSecond.All(d => d == 0))
        {
            return null;
        }

        if (perSecond.Length <= width)
        {
            // Shorter than the window: the whole series counts as one window, so the average is
            // taken over its real length, not over width.
            return new BurstWindow(0, perSecond.Length, (double)perSecond.Sum() / Math.Max(perSecond.Length, 1));
        }

        long sum = perSecond.Take(width).Sum();
        long best = sum;
        var bestStart = 0;

        for (var i = width; i < perSecond.Length; i++)
        {
            // Sliding sum: add the second entering the window and drop the one leaving it, so each
            // step costs O(1) instead of re-summing width values.
            sum += perSecond[i] - perSecond[i - width];
            // Strictly greater keeps the earliest window on ties.
            if (sum > best)
            {
                best = sum;
                // The window now ends at i, so it starts width - 1 seconds earlier; with width 5
                // and i = 7 it covers seconds 3..7.
                bestStart = i - width + 1;
            }
        }

        // The end is exclusive: bestStart + width is one past the last second in the window.
        return new BurstWindow(bestStart, bestStart + width, (double)best / width);
    }

    // ── Casteos ──────────────────────────────────────────────────────────────

    /// <summary>Casteos en orden cronológico, para leer cómo empezó la pelea.</summary>
    public static IReadOnlyList<CastEntry> Opener(PlayerFight fight, int count = 20) =>
        Uses(fight).OrderBy(u => u.Offset).Take(count).ToList();

    /// <summary>
    /// Las habilidades que más repite el jugador, ordenadas por cuándo aparecen.
    /// Se parte de <paramref name="afterSeconds"/> para ignorar la apertura,
    /// que repite casi todo el mundo y no dice nada del ciclo.
    /// </summary>
    public static IReadOnlyList<int> Loop(IReadOnlyList<CastEntry> casts, double afterSeconds = 15, int max = 12)
    {
        // The opener is skipped only if something happens after it; otherwise the whole list is
        // used so a short fight still returns a loop.
        var tail = casts.Where(c => c.Offset >= afterSeconds).ToList();
        if (tail.Count == 0)
        {
            tail = casts.ToList();
        }

        // Keep the most-repeated skills first (earliest appearance breaks ties), then reorder the
        // kept ones by when they first appear.
        return tail
            .GroupBy(c => c.SkillId)
            .OrderByDescending(g => g.Count())
            .ThenBy(g => g.Min(c => c.Offset))
            .Take(max)
            .OrderBy(g => g.Min(c => c.Offset))
            .Select(g => g.Key)
            .ToList();
    }

    /// <summary>Un carril por habilidad, ordenados por cuándo se usaron.</summary>
    public static IReadOnlyList<SkillLane> Lanes(PlayerFight fight) =>
        Uses(fight)
            .GroupBy(u => u.SkillId)
            .Select(g => new SkillLane(
                g.Key,
                g.First().Name,
                g.First().Icon,
                g.Select(u => u.Offset).OrderBy(o => o).ToList()))
            .OrderBy(l => l.Offsets[0])
            .ToList();

    /// <summary>
    /// Los usos: el casteo con hora cuando el cliente llegó a capturarse, el hit
    /// agrupado en segundos cuando no.
    /// </summary>
    private static IEnumerable<CastEntry> Uses(PlayerFight fight)
    {
        // One skill record per id, taken from its first hit, for looking up names when only casts
        // are known.
        var known = fight.Hits
            .GroupBy(h => h.Skill.Id)
            .ToDictionary(g => g.Key, g => g.First().Skill);

        var casts = CastsIn(fight, fight.Start, fight.End, withLead: true);
        if (casts is { Count: > 0 })
        {
            // El nombre y el icono salen del hit si lo hay; si no, del propio casteo,
            // así también aparecen habilidades que no llegaron a hacer daño.
            return casts.Select(c => known.TryGetValue(c.SkillId, out var skill)
                ? new CastEntry((c.At - fight.Start).TotalSeconds, c.SkillId, skill.Name, skill.Icon)
                : new CastEntry((c.At - fight.Start).TotalSeconds, c.SkillId, c.Name, c.Icon));
        }

        // Without captured casts every hit's skill gets grouped uses, so only skills that dealt
        // damage appear.
        return fight.Hits
            .GroupBy(h => h.Skill.Id)
            .SelectMany(g => UseTimes(g, casts: null)
                .Select(at => new CastEntry(
                    (at - fight.Start).TotalSeconds, g.Key, g.First().Skill.Name, g.First().Skill.Icon)));
    }

    // ── Buffs y debuffs ──────────────────────────────────────────────────────

    /// <summary>Cuánto ha durado cada buff de la pelea, como porcentaje.</summary>
    public static IReadOnlyList<BuffUptime> Uptime(
        IReadOnlyList<BuffEvent> events, DateTime start, DateTime end)
    {
        // Same one-second minimum as the fight, so a zero-length range does not divide by zero.
        var seconds = Math.Max((end - start).TotalSeconds, 1);

        return BuffStatisticsCalculator.ComputeBuffStats(events, start, end)
            .Where(b => b.EffectiveDurationSeconds > 0)
            .Select(b => new BuffUptime(
                b.BuffId,
                b.BuffName,
                b.BuffIcon,
                b.ApplicationCount,
                b.EffectiveDurationSeconds,
                Math.Min(100, b.EffectiveDurationSeconds / seconds * 100)))
            .OrderByDescending(b => b.Percent)
            .ToList();
    }

    // ── Muerte ───────────────────────────────────────────────────────────────

    /// <summary>Los últimos golpes recibidos antes de cada muerte: qué mató y cómo.</summary>
    public static List<DeathRecap> DeathRecaps(
        IEnumerable<DateTime> deaths, IEnumerable<DamageReceivedEvent> taken, int take = 5)
    {
        var hits = taken.OrderBy(e => e.Timestamp).ToList();

        return deaths.OrderBy(d => d).Select(death => new DeathRecap(
            death,
            hits.Where(e => e.Timestamp <= death && e.Timestamp >= death.AddSeconds(-15))
                .TakeLast(take)
                .Select(e => new TakenHit(e.Timestamp, e.SourceName, e.Skill.Name, e.Damage))
                .ToList())).ToList();
    }

    /// <summary>
    /// Dónde se pierden los puntos frente al mejor registro: cada métrica con su impacto,
    /// de mayor a menor.
    /// </summary>
    public static IReadOnlyList<MetricDelta> Compare(FightAnalysis now, FightAnalysis best)
    {
        var s = now.Summary;
        var b = best.Summary;

        // Cada diferencia se pone en la misma escala: un 4 % de crítico y 900 DPS
        // no se pueden comparar en crudo.
        //
        // El DPS de cada habilidad se mide contra el DPS total del mejor registro.
        double dpsScale = Math.Max(b.EffectiveDps, 1);

        var movements = new List<MetricDelta>
        {
            Number("DPS", s.EffectiveDps, b.EffectiveDps, dpsScale),
            Number("aDPS", s.ActiveDps, b.ActiveDps, Math.Max(b.ActiveDps, 1)),
            Percent("Tiempo activo", s.ActivePercent, b.ActivePercent),
            Percent("Crítico", s.CritRate, b.CritRate),
            Percent("Espalda", s.BackRate, b.BackRate),
            Percent("Perfecto", s.PerfectRate, b.PerfectRate),
            Percent("Doble", s.DoubleRate, b.DoubleRate)
        };

        // Las habilidades que pesan en cualquiera de las dos: donde el daño no sale.
        foreach (var id in now.Skills.Take(5).Concat(best.Skills.Take(5)).Select(s => s.SkillId).Distinct())
        {
            var inNow = now.Skills.FirstOrDefault(s => s.SkillId == id);
            var inBest = best.Skills.FirstOrDefault(s => s.SkillId == id);

            movements.Add(Number(
                "DPS de " + (inNow ?? inBest)!.Name, inNow?.Dps ?? 0, inBest?.Dps ?? 0, dpsScale));
        }

        return movements.OrderByDescending(d => d.Impact).ToList();

        static MetricDelta Number(string label, double now, double best, double scale) =>
            new(label, now, best, false, Math.Abs(now - best) / scale);

        static MetricDelta Percent(string label, double now, double best) =>
            new(label, now, best, true, Math.Abs(now - best) / 100);
    }

    /// <summary>El mejor DPS y el mejor aDPS entre los registros, no necesariamente de la misma pelea.</summary>
    public static PersonalRecord PickRecords(IEnumerable<RecordRow> rows, Guid? exclude = null)
    {
        // Excluding a session lets the current fight be compared against records that are not
        // itself.
        var candidates = rows.Where(r => exclude is null || r.SessionId != exclude).ToList();

        return new PersonalRecord(
            candidates.Where(r => r.Dps > 0).OrderByDescending(r => r.Dps).ThenBy(r => r.At).FirstOrDefault(),
            candidates.Where(r => r.ActiveDps > 0).OrderByDescending(r => r.ActiveDps).ThenBy(r => r.At).FirstOrDefault());
    }
}
