/*
 * Upcoming spawn or event, with the minutes-before offsets for its reminders.
 */
namespace AionDpsMeter.Services.Aion2;

public sealed record AlertTarget(string Key, string Name, string Place, DateTime At,
    bool IsEvent, IReadOnlyList<int> Leads, int NpcId = 0);
