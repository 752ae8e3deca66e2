namespace AionDpsMeter.Core.Models;

/// <summary>A buff or debuff applied to an entity.</summary>
public sealed class BuffEvent
{
    public int EntityId { get; init; }
    public int BuffId { get; init; }
    public string BuffName { get; init; } = string.Empty;
    public string? BuffIcon { get; init; }
    public string? Description { get; init; }
    public DateTime AppliedAt { get; init; }
    public long DurationMs { get; init; }
}
