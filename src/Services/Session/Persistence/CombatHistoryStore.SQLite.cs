using System.IO.Compression;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Options;
using AionDpsMeter.Services.Services.Session;
using AionDpsMeter.Services.Models;

namespace AionDpsMeter.Services.Services.Session.Persistence;

public interface ICombatHistoryStore
{
    /// <summary>
    /// FlushPendingSaves exists to push pending saves to disk, so a saved snapshot need not be on
    /// disk when Save returns.
    /// </summary>
    void Save(HistorySessionSnapshot snapshot);
    /// <summary>Force any pending saves to disk now.</summary>
    void FlushPendingSaves();
    /// <summary>
    /// Unlike GetSessionPage, this takes no query, skip or take.
    /// </summary>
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
    /// Read side of SetPinned.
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
    /// Takes the same target and user pair as GetUserRecord, but has no session to exclude.
    /// </summary>
    IReadOnlyList<RecordRow> GetUserRecordRows(string targetName, string userName);
}
