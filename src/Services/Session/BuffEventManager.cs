/*
 * Keeps an in-memory list of buff events and returns those for one entity whose active span
 * overlaps a given time window; Reset empties the list.
 */
using AionDpsMeter.Core.Models;

namespace AionDpsMeter.Services.Services.Session;

public sealed class BuffEventManager
{
    private readonly List<BuffEvent> allEvents = [];

    public void Add(BuffEvent buffEvent)
    {
        allEvents.Add(buffEvent);
    }

    /// <summary>
    /// 지정된 시간 범위 내에서 특정 엔티티의 버프 이벤트를 반환합니다
    /// </summary>
    public IReadOnlyList<BuffEvent> GetBuffEvents(int entityId, DateTime from, DateTime to)
    {
        List<BuffEvent> result = [];

        foreach (BuffEvent buffEvent in allEvents)
        {
            if (buffEvent.EntityId != entityId) { continue; }

            DateTime expireAt = buffEvent.AppliedAt.AddMilliseconds(buffEvent.DurationMs);
            // The overlap test excludes its endpoints, so a buff applied exactly at to, or
            // expiring exactly at from, is left out.
            bool overlaps = buffEvent.AppliedAt < to && expireAt > from;

            if (overlaps) { result.Add(buffEvent); }
        }

        return result;
    }

    public void Reset()
    {
        allEvents.Clear();
    }
}
