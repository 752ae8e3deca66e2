using AionDpsMeter.Core.GameData.Services;
using AionDpsMeter.Core.Models;
using AionDpsMeter.Services.Models;
using AionDpsMeter.Services.Aion2;
using AionDpsMeter.Services.Services.Entity;
using AionDpsMeter.Services.Services.Timed;
using Microsoft.Extensions.Logging;

namespace AionDpsMeter.Services.Services.Session;

/// <summary>
/// The session's own state: map, local entity, skills, stats, casts and cooldowns, the PvP totals
/// and the player's fights against field bosses. Safe to call from any thread.
/// </summary>
public sealed class CombatSessionManager
{
    public sealed class OwnBossFight
    {
        public Guid SessionId { get; init; }
        /// <summary>0 until the field boss monitor knows the map the fight is in.</summary>
        public int MapId { get; set; }
        public int BossEntity { get; init; }
        public int Npc { get; init; }
        public DateTime SessionStart { get; init; }
        public DateTime LastHit { get; set; }
        public bool Ended { get; set; }
        public int ClassId { get; set; }
        public long Damage { get; set; }
        public int Hits { get; set; }
        public int Crits { get; set; }
        /// <summary>The boss's HP over the fight, in percent.</summary>
        public List<LifeSample> BossLife { get; } = [];
        /// <summary>What the rest of the party did to this boss, as the site last returned it.</summary>
        public IReadOnlyList<SharedFightDamage> Party { get; set; } = [];
        internal DateTime EndedAtUtc { get; set; }
    }

    private readonly EntityTracker entities;
    private readonly FieldBossMonitor bosses;
    private readonly ILogger<CombatSessionManager> logger;
    private readonly object gate = new();
    private readonly PvpCombatTracker pvp;
    private readonly List<OwnBossFight> fights = [];
    private readonly Dictionary<int, List<CastMark>> casts = [];
    private readonly Dictionary<uint, (TimedEvent Cd, DateTime EndsAtUtc)> cooldowns = [];
    private SkillsSnapshot skills = new([], [], [], false, false, false, null);
    private PlayerStatSnapshot? outOfCombatStats;

    public CombatSessionManager(EntityTracker entities, FieldBossMonitor bosses, ILogger<CombatSessionManager> logger)
    {
        this.entities = entities;
        this.bosses = bosses;
        this.logger = logger;
        pvp = new PvpCombatTracker(entities)
        {
            SkillIdResolver = id => GameDataProvider.Instance.GetSkillOrDefault(id).Id,
            CooldownResolver = id => GameDataProvider.Instance.GetSkillOrDefault(id).CooldownSeconds,
        };
    }

    public event Action? CharacterSkillsChanged;

    public int CurrentMapId { get; private set; }
    public int LocalEntityId { get; private set; }

    public void SetCharacterSkills(IReadOnlyList<CharacterSkill> characterSkills) =>
        UpdateSkills(s => s with { Skills = characterSkills, SkillsComplete = true }, $"{characterSkills.Count} skills");

    public void UpdateCharacterSkill(CharacterSkill skill) =>
        UpdateSkills(s => s with { Skills = SkillsSnapshot.Merge(s.Skills, [skill]) }, $"skill {skill.SkillId} level {skill.Level}");

    public void SetSkillBar(IReadOnlyList<SkillBarSlot> bar) =>
        UpdateSkills(s => s with { Bar = bar, BarComplete = true }, $"skill bar of {bar.Count} slots");

    public void UpdateSkillBarSlot(SkillBarSlot slot) =>
        UpdateSkills(s => s with { Bar = SkillsSnapshot.Merge(s.Bar, [slot]) }, $"bar slot {slot.Slot} = {slot.SkillId}");

    public void SetSkillSpecializations(IReadOnlyList<SkillSpecialization> specializations) =>
        UpdateSkills(s => s with { Specializations = specializations, SpecializationsComplete = true },
            $"{specializations.Count} specializations");

    public void UpdateSkillSpecialization(SkillSpecialization specialization) =>
        UpdateSkills(s => s with { Specializations = SkillsSnapshot.Merge(s.Specializations, [specialization], []) },
            $"specialization of skill {specialization.SkillId}");

    private void UpdateSkills(Func<SkillsSnapshot, SkillsSnapshot> change, string what)
    {
        lock (gate) skills = change(skills) with { UpdatedAtUtc = DateTime.UtcNow };
        logger.LogInformation("Skills: {What}.", what);
        CharacterSkillsChanged?.Invoke();
    }

    public SkillsSnapshot GetSkillsSnapshot()
    {
        lock (gate) return skills;
    }

    /// <summary>True when the map changed. Casts and PvP totals are dropped with the old map, whose entity ids end with it.</summary>
    public bool EnterMap(int mapId)
    {
        lock (gate)
        {
            if (mapId == CurrentMapId)
                return false;
            CurrentMapId = mapId;
            casts.Clear();
            pvp.Reset();
        }
        logger.LogInformation("Entered map {MapId}.", mapId);
        return true;
    }

    public void NoteLocalEntity(int entityId)
    {
        LocalEntityId = entityId;
        logger.LogInformation("Local entity {EntityId}.", entityId);
    }

    /// <summary>Keeps the latest stats taken while no own fight runs, since buffs change them in a fight.</summary>
    public void ProcessPlayerStatsUpdate(PlayerCharacterStats stats, DateTime at)
    {
        lock (gate)
        {
            if (fights.Any(f => !f.Ended))
                return;
            outOfCombatStats = PlayerStatSnapshot.Create(stats, at);
        }
        logger.LogInformation("Player stats taken: {Count} values.", stats.All.Count);
    }

    public PlayerStatSnapshot? GetOutOfCombatPlayerStatSnapshot()
    {
        lock (gate) return outOfCombatStats;
    }

    /// <summary>
    /// Takes in one hit: every hit goes to the PvP totals, and a hit of the local entity on a known
    /// field boss opens or extends the own fight against that boss.
    /// </summary>
    public void RegisterDamage(PlayerDamage hit)
    {
        lock (gate)
        {
            pvp.Accept(hit);
            if (hit.SourceEntity.Id != LocalEntityId || LocalEntityId == 0)
                return;
            var fight = RunningFight(hit.TargetEntity.Id);
            if (fight is null)
            {
                var npc = entities.GetTargetMob(hit.TargetEntity.Id)?.MobCode ?? 0;
                if (npc <= 0 || !bosses.GetKnownBosses().Any(b => b.NpcId == npc))
                    return;
                fights.Add(fight = new OwnBossFight
                {
                    SessionId = Guid.NewGuid(), BossEntity = hit.TargetEntity.Id, Npc = npc, SessionStart = hit.DateTime,
                });
                logger.LogInformation("Fight against field boss {Npc} (entity {EntityId}) started.", npc, hit.TargetEntity.Id);
            }
            if (fight.MapId == 0 && bosses.MapName(CurrentMapId) is not null)
                fight.MapId = CurrentMapId;
            fight.LastHit = hit.DateTime > fight.LastHit ? hit.DateTime : fight.LastHit;
            fight.ClassId = hit.Skill.ClassId > 0 ? hit.Skill.ClassId : fight.ClassId;
            fight.Damage += hit.Damage;
            fight.Hits++;
            fight.Crits += hit.IsCritical ? 1 : 0;
        }
    }

    /// <summary>The own fight still running against this entity; call under the gate.</summary>
    private OwnBossFight? RunningFight(int entityId) => fights.FirstOrDefault(f => f.BossEntity == entityId && !f.Ended);

    public PvpSessionSnapshot GetPvpSnapshot()
    {
        lock (gate) return pvp.Snapshot();
    }

    /// <summary>Ends the own fight against this entity; a field boss's kill goes to the boss monitor.</summary>
    public void RegisterTargetDeath(int entityId)
    {
        OwnBossFight? fight;
        lock (gate)
        {
            fight = RunningFight(entityId);
            if (fight is null)
                return;
            fight.Ended = true;
            fight.EndedAtUtc = DateTime.UtcNow;
        }
        logger.LogInformation("Fight against field boss {Npc} (entity {EntityId}) ended: {Damage} damage in {Hits} hits.",
            fight.Npc, entityId, fight.Damage, fight.Hits);
        bosses.RecordKill(fight.Npc, fight.EndedAtUtc);
    }

    /// <summary>Adds the target's HP, in percent of its known total, to the own fight against it.</summary>
    public void NoteTargetHp(int entityId)
    {
        lock (gate)
        {
            var fight = RunningFight(entityId);
            if (fight is null || entities.GetTargetMob(entityId) is not { HpTotal: > 0 } mob)
                return;
            fight.BossLife.Add(new LifeSample(DateTime.Now, mob.HpCurrent * 100.0 / mob.HpTotal));
            logger.LogInformation("Field boss {Npc} at {Percent:0.#}%.", fight.Npc, fight.BossLife[^1].Percent);
        }
    }

    public void RegisterSkillCastEvent(SkillCastEvent cast)
    {
        lock (gate)
        {
            if (!casts.TryGetValue(cast.EntityId, out var list))
                casts[cast.EntityId] = list = [];
            list.Add(new CastMark(DateTime.Now, cast.SkillId, cast.Name, cast.IconUrl));
        }
        logger.LogInformation("Entity {EntityId} cast {Skill} ({SkillId}), cooldown {Cd}.", cast.EntityId, cast.Name, cast.SkillId, cast.Cd);
    }

    public IReadOnlyList<CastMark> GetCasts(int entityId)
    {
        lock (gate) return casts.TryGetValue(entityId, out var list) ? [.. list] : [];
    }

    /// <summary>Starts the skill's cooldown.</summary>
    public void RegisterSkillCdEvent(TimedEvent cd)
    {
        lock (gate) cooldowns[cd.Id] = (cd, DateTime.UtcNow + cd.Duration);
        logger.LogInformation("Cooldown of {Skill} ({SkillId}) started: {Duration}.", cd.Name, cd.Id, cd.Duration);
    }

    /// <summary>Sets the time left of the skill's cooldown; its full duration stays the one it started with.</summary>
    public void RegisterSkillCdUpdateEvent(TimedEvent cd)
    {
        lock (gate) cooldowns[cd.Id] = (cooldowns.TryGetValue(cd.Id, out var running) ? running.Cd : cd, DateTime.UtcNow + cd.Duration);
        logger.LogInformation("Cooldown of {Skill} ({SkillId}): {Left} left.", cd.Name, cd.Id, cd.Duration);
    }

    /// <summary>The cooldowns still running, with their time left now.</summary>
    public IReadOnlyList<TimedItemState> GetSkillCooldowns()
    {
        var now = DateTime.UtcNow;
        lock (gate)
            return [.. cooldowns.Values.Where(c => c.EndsAtUtc > now).OrderBy(c => c.EndsAtUtc).Select(c => new TimedItemState
            {
                Id = c.Cd.Id, Name = c.Cd.Name, IconUrl = c.Cd.IconUrl, Duration = c.Cd.Duration, TimeLeft = c.EndsAtUtc - now,
            })];
    }

    /// <summary>The running own fights and those that ended less than <paramref name="afterEnd"/> ago.</summary>
    public IReadOnlyList<OwnBossFight> GetOwnBossFights(TimeSpan afterEnd)
    {
        var now = DateTime.UtcNow;
        lock (gate) return [.. fights.Where(f => !f.Ended || now - f.EndedAtUtc < afterEnd)];
    }

    public void ApplySharedDamage(Guid sessionId, IReadOnlyList<SharedFightDamage> party)
    {
        lock (gate)
        {
            if (fights.FirstOrDefault(f => f.SessionId == sessionId) is not { } fight)
                return;
            fight.Party = party;
        }
        logger.LogInformation("Fight {SessionId}: {Count} party members' damage.", sessionId, party.Count);
    }
}
