using System.IO;
using System.Text.Json;
using AionDpsMeter.Core.GameData.Services;
using AionDpsMeter.Services.Services.Settings;

namespace AionDpsMeter.Services.Aion2;

/// <summary>
/// A mob seen dropping a pet's soul, and how many times.
/// </summary>
/// <param name="Name">The dropper's name, the catalog's own when it has it.</param>
public sealed record SeenDrop(int NpcId, string Name, int Count);

/// <summary>
/// Soul drops learned from the log: each soul pickup is tied to the one mob killed
/// shortly before it, and the pairs are remembered on disk.
/// </summary>
public sealed class SoulDrops
{
    /// <summary>How long after a kill a pickup is still tied to it.</summary>
    public static readonly TimeSpan Window = TimeSpan.FromSeconds(3);
    /// <summary>
    /// A pair must be seen at least twice before it is shown, so one coincidental pickup near a
    /// kill is not reported.
    /// </summary>
    public const int MinCount = 2;
    public const int MaxPairs = 5000;

    private readonly PetCatalog catalog;
    private readonly Dictionary<(int NpcId, int ItemId), int> pairs = new();
    /// <summary>Ordered in, so trimming falls off the front.</summary>
    private readonly List<(DateTime At, int NpcId)> kills = new();
    private readonly object gate = new();
    private readonly string? file;

    public event Action? Changed;

    public SoulDrops(PetCatalog catalog)
        : this(catalog, UserDataPaths.GetPath("soul-drops.json"))
    {
    }

    internal SoulDrops(PetCatalog catalog, string? file)
    {
        this.catalog = catalog;
        this.file = file;
        Load();
    }

    /// <summary>Nothing loaded and nothing written.</summary>
    public static SoulDrops InMemory(PetCatalog catalog) => new(catalog, null);

    public void NoteKill(int npcId, DateTime atUtc)
    {
        if (npcId <= 0)
            return;
        lock (gate)
        {
            // Trimming happens on each kill relative to the new kill's time, so the list holds
            // only kills within 3 seconds of the latest one.
            kills.RemoveAll(k => atUtc - k.At > Window);
            kills.Add((atUtc, npcId));
        }
    }

    /// <returns>Whether the pickup was tied to exactly one nearby kill and recorded.</returns>
    public bool NotePickup(int soulItemId, DateTime atUtc)
    {
        if (catalog.PetForSoul(soulItemId) is null)
            return false;
        lock (gate)
        {
            // Kills after the pickup are ignored. The same mob id killed twice still counts as
            // one, but two different mob ids in the window make the pickup ambiguous and it is
            // dropped.
            var near = kills.Where(k => k.At <= atUtc && atUtc - k.At <= Window).Select(k => k.NpcId).Distinct().ToList();
            // At the pair limit, known pairs still count up but new pairs are refused, so the file
            // never grows past 5000 pairs.
            if (near.Count != 1 ||
                (!pairs.ContainsKey((near[0], soulItemId)) && pairs.Count >= MaxPairs))
                return false;
            pairs[(near[0], soulItemId)] = pairs.GetValueOrDefault((near[0], soulItemId)) + 1;
            // Every counted pickup rewrites the whole file while holding the lock, so the file
            // never sees two writes at once.
            Save();
        }
        // Raised outside the lock so handlers can call back into this class without deadlocking.
        Changed?.Invoke();
        return true;
    }

    /// <summary>What this pet's soul drops, most seen first.</summary>
    public IReadOnlyList<SeenDrop> ForPet(PetInfo pet)
    {
        // Counts for several souls of the same pet from one mob are summed into a single row, e.g.
        // 2 and 3 become 5.
        lock (gate)
            return pairs.Where(p => p.Value >= MinCount && pet.SoulIds.Contains(p.Key.ItemId))
                .GroupBy(p => p.Key.NpcId)
                .Select(g => new SeenDrop(g.Key, NameOf(g.Key, pet), g.Sum(p => p.Value)))
                .OrderByDescending(d => d.Count)
                .ToList();
    }

    /// <summary>
    /// The pet this mob drops, learned from the soul seen most often from it.
    /// </summary>
    public PetInfo? PetOf(int npcId)
    {
        lock (gate)
        {
            // Ties between souls with equal counts fall to whichever the dictionary yields first.
            var soul = pairs.Where(p => p.Key.NpcId == npcId && p.Value >= MinCount)
                .OrderByDescending(p => p.Value).Select(p => (int?)p.Key.ItemId).FirstOrDefault();
            return soul is { } s && catalog.PetForSoul(s) is { } id ? catalog.Get(id) : null;
        }
    }

    /// <summary>Whether this mob has been seen with a soul, without naming one.</summary>
    public bool IsDropper(int npcId)
    {
        lock (gate)
            return pairs.Any(p => p.Key.NpcId == npcId && p.Value >= MinCount);
    }

    private string NameOf(int npcId, PetInfo pet)
    {
        if (pet.Droppers.FirstOrDefault(d => d.NpcId == npcId) is { } own)
            return own.Name;
        if (catalog.DropperOf(npcId) is { } found)
            return found.Dropper.Name;
        // Name lookup falls back from the pet's own dropper list, to the catalog, to the game
        // data, and finally to a generic label with the id.
        return GameDataProvider.Instance.Mobs.IsKnownMob(npcId) ? GameDataProvider.Instance.GetMobName(npcId) : $"Monstruo {npcId}";
    }

    private void Save()
    {
        if (file is null)
            return;
        try
        {
            File.WriteAllText(file, JsonSerializer.Serialize(pairs.Select(p => new[] { p.Key.NpcId, p.Key.ItemId, p.Value })));
        }
        catch (IOException)
        {
            // Losing what was learned is not worth losing the meter for.
        }
    }

    private void Load()
    {
        if (file is null || !File.Exists(file))
            return;
        try
        {
            // Rows are stored as [npcId, itemId, count]; malformed rows and non-positive counts
            // are skipped, and loading stops adding at the pair limit.
            foreach (var t in JsonSerializer.Deserialize<int[][]>(File.ReadAllText(file)) ?? [])
                if (t.Length == 3 && t[2] > 0 && pairs.Count < MaxPairs)
                    pairs[(t[0], t[1])] = t[2];
        }
        catch (Exception e) when (e is IOException or JsonException)
        {
            // A damaged file starts the learning from empty instead of keeping a partial load; it
            // is overwritten on the next counted pickup.
            pairs.Clear();
        }
    }
}
