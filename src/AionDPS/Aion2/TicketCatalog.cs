/*
 * Holds ticket data as immutable records: definitions with localized names, caps and daily or
 * weekly refill settings, per-ticket values, id-and-value readings, and saved character snapshots
 * whose tickets map an int key to a value.
 */
namespace AionDPS.Aion2;

/// <summary>
/// Name lookup falls back from the requested language to "en", then to "#" plus Id. ShortIn uses
/// that same chain when ShortNames is null or lacks both keys, so Id 7 with no names gives "#7".
/// </summary>
public sealed record TicketDef(
    int Id,
    string Internal,
    IReadOnlyDictionary<string, string> Names,
    int Max,
    int SubscribeMax,
    bool PerServer,
    bool IsTime,
    string DailyAt,
    int DailyCount,
    string WeeklyAt,
    int WeeklyCount,
    DayOfWeek WeeklyDay,
    IReadOnlyDictionary<string, string>? ShortNames = null)
{
    /// <summary>Belirli bir dilde ad — yoksa İngilizce, o da yoksa #Id.</summary>
    public string NameIn(string language) =>
        Names.GetValueOrDefault(language)
        ?? Names.GetValueOrDefault("en")
        ?? $"#{Id}";

    /// <summary>Kısa ad — yoksa uzun ad.</summary>
    public string ShortIn(string language) =>
        ShortNames?.GetValueOrDefault(language)
        ?? ShortNames?.GetValueOrDefault("en")
        ?? NameIn(language);
}

public readonly record struct TicketValue(int Count, int Bonus, long TimeMs);

public readonly record struct TicketReading(int Id, TicketValue Value);

/// <summary>
/// Fields after Tickets are optional, defaulting to 0 or null.
/// </summary>
public sealed record TicketCharacter(
    string Name,
    int ServerId,
    DateTime SavedAt,
    IReadOnlyDictionary<int, TicketValue> Tickets,
    int Level = 0,
    string? Account = null,
    int ClassCode = 0,
    int ItemLevel = 0,
    long LastOnlineMs = 0,
    string? Legion = null);
