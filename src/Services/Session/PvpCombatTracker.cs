/*
 * Tallies damage between players. Accept counts a hit at once when both sides are recognized
 * players, and buffers it in _pending when only one side is. RefreshPending runs on every Accept
 * and Snapshot and promotes buffered hits or drops them. Count feeds per-player, per-skill,
 * time-span and recent-exchange state, and Snapshot turns that state into a read-only view.
 * _revision rises on every change so readers can tell when a snapshot is stale.
 */
using System.Linq;
using System.Collections.Concurrent;
using AionDpsMeter.Core.Data;
using AionDpsMeter.Core.Models;
using AionDpsMeter.Services.Services.Entity;

namespace AionDpsMeter.Services.Services.Session;

internal sealed class PvpCombatTracker
{
    private readonly EntityTracker _entities;
    /// <summary>
    /// Keyed by entity id, so a player who only received damage still gets a row.
    /// </summary>
    private readonly Dictionary<int, Totals> _players = [];
    private readonly Queue<(DateTime At, int Source, int Target, long Damage)> _recent = [];
    /// <summary>
    /// Capped at 256 entries, and the oldest entry is evicted first.
    /// </summary>
    private readonly List<PlayerDamage> _pending = [];
    private readonly Dictionary<int, Dictionary<int, SkillTotals>> _skills = [];
    private DateTime? _first, _last;
    /// <summary>
    /// _observed counts hits that pass the damage and self-hit check, including hits that are later
    /// rejected.
    /// </summary>
    private long _revision, _observed;

    public PvpCombatTracker(EntityTracker entities) => _entities = entities;
    /// <summary>
    /// When this is unset, every skill row keeps a null cooldown.
    /// </summary>
    public Func<int, double?> CooldownResolver { get; set; }
    // Maps a skill id to a shared id so related skills merge into one row.
    public Func<int, int> SkillIdResolver { get; set; }

    /// <summary>
    /// Returns true only for a hit counted immediately. A buffered hit that is promoted later still
    /// returned false here.
    /// </summary>
    public bool Accept(PlayerDamage hit)
    {
        if (hit.Damage <= 0 || hit.SourceEntity.Id == hit.TargetEntity.Id) return false;
        _observed++; _revision++;
        // The incoming hit's time serves as now, so a hit buffered at 10:00:00 expires once a hit
        // stamped after 10:00:30 arrives. This runs before the mob filter, so even a rejected hit
        // advances the buffer.
        RefreshPending(hit.DateTime);
        if (KnownMob(hit.SourceEntity.Id) || KnownMob(hit.TargetEntity.Id)
            || _entities.IsSummon(hit.TargetEntity.Id)) return false;
        if (Ready(hit)) { Count(hit); return true; }
        // Keep unresolved player-to-player hits regardless of local role.
        // The opposite player's later identity can promote the previous
        // exchange.
        if (_entities.IsRecognizedPlayer(hit.SourceEntity.Id)
         || _entities.IsRecognizedPlayer(hit.TargetEntity.Id))
        { _pending.Add(hit); if (_pending.Count > 256) _pending.RemoveAt(0); }
        return false;
    }

    /// <summary>
    /// Returns false when no mob is tracked, the code is null, or the code is zero.
    /// </summary>
    private bool KnownMob(int id)
        => _entities.GetTargetMob(id)?.MobCode is > 0;
    private bool Ready(PlayerDamage hit)
        => _entities.IsRecognizedPlayer(hit.SourceEntity.Id)
        && _entities.IsRecognizedPlayer(hit.TargetEntity.Id);
    private void RefreshPending(DateTime now)
    {
        // Iterates over a copy because entries are removed inside the loop.
        foreach (var hit in _pending.ToArray())
        {
            // A later mob code proves the ambiguous source or target was
            // not a player. Drop only that exchange; player pairs remain
            // buffered until both sides are recognized or the hit expires.
            if (KnownMob(hit.SourceEntity.Id) || KnownMob(hit.TargetEntity.Id)
                || _entities.IsSummon(hit.TargetEntity.Id) || hit.DateTime < now.AddSeconds(-30))
            { _pending.Remove(hit); _revision++; }
            else if (Ready(hit)) { Count(hit); _pending.Remove(hit); }
        }
    }

    /// <summary>
    /// Cooldown example: with 30 seconds, a cast at t=0 sets the end to 30 and a cast at t=10
    /// leaves it unchanged. A cast at t=30 restarts it to end at 60. Values above one day are
    /// ignored.
    /// </summary>
    private void Count(PlayerDamage hit)
    {
        int source = hit.SourceEntity.Id, target = hit.TargetEntity.Id;
        if (!_players.ContainsKey(source)) _players[source] = new();
        if (!_players.ContainsKey(target)) _players[target] = new();
        _players[source].Damage += hit.Damage; _players[source].Hits++;
        if (hit.IsCritical) _players[source].Critical++;
        _players[target].Received += hit.Damage;
        if (!_skills.TryGetValue(source, out var skills)) _skills[source] = skills = [];
        // A null resolver or a result of zero or less falls back to the raw id. If 1201 and 1202
        // both resolve to 1200, they merge into row 1200, which takes the name and icon of the
        // first hit.
        int normalized = SkillIdResolver?.Invoke(hit.Skill.Id) ?? 0;
        int skillId = normalized > 0 ? normalized : hit.Skill.Id;
        if (!skills.TryGetValue(skillId, out var skill)) skills[skillId] = skill = new()
        {
            Skill = new Skill { Id = skillId, Name = hit.Skill.Name, Icon = hit.Skill.Icon, ClassId = hit.Skill.ClassId }
        };
        // Refreshed on every observed cast.
        skill.CooldownSeconds = CooldownResolver?.Invoke(skillId);
        // Every genuine action starts the cooldown, even when the same
        // action lands multiple hits. DoT events are extensions of an
        // existing instance, so they must not restart the timer.
        if (!hit.IsDot && skill.CooldownSeconds is > 0 and <= 24 * 60 * 60
            && (skill.CooldownEndsAt is null || hit.DateTime >= skill.CooldownEndsAt.Value))
            skill.CooldownEndsAt = hit.DateTime.AddSeconds(skill.CooldownSeconds.Value);
        skill.Damage += hit.Damage; skill.Hits++;
        if (hit.IsCritical) skill.Critical++;
        // Min starts at long.MaxValue, so the first hit sets it.
        skill.Min = Math.Min(skill.Min, hit.Damage); skill.Max = Math.Max(skill.Max, hit.Damage);
        // Kept as a maximum, so an older hit counted late does not move it back.
        skill.LastHit = hit.DateTime > skill.LastHit ? hit.DateTime : skill.LastHit;
        _first = _first is null || hit.DateTime < _first ? hit.DateTime : _first;
        _last = _last is null || hit.DateTime > _last ? hit.DateTime : _last;
        _recent.Enqueue((hit.DateTime, source, target, hit.Damage));
        while (_recent.Count > 20) _recent.Dequeue();
        _revision++;
    }

    public PvpSessionSnapshot Snapshot()
    {
        RefreshPending(DateTime.Now);
        // The span runs from the earliest to the latest counted hit. The one-second floor keeps
        // single-hit sessions finite: 5000 damage over 0.4 s reports 5000 per second.
        var duration = _first is not null && _last is not null ? _last.Value - _first.Value : TimeSpan.Zero;
        var seconds = Math.Max(1, duration.TotalSeconds);
        string Name(int id)
        {
            var p = _entities.GetPlayerEntity(id);
            // Never expose a volatile EntryId as if it were a player.
            // Until the game reveals the pseudo, keep the row anonymous.
            return p?.IsIdentified == true ? p.Name : $"Joueur {id} · pseudo en attente";
        }
        // HP fields come from any mob entry with the same id, and the total is exposed only when
        // it is confirmed and positive.
        PvpPlayerSnapshot ToPlayer(KeyValuePair<int, Totals> p)
        {
            var mob = _entities.GetTargetMob(p.Key);
            return new PvpPlayerSnapshot(
                p.Key, Name(p.Key), _entities.IsCurrentPlayer(p.Key), p.Value.Damage, p.Value.Received,
                p.Value.Damage / seconds,
                p.Value.Hits > 0 ? p.Value.Critical * 100.0 / p.Value.Hits : 0)
            {
                HpCurrent = mob?.HpObservedAt is null ? null : mob.HpCurrent,
                HpTotal = mob?.HpTotalConfirmed == true && mob.HpTotal > 0 ? mob.HpTotal : null,
                HpMaximumKnown = mob?.HpTotalConfirmed == true && mob.HpTotal > 0,
                HpObservedAt = mob?.HpObservedAt
            };
        }
        // Players are ordered by damage and exchanges newest first. Every skill row has at least
        // one hit because Count creates the row and increments Hits together, so the critical rate
        // never divides by zero.
        return new PvpSessionSnapshot(_revision, duration,
            [.. _players.Select(ToPlayer).OrderByDescending(p => p.Damage)],
            [.. _recent.OrderByDescending(e => e.At).Select(e => new PvpExchangeSnapshot(e.At, Name(e.Source), Name(e.Target), e.Damage))])
        { ObservedHits = _observed, PendingHits = _pending.Count,
            Skills = _skills.ToDictionary(p => p.Key, p => (IReadOnlyList<PvpSkillSnapshot>)[..p.Value.Values.OrderByDescending(s => s.Damage)
                .Select(s => new PvpSkillSnapshot(s.Skill.Id, s.Skill.Name, s.Skill.Icon,
                    s.Damage, s.Hits, s.Critical * 100.0 / s.Hits, s.Min, s.Max, s.LastHit)
                { CooldownSeconds = s.CooldownSeconds, CooldownEndsAt = s.CooldownEndsAt })]) };
    }

    /// <summary>
    /// _revision increments rather than resetting, so readers still see a change. The resolvers are
    /// kept.
    /// </summary>
    public void Reset() { _players.Clear(); _skills.Clear(); _recent.Clear(); _pending.Clear(); _observed = 0; _last = _first = null; _revision++; }

    private sealed class Totals { public long Damage, Received, Hits, Critical; }
    private sealed class SkillTotals
    {
        public required Skill Skill;
        public long Damage, Hits, Critical, Min = long.MaxValue, Max;
        public DateTime LastHit;
        public double? CooldownSeconds;
        /// <summary>
        /// Stays null until a non-DoT cast with a cooldown in range.
        /// </summary>
        public DateTime? CooldownEndsAt;
    }
}
