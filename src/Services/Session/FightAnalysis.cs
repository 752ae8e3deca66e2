using AionDpsMeter.Core.Models;

namespace AionDpsMeter.Services.Services.Session;

/// <summary>One skill’s cast timeline: its id, name, icon and cast offsets.</summary>
public sealed record SkillLane(int SkillId, string Name, string Icon, IReadOnlyList<double> Offsets);

/// <summary>Everything the fight analysis screen shows.</summary>
public sealed class FightAnalysis
{
    /// <summary>
    /// Defaults to an empty summary, so the screen can read its fields before an analysis is filled
    /// in.
    /// </summary>
    public FightSummary Summary { get; init; } = new();
    /// <summary>
    /// Empty arrays rather than null let a fight with no skill, buff or debuff data bind without
    /// checks.
    /// </summary>
    public IReadOnlyList<SkillRow> Skills { get; init; } = Array.Empty<SkillRow>();
    public IReadOnlyList<BuffUptime> Buffs { get; init; } = Array.Empty<BuffUptime>();
    public IReadOnlyList<BuffUptime> Debuffs { get; init; } = Array.Empty<BuffUptime>();
}
