namespace AionDpsMeter.Core.Models;

/// <summary>
/// A skill as the game data knows it. A specialization variant resolves to its base skill, with
/// the chosen variants in <see cref="SpecializationFlags"/>.
/// </summary>
public sealed class Skill
{
    public int Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public string? Icon { get; init; }
    public int ClassId { get; init; }
    public bool[] SpecializationFlags { get; init; } = Array.Empty<bool>();
    /// <summary>The skill's cooldown from the game data, when it knows it.</summary>
    public double? CooldownSeconds { get; init; }
}
