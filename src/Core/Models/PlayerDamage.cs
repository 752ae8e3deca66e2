namespace AionDpsMeter.Core.Models;

/// <summary>One hit: who dealt it to whom, with which skill, and its flags.</summary>
public sealed class PlayerDamage
{
    public required Entity SourceEntity { get; init; }
    public required Entity TargetEntity { get; init; }
    public required Skill Skill { get; init; }
    public long Damage { get; init; }
    public DateTime DateTime { get; init; }
    public bool IsCritical { get; init; }
    public bool IsBackAttack { get; init; }
    public bool IsFrontAttack { get; init; }
    public bool IsPerfect { get; init; }
    public bool IsDoubleDamage { get; init; }
    public bool IsParry { get; init; }
    public bool IsDot { get; init; }

    /// <summary>An entity of the game world, by its id.</summary>
    public sealed record Entity(int Id);
}
