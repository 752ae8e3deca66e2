/*
 * Tests the SQLite history store against three saved fights, A, B and C, in a temporary database.
 * The fights are built by one helper with fixed damage and DPS figures. The constructor saves all
 * three and flushes the pending saves before any query runs. The tests cover listing and its
 * summary figures, and query filters with paging. They also cover pinning and deletion, per-user
 * record lookups and a full snapshot round trip through the fight analyzer.
 */
using System.Text.Json;
using AionDPS.Aion2;
using AionDpsMeter.Core.Models;
using AionDpsMeter.Services.Aion2;
using AionDpsMeter.Services.Models;
using AionDpsMeter.Services.Services.Session;
using AionDpsMeter.Services.Services.Session.Persistence;
using Microsoft.Data.Sqlite;

namespace AionDpsMeter.Services.Tests;

public sealed class CombatHistoryStoreTests : IDisposable
{
    private const string Boss = "Jefe Ígneo";
    private static readonly DateTime T0 = new(2026, 3, 1, 20, 0, 0);
    /// <summary>
    /// The ids are random on each run. Names maps them back to the letters A, B and C for readable
    /// assertions.
    /// </summary>
    private static readonly Guid A = Guid.NewGuid(), B = Guid.NewGuid(), C = Guid.NewGuid();

    /// <summary>
    /// Each test instance gets its own database file, deleted in Dispose.
    /// </summary>
    private readonly string _path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
    private readonly CombatHistoryStore _store;
    private readonly HistorySessionSnapshot _fightA = Fight(A, Boss, 100, T0, SessionState.Completed, true, false, 1000, 1500);

    public CombatHistoryStoreTests()
    {
        _store = new CombatHistoryStore(_path);
        _store.Save(_fightA);
        // B fights the same boss a day later and is wiped with a user DPS of 800. C is a PvP fight
        // against a different target two days later.
        _store.Save(Fight(B, Boss, 100, T0.AddDays(1), SessionState.Wiped, false, false, 800, 300));
        _store.Save(Fight(C, "Rival", 7, T0.AddDays(2), SessionState.Completed, true, true, 500, 100));
        _store.FlushPendingSaves();
    }

    public void Dispose()
    {
        // Clearing the pools keeps any pooled connection from holding the file open when it is
        // deleted.
        SqliteConnection.ClearAllPools();
        File.Delete(_path);
    }

    [Fact]
    public void List_gives_each_session_newest_first_with_the_figures_of_its_snapshot()
    {
        var list = _store.GetSessionList();

        Assert.Equal("C,B,A", Names(list));
        var a = list[2];
        // Total damage 3050 = 1050 + 2000 over two players. The user's rank is 2 because Otro's
        // DPS of 1500 beats 1000. In B, 800 against 300 gives rank 1.
        Assert.Equal((A, 100, 5_000_000L, Boss, T0, T0.AddSeconds(60), SessionState.Completed, 3050L, 2, false, "Yo", (bool?)true, 1000.0, 2),
            (a.SessionId, a.TargetId, a.TargetHpTotal, a.TargetName, a.SessionStart, a.SessionEnd, a.State, a.TotalDamage,
             a.PlayerCount, a.IsPinned, a.UserName, a.Killed, a.UserDps, a.UserRank));
        Assert.Equal((false, SessionState.Wiped, 1), (list[1].Killed, list[1].State, list[1].UserRank));
    }

    [Theory]
    [InlineData("", 0, 10, 3, "C,B,A")]
    [InlineData("", 1, 1, 3, "B")]
    [InlineData("from", 0, 10, 2, "C,B")]
    [InlineData("to", 0, 10, 2, "B,A")]
    [InlineData("boss", 0, 10, 2, "B,A")]
    [InlineData("pinned", 0, 10, 1, "A")]
    [InlineData("wipes", 0, 10, 1, "B")]
    [InlineData("pvp", 0, 10, 1, "C")]
    [InlineData("pve", 0, 10, 2, "B,A")]
    [InlineData("names", 0, 10, 1, "C")]
    [InlineData("ids", 0, 10, 2, "C,A")]
    [InlineData("dps", 0, 10, 3, "A,B,C")]
    public void Query_filters_count_sort_and_page_the_sessions(string filter, int skip, int take, int count, string expected)
    {
        // A is pinned before every case, so the pinned filter has one session to find.
        _store.SetPinned(A, true);
        var query = filter switch
        {
            "from" => new HistorySessionQuery { DateFrom = T0.AddDays(1) },
            "to" => new HistorySessionQuery { DateTo = T0.AddDays(1) },
            // Case folded beyond ASCII.
            "boss" => new HistorySessionQuery { BossNameContains = "ígNEO" },
            "pinned" => new HistorySessionQuery { OnlyPinned = true },
            "wipes" => new HistorySessionQuery { OnlyWipes = true },
            "pvp" => new HistorySessionQuery { Pvp = true },
            "pve" => new HistorySessionQuery { Pvp = false },
            "names" => new HistorySessionQuery { ExcludeTargetNames = [Boss] },
            "dps" => new HistorySessionQuery { SortByUserDps = true },
            _ => new HistorySessionQuery()
        };
        var excluded = filter == "ids" ? new HashSet<Guid> { B } : null;

        Assert.Equal(count, _store.GetSessionCount(query, excluded));
        Assert.Equal(expected, Names(_store.GetSessionPage(query, skip, take, excluded)));
    }

    [Fact]
    public void Pin_survives_a_new_save_and_delete_drops_the_session_from_lists_and_records()
    {
        _store.SetPinned(A, true);
        // Saving the same fight again does not clear the pin set earlier.
        _store.Save(_fightA);
        _store.FlushPendingSaves();
        Assert.True(_store.IsPinned(A));
        Assert.True(_store.GetSessionList()[2].IsPinned);
        _store.SetPinned(A, false);
        Assert.False(_store.IsPinned(A));

        Assert.True(_store.Delete(A));
        Assert.False(_store.Delete(A));
        Assert.Null(_store.GetSession(A));
        Assert.Equal("C,B", Names(_store.GetSessionList()));
        // With A deleted, Otro's best against target 100 is B's 300.
        Assert.Equal(300, _store.GetBestDps("Otro", 100, T0.AddDays(9)));
    }

    [Fact]
    public void Record_calls_read_the_users_fights_against_the_target()
    {
        // A fight starting exactly at the given date is not counted: at T0, A is excluded and
        // nothing is found.
        Assert.Equal(1000, _store.GetBestDps("Yo", 100, T0.AddDays(2)));
        Assert.Equal(1500, _store.GetBestDps("Otro", 100, T0.AddDays(2)));
        Assert.Null(_store.GetBestDps("Yo", 100, T0));
        Assert.Null(_store.GetBestDps("Yo", 999, T0.AddDays(9)));

        // The count limits the results to the newest fights first.
        Assert.Equal("B", Names(_store.GetFightsAgainst(Boss, 1)));
        Assert.Equal("B,A", Names(_store.GetFightsAgainst(Boss, 5)));

        Assert.Equal(A, _store.GetUserRecord(Boss, "Yo", Guid.Empty)?.SessionId);
        // Excluding A leaves B as the user's best fight against the boss.
        Assert.Equal(B, _store.GetUserRecord(Boss, "Yo", A)?.SessionId);
        Assert.Null(_store.GetUserRecord(Boss, "Nadie", Guid.Empty));

        // 1050 damage over 1.5 active seconds: the gap of 8.5 s and the DoT tick add none.
        Assert.Equal(new[] { new RecordRow(A, T0, 1000, 700), new RecordRow(B, T0.AddDays(1), 800, 700) },
            _store.GetUserRecordRows(Boss, "Yo"));
    }

    [Fact]
    public void GetSession_gives_back_the_whole_snapshot_for_the_fight_analysis()
    {
        var loaded = _store.GetSession(A)!;

        // The loaded snapshot serializes exactly like the saved one, extras included.
        Assert.Equal(JsonSerializer.Serialize(_fightA), JsonSerializer.Serialize(loaded));
        Assert.Equal(Analysis(_fightA), Analysis(loaded));
        Assert.Contains("\"Damage\":1050", Analysis(loaded));
        Assert.Null(_store.GetSession(Guid.NewGuid()));
    }

    /// <summary>
    /// Runs the analysis for player 1, the user.
    /// </summary>
    private static string Analysis(HistorySessionSnapshot snapshot) =>
        JsonSerializer.Serialize(FightAnalyzer.Analyze(PlayerFight.From(snapshot, 1)!));

    private static string Names(IEnumerable<HistorySessionListItem> items) =>
        string.Join(",", items.Select(i => i.SessionId == A ? "A" : i.SessionId == B ? "B" : "C"));

    /// <summary>
    /// Builds a two-player fight. The user's hits are given out of time order and add up to 400 +
    /// 100 + 200 + 300 + 50 = 1050, matching TotalDamage. Non-critical hits are marked as back
    /// attacks.
    /// </summary>
    private static HistorySessionSnapshot Fight(Guid id, string target, int targetId, DateTime start,
        SessionState state, bool? killed, bool pvp, double userDps, double otherDps)
    {
        var golpe = new Skill { Id = 10, Name = "Golpe", Icon = "g.png", ClassId = 3, SpecializationFlags = [true, false] };
        var veneno = new Skill { Id = 20, Name = "Veneno" };
        PlayerDamage Hit(int source, Skill skill, double at, long damage, bool crit = false, bool dot = false) => new()
        {
            SourceEntity = new(source), TargetEntity = new(targetId), Skill = skill, Damage = damage,
            DateTime = start.AddSeconds(at), IsCritical = crit, IsBackAttack = !crit, IsDot = dot
        };
        // A debuff on the target itself, kept in the user's support extras.
        var debuff = new BuffEvent { EntityId = targetId, BuffId = 6, BuffName = "Herida", AppliedAt = start, DurationMs = 4000 };

        return new HistorySessionSnapshot
        {
            SessionId = id, TargetId = targetId, TargetName = target, TargetHpTotal = 5_000_000,
            SessionStart = start, SessionEnd = start.AddSeconds(60), State = state, Killed = killed, IsPvp = pvp,
            PlayerStats =
            [
                new PlayerStats { PlayerId = 1, PlayerName = "Yo", IsUser = true, ClassId = 3, ClassName = "Gladiador",
                    TotalDamage = 1050, DamagePerSecond = userDps, DamagePercentage = 34.4, PlayerDeaths = 1,
                    ContentTickets = [new TicketReading(4, new TicketValue(2, 1, 0))] },
                new PlayerStats { PlayerId = 2, PlayerName = "Otro", ClassId = 5, TotalDamage = 2000, DamagePerSecond = otherDps }
            ],
            HitsByPlayer = new Dictionary<long, IReadOnlyList<PlayerDamage>>
            {
                [1] = [Hit(1, golpe, 10, 400), Hit(1, golpe, 0, 100), Hit(1, golpe, 1, 200, crit: true),
                       Hit(1, golpe, 1.5, 300), Hit(1, veneno, 3, 50, dot: true)],
                [2] = [Hit(2, golpe, 2, 2000)]
            },
            BuffEventsByPlayer = new Dictionary<long, IReadOnlyList<BuffEvent>>
            {
                [1] = [new BuffEvent { EntityId = 1, BuffId = 5, BuffName = "Furia", BuffIcon = "f.png", AppliedAt = start, DurationMs = 5000 }]
            },
            Extras = new HistorySessionExtras
            {
                Players =
                {
                    [1] = new HistoryPlayerSupport
                    {
                        Casts = [new CastMark(start, 10, "Golpe", "g.png"), new CastMark(start.AddSeconds(9.5), 10)],
                        TargetDebuffs = [debuff],
                        HealingReceived = [new HistoryAmount("Otro", 80, 2)],
                        Deaths = [new DeathRecap(start.AddSeconds(30), [new TakenHit(start.AddSeconds(29), "Rival", "Tajo", 900)])]
                    }
                },
                BossLife = [new LifeSample(start, 100), new LifeSample(start.AddSeconds(60), 0)],
                Rival = pvp ? new RivalSheet("Rival", 1, "Servidor", "Asesino", 45, 90000, null, null, null, null, null) : null
            }
        };
    }
}
