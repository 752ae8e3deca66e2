/*
 * Keeps combat session history in one SQLite file. Save only queues a snapshot and schedules a
 * background flush; FlushPendingSaves drains the queue under a lock inside one transaction, so
 * snapshots are written in the order they were queued. Each write stores a sessions row with the
 * list figures and the gzipped JSON snapshot, and rebuilds that session's session_players rows,
 * which GetBestDps joins against. Every read opens its own connection, builds its WHERE clause
 * through Filter with each value bound as a parameter, and maps rows through List, whose column
 * ordinals follow the Columns constant.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Options;
using AionDpsMeter.Core.Models;
using AionDpsMeter.Services.Services.Session;
using AionDpsMeter.Services.Services.Settings;
using AionDpsMeter.Services.Models;

namespace AionDpsMeter.Services.Services.Session.Persistence;

public interface ICombatHistoryStore
{
    /// <summary>
    /// Returns before the snapshot is on disk; FlushPendingSaves forces the write.
    /// </summary>
    void Save(HistorySessionSnapshot snapshot);
    /// <summary>Force any pending saves to disk now.</summary>
    void FlushPendingSaves();
    IReadOnlyList<HistorySessionListItem> GetSessionList();
    /// <summary>Row total for a query.</summary>
    int GetSessionCount(
        HistorySessionQuery query,
        IReadOnlySet<Guid>? excludeSessionIds = null);
    /// <summary>One Skip/Take page of the History list.</summary>
    IReadOnlyList<HistorySessionListItem> GetSessionPage(
        HistorySessionQuery query,
        int skip,
        int take,
        IReadOnlySet<Guid>? excludeSessionIds = null);
    /// <summary>Full snapshot of one session.</summary>
    HistorySessionSnapshot? GetSession(Guid sessionId);
    /// <summary>Highest DPS among a player's past fights against one target, strictly before
    /// `before`. Null when the player has no such fight.</summary>
    double? GetBestDps(string playerName, int targetId, DateTime before);
    /// <summary>Persists the pin flag of a session.</summary>
    void SetPinned(Guid sessionId, bool pinned);
    /// <summary>
    /// True only when a stored session has its pin set; an unknown id reads as unpinned.
    /// </summary>
    bool IsPinned(Guid sessionId);
    /// <summary>Deletes a session. Returns whether a row was removed.</summary>
    bool Delete(Guid sessionId);
    /// <summary>Past fights against one target.</summary>
    IReadOnlyList<HistorySessionListItem> GetFightsAgainst(string targetName, int take);
    /// <summary>One player's record fight against a given target. `excludeSessionId` drops that
    /// session from the comparison. Null when the player has no fight with that target.</summary>
    HistorySessionListItem? GetUserRecord(string targetName, string userName, Guid excludeSessionId);
    /// <summary>
    /// One row per stored fight of that user against that target, oldest first.
    /// </summary>
    IReadOnlyList<RecordRow> GetUserRecordRows(string targetName, string userName);
}

/// <summary>
/// ICombatHistoryStore over one SQLite file: a row per session with the list figures, the whole
/// snapshot as gzipped JSON, and each player's DPS for GetBestDps.
/// </summary>
public sealed class CombatHistoryStore : ICombatHistoryStore
{
    /// <summary>
    /// The fourteen columns List reads, in the exact order of its ordinals 0 to 13; adding or
    /// moving one means updating List.
    /// </summary>
    private const string Columns =
        "id, target_id, target_hp_total, target_name, session_start, session_end, state, total_damage, " +
        "player_count, pinned, user_name, killed, user_dps, user_rank";

    private readonly string _connectionString;
    /// <summary>
    /// Snapshots saved but not yet written; filled by Save and emptied only inside
    /// FlushPendingSaves.
    /// </summary>
    private readonly ConcurrentQueue<HistorySessionSnapshot> _pending = new();
    /// <summary>
    /// Serialises flushes, so two background flushes never write at the same time and each snapshot
    /// is dequeued exactly once.
    /// </summary>
    private readonly object _writeLock = new();

    public CombatHistoryStore(string? databasePath = null)
    {
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath ?? UserDataPaths.CombatHistoryDatabasePath
        }.ToString();

        using var db = Open();
        // The tables are created on first use and left alone afterwards. The index leads with
        // player_name so GetBestDps can find a player's rows without scanning every session.
        Sql(db, """
            CREATE TABLE IF NOT EXISTS sessions (id BLOB PRIMARY KEY, target_id INTEGER, target_hp_total INTEGER,
                target_name TEXT, session_start INTEGER, session_end INTEGER, state INTEGER, total_damage INTEGER,
                player_count INTEGER, pinned INTEGER NOT NULL DEFAULT 0, user_name TEXT, killed INTEGER,
                user_dps REAL, user_rank INTEGER, user_active_dps REAL, is_pvp INTEGER, snapshot BLOB);
            CREATE TABLE IF NOT EXISTS session_players (session_id BLOB, player_name TEXT, dps REAL);
            CREATE INDEX IF NOT EXISTS ix_session_players ON session_players (player_name, session_id);
            """).ExecuteNonQuery();
    }

    public void Save(HistorySessionSnapshot snapshot)
    {
        _pending.Enqueue(snapshot);
        // Each save schedules its own flush. A flush that finds the queue already drained by an
        // earlier one returns at once.
        Task.Run(FlushPendingSaves);
    }

    public void FlushPendingSaves()
    {
        lock (_writeLock)
        {
            if (_pending.IsEmpty)
            {
                return;
            }

            using var db = Open();
            using var tx = db.BeginTransaction();
            // Drains everything queued so far, including snapshots enqueued while this flush
            // waited for the lock, and commits them together.
            while (_pending.TryDequeue(out var s))
            {
                Write(db, s);
            }
            tx.Commit();
        }
    }

    public IReadOnlyList<HistorySessionListItem> GetSessionList() =>
        List("ORDER BY session_start DESC");

    public int GetSessionCount(HistorySessionQuery query, IReadOnlySet<Guid>? excludeSessionIds = null)
    {
        var (where, args) = Filter(query, excludeSessionIds);
        using var db = Open();
        return Convert.ToInt32(Sql(db, "SELECT COUNT(*) FROM sessions " + where, args.ToArray()).ExecuteScalar());
    }

    public IReadOnlyList<HistorySessionListItem> GetSessionPage(
        HistorySessionQuery query, int skip, int take, IReadOnlySet<Guid>? excludeSessionIds = null)
    {
        var (where, args) = Filter(query, excludeSessionIds);
        var order = query.SortByUserDps ? "user_dps DESC, session_start DESC" : "session_start DESC";
        // The filter's arguments are named $p0, $p1 and so on, so $take and $skip cannot collide
        // with them. When sorting by DPS, start time breaks ties.
        return List($"{where} ORDER BY {order} LIMIT $take OFFSET $skip",
            [.. args, ("$take", take), ("$skip", skip)]);
    }

    public HistorySessionSnapshot? GetSession(Guid sessionId)
    {
        using var db = Open();
        // No row, or a row without a snapshot, makes ExecuteScalar return something other than a
        // byte array, which reads as null.
        if (Sql(db, "SELECT snapshot FROM sessions WHERE id = $id", ("$id", sessionId)).ExecuteScalar() is not byte[] data)
        {
            return null;
        }

        using var json = new GZipStream(new MemoryStream(data), CompressionMode.Decompress);
        return JsonSerializer.Deserialize<HistorySessionSnapshot>(json);
    }

    public double? GetBestDps(string playerName, int targetId, DateTime before)
    {
        using var db = Open();
        // Dates are stored and compared as ticks. MAX over no matching rows yields NULL, and
        // casting that with as double? gives null.
        return Sql(db, """
            SELECT MAX(p.dps) FROM session_players p JOIN sessions s ON s.id = p.session_id
            WHERE p.player_name = $name AND s.target_id = $target AND s.session_start < $before
            """, ("$name", playerName), ("$target", targetId), ("$before", before.Ticks)).ExecuteScalar() as double?;
    }

    public void SetPinned(Guid sessionId, bool pinned)
    {
        using var db = Open();
        Sql(db, "UPDATE sessions SET pinned = $pinned WHERE id = $id", ("$pinned", pinned), ("$id", sessionId))
            .ExecuteNonQuery();
    }

    public bool IsPinned(Guid sessionId)
    {
        using var db = Open();
        // SQLite returns integers as Int64, so the pin reads as 1L; a missing row yields null and
        // counts as not pinned.
        return Sql(db, "SELECT pinned FROM sessions WHERE id = $id", ("$id", sessionId)).ExecuteScalar() is 1L;
    }

    public bool Delete(Guid sessionId)
    {
        using var db = Open();
        // The player rows go first. The return value reflects only whether a sessions row was
        // deleted.
        Sql(db, "DELETE FROM session_players WHERE session_id = $id", ("$id", sessionId)).ExecuteNonQuery();
        return Sql(db, "DELETE FROM sessions WHERE id = $id", ("$id", sessionId)).ExecuteNonQuery() > 0;
    }

    public IReadOnlyList<HistorySessionListItem> GetFightsAgainst(string targetName, int take) =>
        List("WHERE target_name = $target ORDER BY session_start DESC LIMIT $take",
            ("$target", targetName), ("$take", take));

    public HistorySessionListItem? GetUserRecord(string targetName, string userName, Guid excludeSessionId) =>
        List("WHERE target_name = $target AND user_name = $user AND id <> $exclude ORDER BY user_dps DESC LIMIT 1",
            ("$target", targetName), ("$user", userName), ("$exclude", excludeSessionId)).FirstOrDefault();

    public IReadOnlyList<RecordRow> GetUserRecordRows(string targetName, string userName)
    {
        using var db = Open();
        using var r = Sql(db, """
            SELECT id, session_start, user_dps, user_active_dps FROM sessions
            WHERE target_name = $target AND user_name = $user ORDER BY session_start
            """, ("$target", targetName), ("$user", userName)).ExecuteReader();
        var rows = new List<RecordRow>();
        while (r.Read())
        {
            // Ticks rebuild the start time with an Unspecified kind.
            rows.Add(new RecordRow(r.GetGuid(0), new DateTime(r.GetInt64(1)), r.GetDouble(2), r.GetDouble(3)));
        }
        return rows;
    }

    private static void Write(SqliteConnection db, HistorySessionSnapshot s)
    {
        // The user's row gives the list's name, DPS and rank (1 = top DPS); without one they stay empty.
        var user = s.PlayerStats.FirstOrDefault(p => p.IsUser);
        // With no user row there are no hits to pass, and the summary then runs on an empty list.
        var userHits = user == null ? null : s.HitsByPlayer.GetValueOrDefault(user.PlayerId);
        // Active DPS as the analysis reads it: the user's damage over the seconds spent hitting.
        var activeDps = FightAnalyzer.Summarize(userHits ?? Array.Empty<PlayerDamage>(), 0).ActiveDps;

        using var data = new MemoryStream();
        // The gzip stream must be disposed before ToArray so its final block is written.
        // MemoryStream.ToArray still works after the stream is closed.
        using (var json = new GZipStream(data, CompressionLevel.Fastest))
        {
            JsonSerializer.Serialize(json, s);
        }

        // Saving a session again replaces it but keeps its pin.
        Sql(db, """
            INSERT OR REPLACE INTO sessions (id, target_id, target_hp_total, target_name, session_start, session_end,
                state, total_damage, player_count, pinned, user_name, killed, user_dps, user_rank, user_active_dps,
                is_pvp, snapshot)
            VALUES ($id, $target, $hp, $name, $start, $end, $state, $damage, $players,
                COALESCE((SELECT pinned FROM sessions WHERE id = $id), 0), $user, $killed, $dps, $rank, $adps,
                $pvp, $data)
            """,
            ("$id", s.SessionId), ("$target", s.TargetId), ("$hp", s.TargetHpTotal), ("$name", s.TargetName),
            ("$start", s.SessionStart.Ticks), ("$end", s.SessionEnd.Ticks), ("$state", (int)s.State),
            ("$damage", s.PlayerStats.Sum(p => p.TotalDamage)), ("$players", s.PlayerStats.Count),
            ("$user", user?.PlayerName ?? string.Empty), ("$killed", s.Killed), ("$dps", user?.DamagePerSecond ?? 0),
            ("$rank", user == null ? 0 : 1 + s.PlayerStats.Count(p => p.DamagePerSecond > user.DamagePerSecond)),
            ("$adps", activeDps), ("$pvp", s.IsPvp), ("$data", data.ToArray())).ExecuteNonQuery();

        // Clearing first means a snapshot saved again leaves one row per player instead of adding
        // a second set.
        Sql(db, "DELETE FROM session_players WHERE session_id = $id", ("$id", s.SessionId)).ExecuteNonQuery();
        foreach (var p in s.PlayerStats)
        {
            Sql(db, "INSERT INTO session_players (session_id, player_name, dps) VALUES ($id, $name, $dps)",
                ("$id", s.SessionId), ("$name", p.PlayerName), ("$dps", p.DamagePerSecond)).ExecuteNonQuery();
        }
    }

    /// <summary>The WHERE clause of a History query, every value a parameter.</summary>
    private static (string Where, List<(string, object?)> Args) Filter(HistorySessionQuery q, IReadOnlySet<Guid>? excludeIds)
    {
        var terms = new List<string>();
        var args = new List<(string, object?)>();
        // Each term is written with a $p placeholder, which is renamed by position. For example,
        // DateFrom followed by OnlyPinned gives session_start >= $p0 AND pinned = $p1.
        void Add(string term, object? value)
        {
            var name = "$p" + args.Count;
            terms.Add(term.Replace("$p", name));
            args.Add((name, value));
        }

        if (q.DateFrom is { } from) Add("session_start >= $p", from.Ticks);
        if (q.DateTo is { } to) Add("session_start <= $p", to.Ticks);
        // contains_ci is the function that Open registers on every connection; this term would
        // fail on a connection opened any other way.
        if (!string.IsNullOrWhiteSpace(q.BossNameContains)) Add("contains_ci(target_name, $p)", q.BossNameContains);
        if (q.OnlyPinned) Add("pinned = $p", true);
        if (q.OnlyWipes) Add("state = $p", (int)SessionState.Wiped);
        if (q.Pvp is { } pvp) Add("is_pvp = $p", pvp);
        // Each excluded name and id adds its own AND term and parameter.
        foreach (var name in q.ExcludeTargetNames ?? []) Add("target_name <> $p", name);
        foreach (var id in excludeIds ?? new HashSet<Guid>()) Add("id <> $p", id);

        // With no terms the clause is empty, so the query covers every session.
        return (terms.Count == 0 ? string.Empty : "WHERE " + string.Join(" AND ", terms), args);
    }

    private List<HistorySessionListItem> List(string tail, params (string, object?)[] args)
    {
        using var db = Open();
        // The tail carries WHERE, ORDER BY and LIMIT. Its values arrive only as parameters.
        using var r = Sql(db, $"SELECT {Columns} FROM sessions {tail}", args).ExecuteReader();
        var items = new List<HistorySessionListItem>();
        while (r.Read())
        {
            items.Add(new HistorySessionListItem
            {
                SessionId = r.GetGuid(0),
                TargetId = r.GetInt32(1),
                TargetHpTotal = r.GetInt64(2),
                TargetName = r.GetString(3),
                SessionStart = new DateTime(r.GetInt64(4)),
                SessionEnd = new DateTime(r.GetInt64(5)),
                State = (SessionState)r.GetInt32(6),
                TotalDamage = r.GetInt64(7),
                PlayerCount = r.GetInt32(8),
                IsPinned = r.GetBoolean(9),
                UserName = r.GetString(10),
                Killed = r.IsDBNull(11) ? null : r.GetBoolean(11),
                UserDps = r.GetDouble(12),
                UserRank = r.GetInt32(13)
            });
        }
        return items;
    }

    private SqliteConnection Open()
    {
        var db = new SqliteConnection(_connectionString);
        db.Open();
        // SQLite's lower() and LIKE fold ASCII only; boss names are matched in any script.
        db.CreateFunction("contains_ci", (string? text, string part) =>
            text?.Contains(part, StringComparison.CurrentCultureIgnoreCase) == true);
        return db;
    }

    private static SqliteCommand Sql(SqliteConnection db, string sql, params (string Name, object? Value)[] args)
    {
        var command = db.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in args)
        {
            // A null value is bound as SQL NULL.
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }
        return command;
    }
}
