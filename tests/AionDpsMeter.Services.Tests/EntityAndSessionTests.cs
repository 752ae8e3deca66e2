using AionDpsMeter.Core.Data;
using AionDpsMeter.Core.GameData.Services;
using AionDpsMeter.Core.Models;
using AionDpsMeter.Services.Aion2;
using AionDpsMeter.Services.Models;
using AionDpsMeter.Services.Services.Entity;
using AionDpsMeter.Services.Services.Session;
using AionDpsMeter.Services.Services.Timed;
using Microsoft.Extensions.Logging.Abstractions;

namespace AionDpsMeter.Services.Tests;

public class EntityAndSessionTests
{
    private const int Me = 500, Other = 600, Boss = 9000, BossNpc = 2400101, BossMap = 3001;
    private readonly EntityTracker entities = new(NullLogger<EntityTracker>.Instance);
    private readonly FieldBossMonitor bosses = new();
    private readonly CombatSessionManager session;
    private readonly DateTime t0 = DateTime.Now;

    public EntityAndSessionTests() => session = new(entities, bosses, NullLogger<CombatSessionManager>.Instance);

    private PlayerDamage Hit(int source, int target, long damage, double at, int skill = 11010000, bool crit = false) => new()
    {
        SourceEntity = new(source), TargetEntity = new(target), Skill = GameDataProvider.Instance.GetSkillOrDefault(skill),
        Damage = damage, DateTime = t0.AddSeconds(at), IsCritical = crit,
    };

    private void TrackMob(int entity, int npc, long hp)
    {
        entities.UpdateValidatedTargetHealth(entity, hp, hp);
        entities.GetTargetMob(entity)!.MobCode = npc;
    }

    [Fact]
    public void Local_hits_on_a_field_boss_make_an_own_fight_that_its_death_ends_with_a_kill_frame()
    {
        var frames = new List<FieldBossFrame>();
        bosses.FrameParsed += frames.Add;
        session.EnterMap(BossMap);
        session.NoteLocalEntity(Me);
        TrackMob(Boss, BossNpc, 1000);
        var stats = new PlayerCharacterStats(new() { [1] = 10 });

        session.RegisterDamage(Hit(Me, Boss, 300, 0, skill: 11010120));
        session.RegisterDamage(Hit(Other, Boss, 999, 1));
        session.RegisterDamage(Hit(Me, Boss, 450, 2, crit: true));
        session.ProcessPlayerStatsUpdate(stats, DateTime.Now);
        entities.UpdateTargetEntityHpCurrent(Boss, 250);
        session.NoteTargetHp(Boss);

        var fight = Assert.Single(session.GetOwnBossFights(TimeSpan.FromSeconds(40)));
        Assert.Equal((BossMap, Boss, BossNpc, 11, 750L, 2, 1, false), (fight.MapId, fight.BossEntity, fight.Npc, fight.ClassId,
            fight.Damage, fight.Hits, fight.Crits, fight.Ended));
        Assert.Equal((t0, t0.AddSeconds(2)), (fight.SessionStart, fight.LastHit));
        Assert.Equal(25, Assert.Single(fight.BossLife).Percent);
        Assert.Null(session.GetOutOfCombatPlayerStatSnapshot());
        Assert.Empty(frames);

        session.RegisterTargetDeath(Boss);
        session.ApplySharedDamage(fight.SessionId, [new("Aliada", 12, 500, 4, 1, 0, 2, true)]);
        session.ProcessPlayerStatsUpdate(stats, DateTime.Now);

        Assert.True(fight.Ended);
        Assert.Equal("Aliada", Assert.Single(Assert.Single(session.GetOwnBossFights(TimeSpan.FromSeconds(40))).Party).Character);
        Assert.Empty(session.GetOwnBossFights(TimeSpan.Zero));
        var kill = Assert.Single(frames);
        Assert.Equal((BossMap, BossNpc, false), (kill.MapId, Assert.Single(kill.Bosses).NpcId, kill.Bosses[0].Alive));
        Assert.False(bosses.GetStatus(BossNpc)!.IsAlive);
        Assert.Same(stats, session.GetOutOfCombatPlayerStatSnapshot()!.Stats);
    }

    [Fact]
    public void Only_the_local_entity_on_a_known_boss_opens_a_fight_and_an_unknown_map_leaves_MapId_0()
    {
        session.NoteLocalEntity(Me);
        session.EnterMap(4444);
        TrackMob(Boss, BossNpc, 1000);
        TrackMob(Boss + 1, 2100101, 1000);

        session.RegisterDamage(Hit(Other, Boss, 100, 0));
        session.RegisterDamage(Hit(Me, Boss + 1, 100, 0));
        Assert.Empty(session.GetOwnBossFights(TimeSpan.MaxValue));

        session.RegisterDamage(Hit(Me, Boss, 100, 1));
        Assert.Equal(0, Assert.Single(session.GetOwnBossFights(TimeSpan.MaxValue)).MapId);
    }

    [Fact]
    public void Two_identified_players_hitting_each_other_give_a_pvp_snapshot()
    {
        entities.SetSessionPlayerName(Me, "Yo", 1000, "Alba", true);
        entities.SetSessionPlayerName(Other, "Rival", 0, "Brisa", false);

        session.RegisterDamage(Hit(Me, Other, 400, 0, skill: 11010120, crit: true));
        session.RegisterDamage(Hit(Other, Me, 100, 2, skill: 12010000));
        session.RegisterDamage(Hit(Me, Other, 200, 4));

        var pvp = session.GetPvpSnapshot();
        Assert.Equal(["Yo:600:100:True", "Rival:100:600:False"], pvp.Players.Select(p => $"{p.Name}:{p.Damage}:{p.Received}:{p.IsUser}"));
        var skill = Assert.Single(pvp.Skills[Me]);
        Assert.Equal((11010000, 600L, 2L, 6.0), (skill.Id, skill.Damage, skill.Hits, skill.CooldownSeconds));
        Assert.Equal(["Yo", "Rival", "Yo"], pvp.Recent.Select(e => e.Attacker));
    }

    [Fact]
    public void A_cooldown_counts_down_and_an_update_sets_its_time_left()
    {
        TimedEvent Cd(int seconds) => new() { Id = 11010000, Name = "Tajo feroz", IconUrl = "", Duration = TimeSpan.FromSeconds(seconds) };
        session.RegisterSkillCdEvent(Cd(10));
        var first = Assert.Single(session.GetSkillCooldowns()).TimeLeft;
        Thread.Sleep(30);
        var later = Assert.Single(session.GetSkillCooldowns());
        Assert.InRange(later.TimeLeft, TimeSpan.FromSeconds(9), first - TimeSpan.FromMilliseconds(20));

        session.RegisterSkillCdUpdateEvent(Cd(1));
        var updated = Assert.Single(session.GetSkillCooldowns());
        Assert.Equal(TimeSpan.FromSeconds(10), updated.Duration);
        Assert.True(updated.IsExpiring);
        session.RegisterSkillCdUpdateEvent(Cd(0));
        Assert.Empty(session.GetSkillCooldowns());
    }

    [Fact]
    public void The_tracker_keeps_known_combat_power_tracks_only_seen_targets_and_follows_the_party_dungeon()
    {
        entities.SetSessionPlayerName(Me, "Yo", 1500, "Alba", true, 1001);
        entities.SetSessionPlayerName(Me, "Yo", 0, "Alba", true);
        Assert.Equal((1500, 1001), (entities.GetPlayerEntity(Me)!.CombatPower, entities.GetPlayerEntity(Me)!.ServerId));
        Assert.Equal("Yo", entities.LocalPlayerName);
        Assert.True(entities.IsCurrentPlayer(Me) && entities.IsRecognizedPlayer(Me));
        Assert.False(entities.IsRecognizedPlayer(Other) || entities.IsCurrentPlayer(Other));

        Assert.False(entities.UpdateTargetEntityHpCurrent(Boss, 10));
        entities.UpdateValidatedTargetHealth(Boss, 80);
        Assert.False(entities.GetTargetMob(Boss)!.HpTotalConfirmed);
        Assert.True(entities.UpdateTargetEntityHpCurrent(Boss, 10));
        Assert.Equal(10, entities.GetTargetMob(Boss)!.HpCurrent);

        entities.EnterMap(100);
        Assert.Null(entities.GetTargetMob(Boss));
        Assert.Equal(0, entities.CurrentPartyDungeonId);
        entities.CloseWaitingRoom();
        entities.EnterMap(200);
        entities.EnterMap(300);
        Assert.Equal(200, entities.CurrentPartyDungeonId);
        entities.SetMemberReady(7, true);
        entities.LeaveParty();
        Assert.Equal(0, entities.CurrentPartyDungeonId);
        Assert.Empty(entities.MembersReady);
    }

    [Fact]
    public void Game_data_resolves_a_specialization_variant_to_its_base_and_defaults_unknown_ids()
    {
        var data = GameDataProvider.Instance;
        var variant = data.GetSkillOrDefault(11010240);
        Assert.Equal((11010000, "Tajo feroz", 11), (variant.Id, variant.Name, variant.ClassId));
        Assert.Equal([false, true, false, true, false], variant.SpecializationFlags);
        Assert.Equal(99999999, data.GetSkillOrDefault(99999999).Id);
        Assert.True(data.Mobs.IsKnownMob(BossNpc));
        Assert.Equal("Guardián del Roble", data.GetMobName(BossNpc));
        Assert.Equal(("Alba", "1999"), (ServerMap.GetName(1001), ServerMap.GetName(1999)));
    }
}
