/*
 * Two init-only classes hold a timed item: one with its fixed definition, and one with the same
 * fields plus the time still left.
 */
namespace AionDpsMeter.Services.Services.Timed;

public sealed class TimedEvent
{
    public required uint Id { get; init; }
    public required string Name { get; init; }
    public required string IconUrl { get; init; }
    public required TimeSpan Duration { get; init; }
}

public sealed class TimedItemState
{
    public required uint Id { get; init; }
    public required string Name { get; init; }
    public required string IconUrl { get; init; }
    public required TimeSpan Duration { get; init; }
    public required TimeSpan TimeLeft { get; init; }
    /// <summary>
    /// True at two seconds or less, including exactly two seconds and any negative TimeLeft.
    /// </summary>
    public bool IsExpiring => TimeLeft <= TimeSpan.FromSeconds(2);
}
