using AionDpsMeter.Core.Models;

namespace AionDpsMeter.Services.Models;

/// <summary>
/// The active specialization of one skill.
/// </summary>
/// <param name="SkillId">The skill that was specialized.</param>
/// <param name="Variants">The chosen specialization variants.</param>
public sealed record SkillSpecialization(
    int SkillId,
    IReadOnlyList<int> Variants);

/// <summary>
/// One slot on an action bar.
/// </summary>
/// <param name="Slot">The slot index.</param>
/// <param name="SkillId">The skill on the bar, or 0 for none.</param>
/// <param name="Chain">The slot's sequence of skill IDs.</param>
/// <param name="ItemId">The item on the bar, or 0 for none.</param>
public sealed record SkillBarSlot(
    int Slot,
    int SkillId,
    IReadOnlyList<int> Chain,
    int ItemId);

/// <summary>
/// The captured state of the local character's skills: the known skill list,
/// the active specialization per skill and the action bar. Updates are merged
/// in incrementally; a flag per table marks its snapshot capture as complete.
/// </summary>
public sealed record SkillsSnapshot(
    IReadOnlyList<CharacterSkill> Skills,
    IReadOnlyList<SkillSpecialization> Specializations,
    IReadOnlyList<SkillBarSlot> Bar,
    bool SkillsComplete,
    bool SpecializationsComplete,
    bool BarComplete,
    DateTime? UpdatedAtUtc)
{
    /// <summary>
    /// Applies skill changes in order to a copy; the input list is never modified. A change with
    /// both Level and LearnedLevel at 0 removes that skill, otherwise it replaces the entry with
    /// the same SkillId or is appended.
    /// </summary>
    public static IReadOnlyList<CharacterSkill> Merge(
        IReadOnlyList<CharacterSkill> list,
        IEnumerable<CharacterSkill> changes)
    {
        var merged = list.ToList();
        foreach (var change in changes)
        {
            // Only the first match is replaced or removed, so a duplicated SkillId already in the
            // list keeps its other copies.
            var at = merged.FindIndex(s => s.SkillId == change.SkillId);
            if (change.Level == 0 && change.LearnedLevel == 0)
            {
                if (at >= 0)
                    merged.RemoveAt(at);
            }
            else if (at >= 0)
            {
                merged[at] = change;
            }
            else
            {
                merged.Add(change);
            }
        }
        return merged;
    }

    /// <summary>
    /// Dropped IDs are filtered out before changes apply, so a skill both dropped and changed in
    /// one call ends up with the change.
    /// </summary>
    public static IReadOnlyList<SkillSpecialization> Merge(
        IReadOnlyList<SkillSpecialization> list,
        IEnumerable<SkillSpecialization> changes,
        IEnumerable<int> dropped)
    {
        var merged = list.Where(s => !dropped.Contains(s.SkillId)).ToList();
        foreach (var change in changes)
        {
            var at = merged.FindIndex(s => s.SkillId == change.SkillId);
            if (at >= 0)
                merged[at] = change;
            else
                merged.Add(change);
        }
        return merged;
    }

    /// <summary>
    /// Each change clears every slot with its index first, which also collapses duplicates. The
    /// result is always sorted by slot.
    /// </summary>
    public static IReadOnlyList<SkillBarSlot> Merge(
        IReadOnlyList<SkillBarSlot> list,
        IEnumerable<SkillBarSlot> changes)
    {
        var merged = list.ToList();
        foreach (var change in changes)
        {
            merged.RemoveAll(s => s.Slot == change.Slot);

            // An emptied slot is dropped from the bar.
            if (change.SkillId != 0 || change.ItemId != 0)
                merged.Add(change);
        }
        return merged.OrderBy(s => s.Slot).ToList();
    }
}
