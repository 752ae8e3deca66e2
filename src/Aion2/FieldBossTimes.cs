namespace AionDpsMeter.Services.Aion2;

/// <summary>
/// Which of the times shown for a field boss to believe — this player's own reading,
/// or the legion's — as <c>(status, source)</c>: <c>source</c> is <c>""</c> when there
/// is neither, otherwise who the time comes from.
/// </summary>
public static class FieldBossTimes
{
    public static (FieldBossStatus Status, string Source) Best(FieldBossDefinition definition,
        FieldBossStatus? own, LegionBoss? legion, int serverId, DateTime nowLocal)
    {
        // A fresh own reading always beats the legion's.
        if (own is { IsStale: false }) return (own, "Tú");

        // A stale own reading is still returned when there is no legion one; with neither, the
        // status is null.
        if (legion is null)
            return (own!, own is null ? string.Empty : "Tú");

        // Unix seconds are shown in local time, to compare with nowLocal.
        var observed = DateTimeOffset.FromUnixTimeSeconds(legion.ObservedAtUnix).LocalDateTime;
        var atLocal = legion.AtUnix is { } atUnix
            ? (DateTime?)DateTimeOffset.FromUnixTimeSeconds(atUnix).LocalDateTime
            : null;

        // Dead bosses keep the legion's respawn time; alive ones get none. Older than six hours
        // counts as stale.
        var status = new FieldBossStatus(definition.NpcId, definition.Name, definition.MapName, serverId,
            legion.IsAlive, legion.IsAlive ? null : atLocal, observed,
            nowLocal - observed > TimeSpan.FromHours(6));

        var source = legion.Status switch
        {
            "confirmed" => $"Legión ✓{legion.Reporters}",
            "disputed" => "Legión ⚠",
            _ => "Legión",
        };
        return (status, source);
    }
}
