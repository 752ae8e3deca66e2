namespace AionDpsMeter.Core.Models;

/// <summary>How often a buff was applied and how long it was up.</summary>
public sealed class BuffStats
{
    public int BuffId { get; init; }
    public string BuffName { get; init; } = string.Empty;
    public string? BuffIcon { get; init; }
    public string? Description { get; init; }
    public int ApplicationCount { get; init; }
    public double EffectiveDurationSeconds { get; init; }
}
