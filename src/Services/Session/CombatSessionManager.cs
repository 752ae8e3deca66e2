using AionDpsMeter.Core.Models;
using AionDpsMeter.Services.Models;
using AionDpsMeter.Services.Aion2;
using AionDpsMeter.Services.Services.Entity;
using AionDpsMeter.Services.Services.Timed;
using Microsoft.Extensions.Logging;

namespace AionDpsMeter.Services.Services.Session;

// SKELETON: members compile; behaviour comes with the CombatSessionManager issue.
public sealed class CombatSessionManager(EntityTracker entities, FieldBossMonitor bosses, ILogger<CombatSessionManager> logger)
{
    public sealed class OwnBossFight
    {
        public Guid SessionId { get; init; }
        public int MapId { get; init; }
        public int BossEntity { get; init; }
        public int Npc { get; init; }
        public DateTime SessionStart { get; init; }
        public DateTime LastHit { get; set; }
        public bool Ended { get; set; }
        public int ClassId { get; set; }
        public long Damage { get; set; }
        public int Hits { get; set; }
        public int Crits { get; set; }
    }

    public event Action? CharacterSkillsChanged;

    public int CurrentMapId { get; private set; }
    public int LocalEntityId { get; private set; }

    public void SetCharacterSkills(IReadOnlyList<CharacterSkill> skills) => CharacterSkillsChanged?.Invoke();
    public void UpdateCharacterSkill(CharacterSkill skill) { }
    public void SetSkillBar(IReadOnlyList<SkillBarSlot> bar) { }
    public void UpdateSkillBarSlot(SkillBarSlot slot) { }
    public void SetSkillSpecializations(IReadOnlyList<SkillSpecialization> specializations) { }
    public void UpdateSkillSpecialization(SkillSpecialization specialization) { }
    public SkillsSnapshot GetSkillsSnapshot() => new([], [], [], false, false, false, null);

    public bool EnterMap(int mapId) => false;
    public void NoteLocalEntity(int entityId) => LocalEntityId = entityId;

    public void ProcessPlayerStatsUpdate(PlayerCharacterStats stats, DateTime at) { }
    public PlayerStatSnapshot? GetOutOfCombatPlayerStatSnapshot() => null;

    public void RegisterTargetDeath(int entityId) { }
    public void NoteTargetHp(int entityId) { }
    public void RegisterSkillCastEvent(SkillCastEvent cast) { }
    public void RegisterSkillCdEvent(TimedEvent cd) { }
    public void RegisterSkillCdUpdateEvent(TimedEvent cd) { }

    public IReadOnlyList<OwnBossFight> GetOwnBossFights(TimeSpan afterEnd) => [];
    public void ApplySharedDamage(Guid sessionId, IReadOnlyList<SharedFightDamage> party) { }
}
