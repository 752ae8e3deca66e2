/*
 * Tests the entity tracker, the field boss monitor and the combat session manager, first by
 * calling their methods directly and then by feeding raw frames through a TestPipeline. In the
 * direct tests, one EntityTracker and one FieldBossMonitor are the instances the
 * CombatSessionManager is built over, so tracking a mob or naming a player on the tracker changes
 * what the session sees. Each test sets the map, the local entity and the tracked mobs first, then
 * registers damage, HP or deaths, and only then reads snapshots. The pipeline tests take the same
 * three types back out of the pipeline after the bytes are fed in.
 */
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
    /// <summary>
    /// Entity ids for the local player, another player and a boss. The tests expect game data to
    /// know BossNpc as a mob and BossMap as a map. Boss + 1 serves as a second, unrelated mob.
    /// </summary>
    private const int Me = 500, Other = 600, Boss = 9000, BossNpc = 2400101, BossMap = 3001;
    private readonly EntityTracker entities = new(NullLogger<EntityTracker>.Instance);
    private readonly FieldBossMonitor bosses = new();
    private readonly CombatSessionManager session;
    /// <summary>
    /// Hits are stamped as offsets from t0, so the fight start and last-hit assertions compare
    /// against t0 exactly.
    /// </summary>
    private readonly DateTime t0 = DateTime.Now;

    /// <summary>
    /// The manager reads the same tracker and boss monitor fields the tests write to, so either
    /// side can drive a scenario.
    /// </summary>
    public EntityAndSessionTests() => session = new(entities, bosses, NullLogger<CombatSessionManager>.Instance);

    /// <summary>
    /// The skill passes through GetSkillOrDefault, so a variant id such as 11010120 arrives already
    /// resolved to base id 11010000.
    /// </summary>
    private PlayerDamage Hit(int source, int target, long damage, double at, int skill = 11010000, bool crit = false) => new()
    {
        SourceEntity = new(source), TargetEntity = new(target), Skill = GameDataProvider.Instance.GetSkillOrDefault(skill),
        Damage = damage, DateTime = t0.AddSeconds(at), IsCritical = crit,
    };

    /// <summary>
    /// Confirming HP with current equal to total creates the tracked entry, which must exist before
    /// GetTargetMob is dereferenced to set the NPC code.
    /// </summary>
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
        // The other player's 999 is left out of the own fight: Damage is 300 + 450 = 750, with 2
        // hits and 1 crit.
        session.RegisterDamage(Hit(Other, Boss, 999, 1));
        session.RegisterDamage(Hit(Me, Boss, 450, 2, crit: true));
        // While the fight is open, a stats update does not become the out-of-combat snapshot,
        // which is asserted null below.
        session.ProcessPlayerStatsUpdate(stats, DateTime.Now);
        // HP falls to 250 of 1000, and NoteTargetHp records that as a single BossLife point of
        // 25%.
        entities.UpdateTargetEntityHpCurrent(Boss, 250);
        session.NoteTargetHp(Boss);

        // The TimeSpan limits which ended fights are returned. After the death, 40 s still returns
        // this fight and TimeSpan.Zero drops it, while the pipeline test shows an open fight
        // returned with Zero.
        var fight = Assert.Single(session.GetOwnBossFights(TimeSpan.FromSeconds(40)));
        Assert.Equal((BossMap, Boss, BossNpc, 11, 750L, 2, 1, false), (fight.MapId, fight.BossEntity, fight.Npc, fight.ClassId,
            fight.Damage, fight.Hits, fight.Crits, fight.Ended));
        Assert.Equal((t0, t0.AddSeconds(2)), (fight.SessionStart, fight.LastHit));
        Assert.Equal(25, Assert.Single(fight.BossLife).Percent);
        Assert.Null(session.GetOutOfCombatPlayerStatSnapshot());
        // No frame is raised while the boss lives; the single kill frame comes from the death
        // registered next.
        Assert.Empty(frames);

        // Death ends the fight, the shared party rows attach to it by SessionId, and a stats
        // update after the end becomes the out-of-combat snapshot.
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

        // Neither another player hitting the boss nor the local player hitting the mob with NPC
        // code 2100101 opens a fight.
        session.RegisterDamage(Hit(Other, Boss, 100, 0));
        session.RegisterDamage(Hit(Me, Boss + 1, 100, 0));
        Assert.Empty(session.GetOwnBossFights(TimeSpan.MaxValue));

        session.RegisterDamage(Hit(Me, Boss, 100, 1));
        // Map 4444 is not recognized, so the fight keeps MapId 0.
        Assert.Equal(0, Assert.Single(session.GetOwnBossFights(TimeSpan.MaxValue)).MapId);
    }

    [Fact]
    public void Two_identified_players_hitting_each_other_give_a_pvp_snapshot()
    {
        // The trailing bool marks the local player, which is why only the first row below has
        // IsUser true.
        entities.SetSessionPlayerName(Me, "Yo", 1000, "Alba", true);
        entities.SetSessionPlayerName(Other, "Rival", 0, "Brisa", false);

        session.RegisterDamage(Hit(Me, Other, 400, 0, skill: 11010120, crit: true));
        session.RegisterDamage(Hit(Other, Me, 100, 2, skill: 12010000));
        session.RegisterDamage(Hit(Me, Other, 200, 4));

        var pvp = session.GetPvpSnapshot();
        // The local player dealt 400 + 200 = 600 and received 100; the rival's row mirrors those
        // totals.
        Assert.Equal(["Yo:600:100:True", "Rival:100:600:False"], pvp.Players.Select(p => $"{p.Name}:{p.Damage}:{p.Received}:{p.IsUser}"));
        // Both hits fold into base skill 11010000 through Hit's skill lookup, giving 600 damage
        // over 2 hits.
        var skill = Assert.Single(pvp.Skills[Me]);
        Assert.Equal((11010000, 600L, 2L, 6.0), (skill.Id, skill.Damage, skill.Hits, skill.CooldownSeconds));
        // Recent lists the attackers in the order the hits were registered.
        Assert.Equal(["Yo", "Rival", "Yo"], pvp.Recent.Select(e => e.Attacker));
    }

    [Fact]
    public void A_map_change_drops_the_pvp_totals_and_the_same_map_keeps_them()
    {
        entities.SetSessionPlayerName(Me, "Yo", 1000, "Alba", true);
        entities.SetSessionPlayerName(Other, "Rival", 0, "Brisa", false);
        session.EnterMap(100);
        session.RegisterDamage(Hit(Me, Other, 400, 0));

        // Re-entering map 100 keeps the totals, and moving to map 200 clears them.
        session.EnterMap(100);
        Assert.Equal(2, session.GetPvpSnapshot().Players.Count);
        session.EnterMap(200);
        Assert.Empty(session.GetPvpSnapshot().Players);
    }

    [Fact]
    public void A_cooldown_counts_down_and_an_update_sets_its_time_left()
    {
        TimedEvent Cd(int seconds) => new() { Id = 11010000, Name = "Tajo feroz", IconUrl = "", Duration = TimeSpan.FromSeconds(seconds) };
        session.RegisterSkillCdEvent(Cd(10));
        var first = Assert.Single(session.GetSkillCooldowns()).TimeLeft;
        Thread.Sleep(30);
        var later = Assert.Single(session.GetSkillCooldowns());
        // After 30 ms, the time left must be at least 20 ms below the first reading and still
        // above 9 s, which allows for timer slack.
        Assert.InRange(later.TimeLeft, TimeSpan.FromSeconds(9), first - TimeSpan.FromMilliseconds(20));

        // An update leaves Duration at 10 s and only shortens the time left, which marks the timer
        // as expiring. An update to 0 removes the timer.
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
        // The second call passes combat power 0 and no server, yet the earlier 1500 and 1001 are
        // kept.
        entities.SetSessionPlayerName(Me, "Yo", 0, "Alba", true);
        Assert.Equal((1500, 1001), (entities.GetPlayerEntity(Me)!.CombatPower, entities.GetPlayerEntity(Me)!.ServerId));
        Assert.Equal("Yo", entities.LocalPlayerName);
        Assert.True(entities.IsCurrentPlayer(Me) && entities.IsRecognizedPlayer(Me));
        Assert.False(entities.IsRecognizedPlayer(Other) || entities.IsCurrentPlayer(Other));

        // HP updates for an untracked entity return false. A single-value
        // UpdateValidatedTargetHealth creates the entry without confirming the total.
        Assert.False(entities.UpdateTargetEntityHpCurrent(Boss, 10));
        entities.UpdateValidatedTargetHealth(Boss, 80);
        Assert.False(entities.GetTargetMob(Boss)!.HpTotalConfirmed);
        Assert.True(entities.UpdateTargetEntityHpCurrent(Boss, 10));
        Assert.Equal(10, entities.GetTargetMob(Boss)!.HpCurrent);

        // Entering a map drops the tracked targets, and without a closed waiting room no party
        // dungeon is set.
        entities.EnterMap(100);
        Assert.Null(entities.GetTargetMob(Boss));
        Assert.Equal(0, entities.CurrentPartyDungeonId);
        // After CloseWaitingRoom, the next map entered (200) becomes the party dungeon, and the
        // later map 300 does not replace it.
        entities.CloseWaitingRoom();
        entities.EnterMap(200);
        entities.EnterMap(300);
        Assert.Equal(200, entities.CurrentPartyDungeonId);
        entities.SetMemberReady(7, true);
        // LeaveParty clears both the dungeon id and the member ready states.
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
        // An unknown id still yields a skill, and that skill carries the requested id.
        Assert.Equal(99999999, data.GetSkillOrDefault(99999999).Id);
        Assert.True(data.Mobs.IsKnownMob(BossNpc));
        Assert.Equal("Guardián del Roble", data.GetMobName(BossNpc));
        // For an unknown server, GetName falls back to the id as text.
        Assert.Equal(("Alba", "1999"), (ServerMap.GetName(1001), ServerMap.GetName(1999)));
    }

    // Through the pipeline: stream bytes in, state out of the tracker and the session manager.
    private readonly TestPipeline pipe = new();
    /// <summary>
    /// Resolved from the pipeline on every access, so assertions read the instances the fed frames
    /// updated.
    /// </summary>
    private EntityTracker Entities => pipe.Get<EntityTracker>();
    private CombatSessionManager Session => pipe.Get<CombatSessionManager>();
    private static byte[] Frame(ushort opcode, params byte[][] parts) => TestPipeline.Frame(opcode, TestPipeline.Concat(parts));
    private static byte[] Var(long value) => TestPipeline.Var(value);
    private static byte[] U32(int value) => BitConverter.GetBytes(value);
    /// <summary>
    /// The length byte is the char count, which equals the UTF-8 byte count for the ASCII names
    /// used here.
    /// </summary>
    private static byte[] Name(string name) => [1, (byte)name.Length, .. System.Text.Encoding.UTF8.GetBytes(name)];
    private static byte[] Hp(int entity, long hp, long max) => Frame(0x921B, Var(entity), Var(hp), Var(max));
    /// <summary>
    /// The entity is followed by three zero varints and then the HP as a raw 8-byte BitConverter
    /// value, not a varint.
    /// </summary>
    private static byte[] RemainHp(int entity, long hp) => Frame(0x8D00, Var(entity), Var(0), Var(0), Var(0), BitConverter.GetBytes(hp));

    [Fact]
    public void Zone_enter_frame_sets_the_map_and_clears_the_last_maps_targets()
    {
        pipe.Feed(Hp(Boss, 900, 1000));
        // A U32 0 comes before the map id. Feeding it after the HP frame shows that the new map
        // drops the boss tracked before it.
        pipe.Feed(Frame(0x3621, U32(0), U32(BossMap)));
        Assert.Equal(BossMap, Session.CurrentMapId);
        Assert.Null(Entities.GetTargetMob(Boss));
    }

    [Fact]
    public void Player_info_frame_names_the_local_player_with_server_power_and_entity()
    {
        // Besides naming the player, this one frame also sets the local entity on the session and
        // the current server on the boss monitor.
        pipe.Feed(Frame(0x3633, Var(4321), U32(0), Name("Lyra"), [0xE9, 0x03, 7], U32(55000)));
        var me = Entities.GetPlayerEntity(4321)!;
        Assert.Equal(("Lyra", "Alba", 1001, 55000), (Entities.LocalPlayerName, me.ServerName, me.ServerId, me.CombatPower));
        Assert.Equal((4321, 1001), (Session.LocalEntityId, pipe.Get<FieldBossMonitor>().CurrentServerId));
    }

    [Fact]
    public void Identity_record_names_another_player()
    {
        pipe.Feed(Frame(0x1234, [0x44, 0x36], Var(777), U32(0), Name("Rival")));
        Assert.True(Entities.IsRecognizedPlayer(777));
        Assert.Equal("Rival", Entities.GetPlayerEntity(777)!.Name);
        // A player named this way is recognized without becoming the local player.
        Assert.False(Entities.IsCurrentPlayer(777));
    }

    [Fact]
    public void Hp_frames_track_a_target_and_its_death_ends_the_own_fight_with_a_kill_frame()
    {
        var frames = new List<FieldBossFrame>();
        pipe.Get<FieldBossMonitor>().FrameParsed += frames.Add;
        pipe.Feed(Frame(0x3621, U32(0), U32(BossMap)));
        // A full HP frame confirms the total, unlike the single-value UpdateValidatedTargetHealth
        // in the tracker test.
        pipe.Feed(Hp(Boss, 1000, 1000));
        Assert.Equal((1000L, 1000L, true), (Entities.GetTargetMob(Boss)!.HpCurrent, Entities.GetTargetMob(Boss)!.HpTotal,
            Entities.GetTargetMob(Boss)!.HpTotalConfirmed));
        Entities.GetTargetMob(Boss)!.MobCode = BossNpc;
        Session.NoteLocalEntity(Me);
        Session.RegisterDamage(Hit(Me, Boss, 600, 0));

        // Two records in one buffer: the boss drops to 400 of 1000 (40%), while zero HP for the
        // untracked Boss + 1 leaves it untracked.
        pipe.Feed(TestPipeline.Concat(RemainHp(Boss, 400), RemainHp(Boss + 1, 0)));
        var fight = Assert.Single(Session.GetOwnBossFights(TimeSpan.Zero));
        Assert.Equal(40, Assert.Single(fight.BossLife).Percent);
        Assert.Null(Entities.GetTargetMob(Boss + 1));

        // Zero HP on the boss ends the fight and raises the kill frame without an explicit
        // RegisterTargetDeath.
        pipe.Feed(RemainHp(Boss, 0));
        Assert.True(fight.Ended);
        Assert.Equal(BossNpc, Assert.Single(Assert.Single(frames).Bosses).NpcId);
    }

    [Fact]
    public void Stats_frame_gives_the_out_of_combat_stats_snapshot()
    {
        // A varint count of 2 follows, then per entry a two-byte id and a U32 value; the -1 shows
        // the value is kept as a signed int.
        pipe.Feed(Frame(0x3649, [0, 0], Var(2), [1, 0], U32(1200), [2, 0], U32(-1)));
        Assert.Equal(new Dictionary<ushort, int> { [1] = 1200, [2] = -1 }, Session.GetOutOfCombatPlayerStatSnapshot()!.Stats.All);
    }

    [Fact]
    public void Skill_list_and_update_frames_fill_the_skills_snapshot()
    {
        var changes = 0;
        Session.CharacterSkillsChanged += () => changes++;
        // Each entry is a zero byte, the skill id, the level twice and nine zero bytes.
        byte[] Entry(int id, byte level) => [0, .. U32(id), level, level, 0, 0, 0, 0, 0, 0, 0, 0, 0];
        pipe.Feed(Frame(0x5100, Var(2), Entry(11010000, 3), Entry(11020000, 1)));
        // Skill 11020000 becomes 5 and 2. The list frame and this update each raise
        // CharacterSkillsChanged once, which makes the count 2.
        pipe.Feed(Frame(0x3813, [0], U32(11020000), [0], U32(11020000), [5, 2]));
        var skills = Session.GetSkillsSnapshot();
        Assert.Equal([new(11010000, 3, 3), new(11020000, 5, 2)], skills.Skills);
        Assert.True(skills.SkillsComplete && skills.UpdatedAtUtc is not null && !skills.BarComplete);
        Assert.Equal(2, changes);
    }

    [Fact]
    public void Skill_cast_frame_keeps_the_cast_of_its_entity()
    {
        // The cast carries variant id 11010120 and is stored under its base id and name.
        pipe.Feed(Frame(0x3802, Var(4321), [0], U32(11010120), [0], [0], Var(9000), U32(0), Var(0), [0], Var(6000)));
        var cast = Assert.Single(Session.GetCasts(4321));
        Assert.Equal((11010000, "Tajo feroz"), (cast.SkillId, cast.Name));
    }

    [Fact]
    public void Cooldown_frames_give_timers_that_count_down()
    {
        // A count byte of 2 is followed by pairs of skill id and varint milliseconds; the pair
        // with 0 yields no timer, so only one timer is returned.
        pipe.Feed(Frame(0x3847, [2], U32(11010000), Var(10000), U32(12010000), Var(0)));
        var first = Assert.Single(Session.GetSkillCooldowns());
        Thread.Sleep(30);
        var later = Assert.Single(Session.GetSkillCooldowns());
        Assert.Equal(("Tajo feroz", TimeSpan.FromSeconds(10)), (later.Name, later.Duration));
        Assert.InRange(later.TimeLeft, TimeSpan.FromSeconds(9), first.TimeLeft - TimeSpan.FromMilliseconds(20));
    }

    [Fact]
    public void Waiting_room_frames_set_ready_states_and_the_closed_room_makes_the_next_map_the_party_dungeon()
    {
        pipe.Feed(TestPipeline.Concat(Frame(0x9715, [1]), Frame(0x9716, U32(42), U32(0), [1]), Frame(0x971D)));
        Assert.True(Entities.LocalReady && Entities.MembersReady[42]);
        // The first map after the closed room becomes the party dungeon, and re-entering 5000
        // still clears the boss tracked in between.
        pipe.Feed(TestPipeline.Concat(Frame(0x3621, U32(0), U32(5000)), Hp(Boss, 10, 10), Frame(0x3621, U32(0), U32(5000))));
        Assert.Equal(5000, Entities.CurrentPartyDungeonId);
        Assert.Null(Entities.GetTargetMob(Boss));
        pipe.Feed(Frame(0x972A));
        Assert.Equal(0, Entities.CurrentPartyDungeonId);
        Assert.False(Entities.LocalReady);
    }

    [Fact]
    public void Startup_scope_records_set_and_reset_the_scope()
    {
        // The scope set from the varint 300 is reset to 0 by the next frame.
        pipe.Feed(Frame(0x3806, Var(300), new byte[6]));
        Assert.Equal(300, Entities.StartupScope);
        pipe.Feed(Frame(0x3623, [0]));
        Assert.Equal(0, Entities.StartupScope);
    }
}
