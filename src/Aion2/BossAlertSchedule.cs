/*
 * Decides which reminders are due at a given moment for a set of targets, remembering each key and
 * lead already announced so repeated polling does not duplicate them. Lead lists move between
 * comma-separated text and integers through ParseLeads and FormatLeads.
 */
namespace AionDpsMeter.Services.Aion2;

public sealed class BossAlertSchedule
{
    public const string DefaultLeads = "25,10,5,1,0";
    public const int MaxLead = 180;
    public static readonly TimeSpan Grace = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan SameSpawn = TimeSpan.FromMinutes(2);

    readonly Dictionary<(string Key, int Lead), DateTime> fired = new();

    /// <summary>
    /// Bad tokens, values above 180 and duplicates are dropped, and the rest sort descending: "10,
    /// 5,abc,200,5,0" gives 10,5,0.
    /// </summary>
    public static IReadOnlyList<int> ParseLeads(string? text) =>
        (text ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Select(token => int.TryParse(token, out var minutes) ? minutes : -1)
        .Where(minutes => minutes is >= 0 and <= MaxLead)
        .Distinct().OrderByDescending(minutes => minutes).ToArray();

    public static string FormatLeads(IEnumerable<int> leads) => string.Join(',', leads);

    public IReadOnlyList<BossAlert> Due(IEnumerable<AlertTarget> targets, DateTime now)
    {
        var due = new List<BossAlert>();
        foreach (var target in targets)
            foreach (var lead in target.Leads)
            {
                var start = target.At.AddMinutes(-lead);
                // Each reminder has a 30-second window: for a target at 12:00 with lead 10, it
                // fires only from 11:50:00 up to just before 11:50:30.
                if (now < start || now >= start + Grace) continue;
                // Skip if this key and lead already fired for a spawn time within two minutes of
                // this one, so a slightly shifted time for the same spawn does not alert twice.
                if (fired.TryGetValue((target.Key, lead), out var previous) && (previous - target.At).Duration() < SameSpawn) continue;
                fired[(target.Key, lead)] = target.At;
                due.Add(new BossAlert(target.Key, target.Name, target.Place, target.At, lead, target.IsEvent, target.NpcId));
            }
        // Entries whose recorded spawn time is more than three hours before now are removed, so
        // the dictionary does not grow without limit.
        foreach (var key in fired.Where(item => item.Value < now.AddHours(-3)).Select(item => item.Key).ToList())
            fired.Remove(key);
        return due;
    }
}
