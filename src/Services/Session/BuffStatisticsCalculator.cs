/*
 * Turns buff events into per-buff statistics. Events are grouped by buff id and each event's
 * active span is clipped to the window. Overlapping spans are then merged so concurrent
 * applications are counted once, and results are ordered by application count, highest first.
 */
using AionDpsMeter.Core.Models;
using AionDpsMeter.Services.Models;

namespace AionDpsMeter.Services.Services.Session;

/// <summary>
/// 버프 이벤트 목록으로부터 통계를 계산하는 순수 계산기.
/// </summary>
public static class BuffStatisticsCalculator
{
    /// <summary>
    /// 버프 이벤트 목록으로부터 버프별 통계를 계산합니다.
    /// </summary>
    public static IReadOnlyCollection<BuffStats> ComputeBuffStats(
        IReadOnlyList<BuffEvent> buffEvents,
        DateTime windowStart,
        DateTime windowEnd)
    {
        if (buffEvents.Count == 0)
        {
            return [];
        }

        return buffEvents
            .GroupBy(e => e.BuffId)
            .Select(g =>
            {
                // Spans clipped to nothing, such as an event that ended before windowStart, are
                // dropped. The rest are sorted by start because MergeIntervals relies on that
                // order.
                List<(DateTime Start, DateTime End)> intervals = [.. g
                    .Select((BuffEvent e) =>
                    {
                        // Example: applied at 10s for 5000 ms in a 12s–20s window gives the
                        // interval 12s–15s.
                        DateTime intervalStart = e.AppliedAt < windowStart ? windowStart : e.AppliedAt;
                        DateTime intervalEnd = e.AppliedAt.AddMilliseconds(e.DurationMs);
                        if (intervalEnd > windowEnd)
                        {
                            intervalEnd = windowEnd;
                        }

                        return (Start: intervalStart, End: intervalEnd);
                    })
                    .Where((x) => x.Start < x.End)
                    .OrderBy((x) => x.Start)];

                double effectiveDuration = MergeIntervals(intervals);

                // Name, icon and description come from the group's first event, while
                // ApplicationCount counts all events, including dropped ones.
                BuffEvent first = g.First();
                return new BuffStats
                {
                    BuffId = g.Key,
                    BuffName = first.BuffName,
                    BuffIcon = first.BuffIcon,
                    Description = first.Description,
                    ApplicationCount = g.Count(),
                    EffectiveDurationSeconds = effectiveDuration
                };
            })
            .OrderByDescending((BuffStats b) => b.ApplicationCount)
            .ToList();
    }

    /// <summary>
    /// 시간 순서로 정렬된 구간 목록을 병합하여 실효 유지 시간(초)을 계산합니다.
    /// </summary>
    private static double MergeIntervals(List<(DateTime Start, DateTime End)> sorted)
    {
        if (sorted.Count == 0) { return 0; }

        double total = 0;
        DateTime segStart = sorted[0].Start;
        DateTime segEnd = sorted[0].End;

        for (int i = 1; i < sorted.Count; i++)
        {
            (DateTime s, DateTime e) = sorted[i];
            // Touching or overlapping intervals extend the current segment: 0–5s and 3–8s merge to
            // 0–8s, adding 8 seconds, not 10.
            if (s <= segEnd)
            {
                if (e > segEnd) { segEnd = e; }
            }
            else
            {
                total += (segEnd - segStart).TotalSeconds;
                segStart = s;
                segEnd = e;
            }
        }

        // Closes the last segment, which the loop never adds itself.
        total += (segEnd - segStart).TotalSeconds;
        return total;
    }
}
