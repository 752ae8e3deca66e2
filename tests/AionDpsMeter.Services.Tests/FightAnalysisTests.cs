/*
 * Tests fight analysis built from a recorded session. PlayerFight.From extracts one player's hits,
 * buffs and casts, and FightAnalyzer turns them into a summary, skill rows, damage curves,
 * comparisons, records and death recaps. PlayerRoster, HistorySessionExtras,
 * BuffStatisticsCalculator and BuffEventManager cover roster merging, per-player totals and buff
 * coverage. The shared Fight() session lasts 10 s, and every expected number below is traced back
 * to its hits, buffs and casts.
 */
using AionDpsMeter.Core.Models;
using AionDpsMeter.Services.Models;
using AionDpsMeter.Services.Services.Session;

namespace AionDpsMeter.Services.Tests;

public class FightAnalysisTests
{
    /// <summary>
    /// A fixed start keeps every timestamp, and so every expected number, reproducible.
    /// </summary>
    static readonly DateTime T0 = new(2025, 1, 1, 12, 0, 0);

    /// <summary>
    /// Every hit goes from entity 1 to target 9. The skill's name and icon are derived from its id,
    /// so "S1" below is skill 1.
    /// </summary>
    static PlayerDamage Hit(double s, long damage, int skill = 1, bool dot = false, bool crit = false) => new()
    {
        SourceEntity = new(1), TargetEntity = new(9),
        Skill = new Skill { Id = skill, Name = "S" + skill, Icon = "i" + skill },
        Damage = damage, DateTime = T0.AddSeconds(s), IsDot = dot, IsCritical = crit
    };

    static BuffEvent Buff(int id, double s, double seconds, int entity = 1) => new()
    {
        EntityId = entity, BuffId = id, BuffName = "B" + id, AppliedAt = T0.AddSeconds(s),
        DurationMs = (long)(seconds * 1000)
    };

    /// <summary>
    /// Player 1's hits are out of order and include one DoT tick. Buff 7 lies inside the window and
    /// buff 6 outside it. Two casts of skill 1 fall before the start. Player 2's single hit feeds
    /// the party curve.
    /// </summary>
    static PlayerFight Fight() => PlayerFight.From(new HistorySessionSnapshot
    {
        SessionStart = T0, SessionEnd = T0.AddSeconds(10),
        PlayerStats = [new PlayerStats { PlayerId = 1, PlayerName = "Ana" }, new PlayerStats { PlayerId = 2 }],
        HitsByPlayer = new Dictionary<long, IReadOnlyList<PlayerDamage>>
        {
            [1] = [Hit(4, 100, crit: true), Hit(0, 300, skill: 2), Hit(1, 50, dot: true), Hit(0.5, 100)],
            [2] = [Hit(2, 70)]
        },
        BuffEventsByPlayer = new Dictionary<long, IReadOnlyList<BuffEvent>> { [1] = [Buff(7, 0, 5), Buff(6, 20, 5)] },
        Extras = new HistorySessionExtras
        {
            Players =
            {
                [1] = new HistoryPlayerSupport
                {
                    Casts = [new(T0.AddSeconds(-2), 1), new(T0.AddSeconds(3.5), 1), new(T0.AddSeconds(-4), 1)],
                    TargetDebuffs = [Buff(8, 2, 4, entity: 9)]
                }
            }
        }
    }, 1)!;

    [Fact]
    public void Analyze_reads_a_player_fight_taken_from_a_snapshot()
    {
        var fight = Fight();
        // From sorts the hits by time.
        Assert.Equal([0, 0.5, 1, 4], fight.Hits.Select(h => (h.DateTime - T0).TotalSeconds));
        // Player 2's 70 lands in the bucket for second 2.
        Assert.Equal(70, Assert.Single(fight.Party).PerSecond[2]);

        var a = FightAnalyzer.Analyze(fight);

        // Damage is 100 + 300 + 50 + 100 = 550. Hits counts 3 because the DoT is a tick. Active
        // time uses the non-DoT times 0, 0.5 and 4: the 3.5 s gap is dropped, leaving 0.5.
        Assert.Equal((550L, 3, 1, 300L, 0.5), (a.Summary.Damage, a.Summary.Hits, a.Summary.Ticks, a.Summary.MaxHit, a.Summary.ActiveSeconds));
        Assert.Equal(100.0 / 3, a.Summary.CritRate, 6);
        // Skills are ordered by damage: skill 2 has 300 and skill 1 has 250.
        Assert.Equal([2, 1], a.Skills.Select(s => s.SkillId));
        var one = a.Skills[1];
        // Casts within 3 s before the start count; the one 4 s before does not.
        Assert.Equal((2, true, 5.5, 2, 1, 100.0), (one.Uses, one.UsesFromCasts, one.AverageInterval, one.Hits, one.Ticks, one.AverageHit));
        Assert.Equal(250 * 100.0 / 550, one.Share, 6);
        // Buff 7 spans 0 to 5 s and covers the use at 3.5 but not the one at -2, which gives 50%.
        Assert.Equal(new BuffAtUse("B7", null!, 50), Assert.Single(one.BuffsAtUse));
        // No cast of skill 2 was captured, so its uses come from its hits.
        Assert.Equal((1, false), (a.Skills[0].Uses, a.Skills[0].UsesFromCasts));
        // Buff 7 covers 5 of 10 s, buff 6 at 20 s falls outside, and debuff 8 covers 4 of 10 s.
        Assert.Equal((7, 50.0), (Assert.Single(a.Buffs).BuffId, a.Buffs[0].Percent));
        Assert.Equal((8, 40.0), (Assert.Single(a.Debuffs).BuffId, a.Debuffs[0].Percent));

        Assert.Null(PlayerFight.From(new HistorySessionSnapshot(), 1));
    }

    [Fact]
    public void Analyze_over_a_range_has_inclusive_bounds_no_cast_lead_and_collapses_when_reversed()
    {
        var fight = Fight();
        // Both bounds are inclusive: the 50 tick at 1 s and the 100 at 4 s give 150. Only the cast
        // at 3.5 falls inside, so skill 1 has 1 use, and skill 2 at 0 s drops out.
        var a = FightAnalyzer.Analyze(fight, T0.AddSeconds(1), T0.AddSeconds(4));
        Assert.Equal((150L, 3.0), (a.Summary.Damage, a.Summary.FightSeconds));
        Assert.Equal(1, Assert.Single(a.Skills).Uses);

        // A reversed range holds no damage and its length is raised to 1 s.
        var reversed = FightAnalyzer.Analyze(fight, T0.AddSeconds(5), T0.AddSeconds(2));
        Assert.Equal((0L, 1.0), (reversed.Summary.Damage, reversed.Summary.FightSeconds));

        var flat = PlayerFight.From(new HistorySessionSnapshot
        {
            SessionStart = T0, SessionEnd = T0.AddSeconds(-5), PlayerStats = [new PlayerStats { PlayerId = 1 }]
        }, 1)!;
        // An end before the start is clamped to the start, with a minimum length of 1 s.
        Assert.Equal((T0, 1.0, 0), (flat.End, flat.Seconds, flat.Hits.Count));
    }

    /// <summary>
    /// Gaps of exactly 2 s still count, longer gaps are dropped whole, unsorted input is sorted,
    /// and a single hit gives 0.
    /// </summary>
    [Theory]
    [InlineData(new[] { 0, 1.5, 10 }, 1.5)]
    [InlineData(new[] { 10, 0, 1.5 }, 1.5)]
    [InlineData(new[] { 0, 2.0 }, 2)]
    [InlineData(new[] { 3.0 }, 0)]
    public void ActiveSeconds_drops_gaps_over_two_seconds_whole(double[] at, double expected) =>
        Assert.Equal(expected, FightAnalyzer.ActiveSeconds(at.Select(s => T0.AddSeconds(s))), 6);

    [Fact]
    public void UseTimes_groups_hits_a_second_apart_unless_casts_were_captured()
    {
        // Non-DoT hits stay in one use while each is within 1 s of the previous hit, so 0, 0.8,
        // 1.6 and 2.4 form one use. The 1.1 s gap opens a second use at 3.5, and the DoT is
        // ignored.
        PlayerDamage[] hits = [Hit(0, 1), Hit(0.8, 1), Hit(1.6, 1), Hit(2.4, 1), Hit(3.5, 1), Hit(5, 1, dot: true)];
        Assert.Equal([T0, T0.AddSeconds(3.5)], FightAnalyzer.UseTimes(hits, null));
        Assert.Equal([T0, T0.AddSeconds(3.5)], FightAnalyzer.UseTimes(hits, []));
        // Captured casts replace the hit grouping and come back sorted.
        Assert.Equal([T0.AddSeconds(1), T0.AddSeconds(2)], FightAnalyzer.UseTimes(hits, [T0.AddSeconds(2), T0.AddSeconds(1)]));
    }

    [Fact]
    public void PerSecond_Smooth_and_BestWindow_build_the_damage_curve()
    {
        // 4.2 s gives buckets 0..5; a hit just before the start and one past the last bucket drop.
        Assert.Equal([5L, 0, 0, 0, 7, 9],
            FightAnalyzer.PerSecond([Hit(-0.1, 3), Hit(0, 5), Hit(4.2, 7), Hit(5.5, 9), Hit(6, 11)], T0, T0.AddSeconds(4.2)));
        // Even a reversed range yields one bucket.
        Assert.Single(FightAnalyzer.PerSecond([], T0, T0.AddSeconds(-3)));

        // Each value averages its neighbours within the radius, truncated at the edges: (3+0)/2 =
        // 1.5 and (0+0+6)/3 = 2.
        Assert.Equal([1.5, 1, 2, 3], FightAnalyzer.Smooth([3, 0, 0, 6], radius: 1));

        // Windows of width 2 sum to 6, 10, 6 and 10; the earliest best wins, and its value is 10 /
        // 2 = 5. With 11 at the end, the last window wins at 12 / 2 = 6.
        Assert.Equal(new BurstWindow(1, 3, 5), FightAnalyzer.BestWindow([1, 5, 5, 1, 9], width: 2));
        Assert.Equal(new BurstWindow(3, 5, 6), FightAnalyzer.BestWindow([1, 5, 5, 1, 11], width: 2));
        // A width longer than the data shrinks to the data: (2 + 4) / 2 = 3. All-zero or empty
        // input gives null.
        Assert.Equal(new BurstWindow(0, 2, 3), FightAnalyzer.BestWindow([2, 4], width: 5));
        Assert.Null(FightAnalyzer.BestWindow([0, 0]));
        Assert.Null(FightAnalyzer.BestWindow([]));
    }

    [Fact]
    public void Loop_keeps_the_most_repeated_skills_after_the_opener_in_order_of_appearance()
    {
        CastEntry C(double at, int id) => new(at, id, "", "");
        CastEntry[] casts = [C(1, 9), C(2, 9), C(3, 9), C(16, 4), C(17, 3), C(18, 3), C(19, 3), C(20, 4), C(21, 5)];
        // After the skill-9 opener, skill 3 appears three times, 4 twice and 5 once. The top two
        // are returned in order of first appearance, so 4 comes before 3.
        Assert.Equal([4, 3], FightAnalyzer.Loop(casts, max: 2));
        // When nothing follows the opener, the opener's own skill is returned.
        Assert.Equal([9], FightAnalyzer.Loop(casts.Take(3).ToList()));
    }

    [Fact]
    public void Lanes_use_captured_casts_or_else_grouped_hits()
    {
        var withCasts = new PlayerFight
        {
            Start = T0, End = T0.AddSeconds(10), Hits = [Hit(2, 1)],
            Casts = [new(T0.AddSeconds(4), 1), new(T0.AddSeconds(-1), 3, "Escudo"), new(T0.AddSeconds(2), 1)]
        };
        // Lanes are ordered by first offset, and offsets are in seconds from the start, sorted. An
        // unnamed cast takes its name from the hits' skill.
        Assert.Equal([(3, "Escudo", "-1"), (1, "S1", "2 4")],
            FightAnalyzer.Lanes(withCasts).Select(l => (l.SkillId, l.Name, string.Join(" ", l.Offsets))));

        var withoutCasts = new PlayerFight { Start = T0, End = T0.AddSeconds(10), Hits = [Hit(0, 1), Hit(0.5, 1), Hit(3, 1)] };
        // The hits at 0 and 0.5 group into one use, giving offsets 0 and 3.
        Assert.Equal([0.0, 3.0], Assert.Single(FightAnalyzer.Lanes(withoutCasts)).Offsets);
    }

    [Fact]
    public void Compare_ranks_metrics_by_impact_on_one_scale()
    {
        var now = new FightAnalysis
        {
            Summary = new FightSummary { Damage = 1000, FightSeconds = 10, ActiveSeconds = 10, CritRate = 50 },
            Skills = [new SkillRow { SkillId = 1, Name = "A", Dps = 50 }]
        };
        var best = new FightAnalysis
        {
            Summary = new FightSummary { Damage = 2000, FightSeconds = 10, ActiveSeconds = 5, CritRate = 40 },
            Skills = [new SkillRow { SkillId = 2, Name = "B", Dps = 150 }]
        };
        var deltas = FightAnalyzer.Compare(now, best);
        Assert.Equal(9, deltas.Count);
        // aDPS is 100 now (1000 over 10 active seconds) against 400 best (2000 over 5), and crit
        // differs by ten points. The six largest impacts come first, and the three remaining
        // deltas follow.
        Assert.Equal([("aDPS", 0.75), ("DPS de B", 0.75), ("DPS", 0.5), ("Tiempo activo", 0.5), ("DPS de A", 0.25), ("Crítico", 0.1)],
            deltas.Take(6).Select(d => (d.Label, Math.Round(d.Impact, 6))));
    }

    [Fact]
    public void PickRecords_takes_each_best_separately_earliest_on_ties_and_skips_the_excluded()
    {
        RecordRow first = new(Guid.NewGuid(), T0, 100, 0), second = new(Guid.NewGuid(), T0.AddDays(1), 100, 300),
            current = new(Guid.NewGuid(), T0.AddDays(2), 500, 500);
        // The first metric ties at 100, so the earlier row wins. The second metric's best is 300.
        // The excluded current row is skipped for both.
        Assert.Equal(new PersonalRecord(first, second), FightAnalyzer.PickRecords([second, current, first], current.SessionId));
        Assert.Equal(new PersonalRecord(current, current), FightAnalyzer.PickRecords([second, current, first]));
    }

    [Fact]
    public void DeathRecaps_keep_the_last_hits_of_the_fifteen_seconds_before_each_death()
    {
        DamageReceivedEvent Taken(double s) => new(Guid.Empty, 1, 5, "Jefe", new Skill { Name = "Golpe" }, 10, T0.AddSeconds(s));
        // Deaths come back sorted. For the death at 10, the window from -5 to 10 keeps hits at -5,
        // 8 and 10, while -6 is too early and 11 is too late; take 2 keeps 8 and 10. The death at
        // 30 has no hits in its window.
        var recaps = FightAnalyzer.DeathRecaps([T0.AddSeconds(30), T0.AddSeconds(10)],
            [Taken(11), Taken(10), Taken(-6), Taken(8), Taken(-5)], take: 2);
        Assert.Equal([T0.AddSeconds(10), T0.AddSeconds(30)], recaps.Select(r => r.At));
        Assert.Equal([new TakenHit(T0.AddSeconds(8), "Jefe", "Golpe", 10), new TakenHit(T0.AddSeconds(10), "Jefe", "Golpe", 10)], recaps[0].LastHits);
        Assert.Empty(recaps[1].LastHits);
        // Without take, all three hits in the window are kept, including the one exactly 15 s
        // before the death.
        Assert.Equal(3, FightAnalyzer.DeathRecaps([T0.AddSeconds(10)], [Taken(-6), Taken(-5), Taken(8), Taken(10)])[0].LastHits.Count);
    }

    [Fact]
    public void Combine_merges_rows_by_id_or_named_character_and_shares_the_merged_damage()
    {
        var rows = PlayerRoster.Combine(
        [
            new PlayerStats { PlayerId = 1, PlayerName = "Ana", ServerName = "X", TotalDamage = 400 },
            new PlayerStats { PlayerId = 2, PlayerName = "Bea", TotalDamage = 300, HitCount = 2, FirstHit = T0.AddSeconds(5) },
            new PlayerStats { PlayerId = 3, PlayerName = " bea ", TotalDamage = 200, HitCount = 1, FirstHit = T0.AddSeconds(2), IsUser = true },
            new PlayerStats { PlayerId = 4, PlayerName = "Unknown", TotalDamage = 25 },
            new PlayerStats { PlayerId = 5, PlayerName = "Unknown", TotalDamage = 25 },
            new PlayerStats { PlayerId = 6, PlayerName = "Ana", ServerName = "Y", TotalDamage = 50 },
        ],
        [
            new PlayerStats { PlayerId = 1, PlayerName = "Ana", TotalDamage = 999, ClassName = "Mago" },
            new PlayerStats { PlayerId = 9, PlayerName = "Eva" },
        ]);

        // Rows 2 and 3 merge by trimmed, case-insensitive name into 500. The two rows with the
        // same name but servers X and Y stay separate, as do the "Unknown" rows. The total of 1000
        // gives the percentages.
        Assert.Equal([(2L, 50.0), (1, 40), (6, 5), (4, 2.5), (5, 2.5), (9, 0)], rows.Select(r => (r.PlayerId, r.DamagePercentage)));
        // The merged row sums hits, takes the earliest first hit and is the user if either row
        // was.
        Assert.Equal(("Bea", 500L, 3, T0.AddSeconds(2), true), (rows[0].PlayerName, rows[0].TotalDamage, rows[0].HitCount, rows[0].FirstHit, rows[0].IsUser));
        // The second list adds ClassName to row 1 without replacing its 400, and it adds player 9
        // with 0.
        Assert.Equal((400L, "Mago"), (rows[1].TotalDamage, rows[1].ClassName));
    }

    [Fact]
    public void Build_sums_taken_and_healing_per_resolved_player_largest_first()
    {
        Skill S(string name) => new() { Name = name, Icon = name.ToLowerInvariant() };
        HealingEvent Heal(int healer, string healerName, int target, string skill, long amount) =>
            new(Guid.Empty, healer, healerName, target, "", S(skill), amount, T0);
        DamageReceivedEvent Taken(int target, string source, long damage) => new(Guid.Empty, target, 0, source, S("x"), damage, T0);

        // Only player 1 resolves to an entity (100), so player 2 gets no entry, and entity 200's
        // damage is ignored.
        var extras = HistorySessionExtras.Build(
            [new PlayerStats { PlayerId = 1 }, new PlayerStats { PlayerId = 2 }],
            id => id == 1 ? 100 : null,
            [Taken(100, "Jefe", 50), Taken(100, "Esbirro", 90), Taken(100, "Jefe", 30), Taken(200, "Jefe", 999)],
            [Heal(100, "Ana", 300, "Cura", 40), Heal(100, "Ana", 300, "Luz", 60), Heal(100, "Ana", 100, "Cura", 10), Heal(300, "Eva", 100, "Luz", 25)]);

        var p = Assert.Single(extras.Players).Value;
        // Attacks on 100 are summed by source and sorted largest first: 50 + 30 = 80 from two
        // hits, behind 90.
        Assert.Equal([new("Esbirro", 90, 1), new HistoryAmount("Jefe", 80, 2)], p.DamageTaken);
        // Healing done sums by skill and includes the self-heal: 40 + 10 = 50 under the shared
        // skill name.
        Assert.Equal([new("Luz", 60, 1, "luz"), new HistoryAmount("Cura", 50, 2, "cura")], p.HealingDone);
        Assert.Equal([new("Eva", 25, 1), new HistoryAmount("Ana", 10, 1)], p.HealingReceived);
        Assert.Empty(p.Casts);
    }

    [Fact]
    public void ComputeBuffStats_clips_to_the_window_and_merges_overlapping_applications()
    {
        // In the window 0 to 20: buff 1 is clipped to 3 s. Buff 2's spans 0–10, 5–12 and 12–14
        // merge into 14 s, and 16–17 adds 1, for 15 s over 4 applications. Buff 3 is clipped to 2
        // s, and buff 4 lies outside yet is still listed with 0.
        var stats = BuffStatisticsCalculator.ComputeBuffStats(
            [Buff(1, -2, 5), Buff(2, 0, 10), Buff(2, 5, 7), Buff(2, 12, 2), Buff(2, 16, 1), Buff(3, 18, 5), Buff(4, 25, 5)],
            T0, T0.AddSeconds(20));
        Assert.Equal([(2, 4, 15.0), (1, 1, 3), (3, 1, 2), (4, 1, 0)],
            stats.Select(s => (s.BuffId, s.ApplicationCount, Math.Round(s.EffectiveDurationSeconds, 6))));
        Assert.Empty(BuffStatisticsCalculator.ComputeBuffStats([], T0, T0));
    }

    [Fact]
    public void GetBuffEvents_returns_the_entitys_buffs_overlapping_a_half_open_range()
    {
        var manager = new BuffEventManager();
        BuffEvent early = Buff(1, 0, 5), late = Buff(2, 10, 2);
        manager.Add(early);
        manager.Add(late);
        manager.Add(Buff(3, 0, 60, entity: 2));

        // The range is half-open: the buff ending at 5 and the one starting at 10 both miss [5,
        // 10). Buffs of entity 2 never match entity 1.
        Assert.Empty(manager.GetBuffEvents(1, T0.AddSeconds(5), T0.AddSeconds(10)));
        Assert.Equal([early, late], manager.GetBuffEvents(1, T0.AddSeconds(4), T0.AddSeconds(11)));
        // Reset discards every stored event.
        manager.Reset();
        Assert.Empty(manager.GetBuffEvents(1, T0, T0.AddSeconds(60)));
    }
}
