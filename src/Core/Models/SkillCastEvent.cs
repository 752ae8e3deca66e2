namespace AionDpsMeter.Core.Models;

/// <summary>A skill cast by an entity, with the cooldown it started.</summary>
public sealed class SkillCastEvent
{
    public int EntityId { get; init; }
    public int SkillId { get; init; }
    public string Name { get; init; } = string.Empty;
    public string? IconUrl { get; init; }
    public TimeSpan Cd { get; init; }
}
