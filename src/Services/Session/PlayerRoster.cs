using AionDpsMeter.Services.Models;

namespace AionDpsMeter.Services.Services.Session;

/// <summary>
/// Builds the members list of a session by combining the combat roll and the party roster.
/// A member appears if EITHER source has them.
/// </summary>
public static class PlayerRoster
{
    /// <summary>
    /// Merge the combat roll (fighting members, in DPS order) with the party roster.
    /// Rows are deduplicated by <see cref="PlayerStats.PlayerId"/> OR by character name, so that
    /// one character carrying two ids shows a single merged row.
    /// </summary>
    public static List<PlayerStats> Combine(IEnumerable<PlayerStats> combat, IEnumerable<PlayerStats> party)
    {
        var rows = new List<PlayerStats>();

        // Highest damage comes first. When two combat rows merge, the kept row is the bigger one,
        // and its id and name survive because Copy always takes those from its first argument.
        foreach (var stat in combat.OrderByDescending(s => s.TotalDamage))
        {
            // FindIndex stops at the first match, so a stat that matches two existing rows merges
            // only into the earlier one.
            var index = rows.FindIndex(row => row.PlayerId == stat.PlayerId || SameCharacter(row, stat));
            if (index < 0)
                rows.Add(stat);
            else
                rows[index] = Absorb(rows[index], stat);   // duplicate id kept: totals merge into that row
        }

        // Party rows never add combat figures to a fighting row. A member with no match is
        // appended with whatever figures it already carries.
        foreach (var member in party)
        {
            var index = rows.FindIndex(row => row.PlayerId == member.PlayerId || SameCharacter(row, member));
            if (index < 0)
                rows.Add(member);
            else
                rows[index] = Enrich(rows[index], member);
        }

        // Shares are taken after every merge so that absorbed damage counts. Rows of 600 and 400
        // give 60 and 40. A zero total gives every row 0 instead of dividing by zero.
        var totalDamage = rows.Sum(row => row.TotalDamage);
        // Rows added without a merge are the caller's own instances, so their DamagePercentage is
        // set in place.
        foreach (var row in rows)
            row.DamagePercentage = totalDamage > 0 ? row.TotalDamage * 100.0 / totalDamage : 0;

        // A merge can lift a later row above earlier ones: with rows of 100 and 90, a stat of 80
        // merged into the 90 gives 170. Party rows were also appended last, so the list is sorted
        // again.
        return rows.OrderByDescending(row => row.TotalDamage).ToList();
    }

    /// <summary>True when the name is a real character name rather than an "Unknown …" placeholder.</summary>
    public static bool IsKnownName(string name)
        => !string.IsNullOrWhiteSpace(name) && !name.StartsWith("Unknown", StringComparison.Ordinal);

    /// <summary>Same character name (and same server when both sides reported one). Only named entries can match.</summary>
    private static bool SameCharacter(PlayerStats a, PlayerStats b)
        => IsKnownName(a.PlayerName) && IsKnownName(b.PlayerName)
            && string.Equals(a.PlayerName.Trim(), b.PlayerName.Trim(), StringComparison.OrdinalIgnoreCase)
            && (string.IsNullOrEmpty(a.ServerName) || string.IsNullOrEmpty(b.ServerName)
                || string.Equals(a.ServerName, b.ServerName, StringComparison.OrdinalIgnoreCase));

    /// <summary>Merge a duplicate combat row (kept the bigger row's id/name, adds the other's numbers).</summary>
    private static PlayerStats Absorb(PlayerStats kept, PlayerStats other) => Copy(kept, other, addCombat: true);

    /// <summary>Merge a party-roster row into a row the combat roll already has: identity/display fields only.</summary>
    private static PlayerStats Enrich(PlayerStats fighting, PlayerStats member) => Copy(fighting, member, addCombat: false);

    /// <summary>Shared merge; <paramref name="addCombat"/> decides whether the source contributes combat figures.</summary>
    private static PlayerStats Copy(PlayerStats a, PlayerStats b, bool addCombat) => new()
    {
        PlayerId = a.PlayerId,
        PlayerName = a.PlayerName,
        IsUser = a.IsUser || b.IsUser,
        IsShared = a.IsShared,
        IsPartial = a.IsPartial && (!addCombat || b.IsPartial),
        IsIdentified = a.IsIdentified || b.IsIdentified,
        PlayerIcon = a.PlayerIcon ?? b.PlayerIcon,
        ClassName = string.IsNullOrEmpty(a.ClassName) ? b.ClassName : a.ClassName,
        ClassId = a.ClassId != 0 ? a.ClassId : b.ClassId,
        ClassIcon = a.ClassIcon ?? b.ClassIcon,
        GearScore = Math.Max(a.GearScore, b.GearScore),
        CombatPower = Math.Max(a.CombatPower, b.CombatPower),
        ServerName = string.IsNullOrEmpty(a.ServerName) ? b.ServerName : a.ServerName,
        IsReady = b.IsReady ?? a.IsReady,
        ContentTickets = a.ContentTickets.Count > 0 ? a.ContentTickets : b.ContentTickets,
        PlayerDeaths = a.PlayerDeaths + (addCombat ? b.PlayerDeaths : 0),
        TotalDamage = a.TotalDamage + (addCombat ? b.TotalDamage : 0),
        HitCount = a.HitCount + (addCombat ? b.HitCount : 0),
        CriticalHits = a.CriticalHits + (addCombat ? b.CriticalHits : 0),
        BackAttacks = a.BackAttacks + (addCombat ? b.BackAttacks : 0),
        FrontAttacks = a.FrontAttacks + (addCombat ? b.FrontAttacks : 0),
        PerfectHits = a.PerfectHits + (addCombat ? b.PerfectHits : 0),
        DoubleDamageHits = a.DoubleDamageHits + (addCombat ? b.DoubleDamageHits : 0),
        ParryHits = a.ParryHits + (addCombat ? b.ParryHits : 0),
        DamagePerSecond = a.DamagePerSecond + (addCombat ? b.DamagePerSecond : 0),
        DamagePercentage = a.DamagePercentage,
        FirstHit = addCombat && b.HitCount > 0 && (a.HitCount == 0 || b.FirstHit < a.FirstHit) ? b.FirstHit : a.FirstHit,
        LastHit = addCombat && b.LastHit > a.LastHit ? b.LastHit : a.LastHit
    };
}
