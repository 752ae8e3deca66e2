namespace AionDpsMeter.Services.Services.Session;

/// <summary>
/// Filters and paging for the session history.
/// </summary>
public sealed class HistorySessionQuery
{
    public DateTime? DateFrom { get; init; }

    public DateTime? DateTo { get; init; }

    public string? BossNameContains { get; init; }

    public bool OnlyPinned { get; init; }

    /// <summary>Encounters where the party was wiped before the target died.</summary>
    public bool OnlyWipes { get; init; }

    /// <summary>null = both, true = PvP only, false = PvE only.</summary>
    public bool? Pvp { get; init; }

    /// <summary>Target names to hide.</summary>
    public IReadOnlyCollection<string>? ExcludeTargetNames { get; init; }

    /// <summary>When true the list is ordered by the player's DPS instead of newest first.</summary>
    public bool SortByUserDps { get; init; }

    /// <summary>
    /// When the caller sets neither, the default page is 1 and holds up to 100 rows.
    /// </summary>
    public int PageNumber { get; init; } = 1;

    public int PageSize { get; init; } = 100;
}
