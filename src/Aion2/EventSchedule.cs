using System.Text.Json;

namespace AionDpsMeter.Services.Aion2;

/// <summary>
/// One clock-time window (Start to End) on a set of weekdays.
/// </summary>
public sealed record EventWindow(IReadOnlyList<int> Days, TimeSpan Start, TimeSpan End);

/// <summary>
/// A one-off occurrence: a point in time plus the number of minutes it lasts.
/// </summary>
public sealed record EventDate(DateTime At, int Minutes);

/// <summary>
/// A dated in-game event, to group with an encounter on the encounters tab.
/// Always-on events (Always) are in effect permanently.
/// </summary>
public sealed record ScheduledEvent(
    string Id,
    string Kind,
    string Players,
    IReadOnlyDictionary<string, string> Names,
    IReadOnlyList<EventWindow> Windows,
    bool Always = false,
    IReadOnlyList<EventDate>? Dates = null,
    bool Utc = false,
    bool Possible = false)
{
    /// <summary>
    /// True when the event's times are UTC clock times.
    /// </summary>
    public bool IsUtc { get => Utc; }

    /// <summary>
    /// True for a tentative entry (Possible).
    /// </summary>
    public bool IsPossible { get => Possible; }

    /// <summary>
    /// Falls back to the English name, then to Id, so the result is never missing even when Names
    /// is empty.
    /// </summary>
    public string NameIn(string language) =>
        Names.TryGetValue(language, out var name) ? name
            : Names.TryGetValue("en", out var en) ? en
            : Id;
}

/// <summary>An occurrence materialised from a schedule: one concrete instance of an event.</summary>
public sealed record EventOccurrence(ScheduledEvent Event, DateTime Start, DateTime End)
{
    /// <summary>
    /// Mirrors the event's Always flag.
    /// </summary>
    public bool IsAlways { get => Event.Always; }
    /// <summary>
    /// An always-on occurrence is active at every moment, whatever Start and End hold. Otherwise
    /// the interval is half-open: a fight at exactly End belongs to the next occurrence, not this
    /// one.
    /// </summary>
    public bool IsActiveAt(DateTime now) => IsAlways || (Start <= now && now < End);
}
