/*
 * Holds one page of session history rows along with its paging figures.
 */
namespace AionDpsMeter.Services.Services.Session;

public sealed class HistorySessionPageResult
{
    public int TotalCount { get; init; }

    public int PageNumber { get; init; }

    public int PageSize { get; init; }

    /// <summary>
    /// Starts as an empty array when not set by an initializer.
    /// </summary>
    public IReadOnlyList<HistorySessionListItem> Items { get; init; } = Array.Empty<HistorySessionListItem>();
}
