using System.Text.Json;

namespace AionDpsMeter.Services.Aion2;

/// <summary>
/// The stats a pet gives at one level.
/// </summary>
public sealed record PetLevelStats(int Level, IReadOnlyList<(string Stat, double Value)> Stats);

/// <summary>
/// A pet, with its stats per level and the monsters listed for it.
/// </summary>
public sealed record GamePet(
    int Id,
    string Name,
    string Genus,
    string Portrait,
    IReadOnlyList<PetLevelStats> Levels,
    IReadOnlyList<PetDropper> Monsters);

/// <summary>
/// The pets of the catalogue file, with the monsters that drop them and their soul items.
/// </summary>
public sealed class PetCatalog
{
    private readonly Dictionary<int, PetInfo> byId = [];
    private readonly Dictionary<int, (PetInfo, PetDropper)> byDropper = [];
    private readonly Dictionary<int, int> bySoul = [];

    public PetCatalog()
    {
        All = LoadCatalog();
        // A repeated id, dropper or soul keeps its first pet.
        foreach (var pet in All)
        {
            byId.TryAdd(pet.Id, pet);
            foreach (var dropper in pet.Droppers) byDropper.TryAdd(dropper.NpcId, (pet, dropper));
            foreach (var soul in pet.SoulIds) bySoul.TryAdd(soul, pet.Id);
        }
    }

    public IReadOnlyList<PetInfo> All { get; }

    /// <summary>An id outside the catalogue gives a bare pet named after its id.</summary>
    public PetInfo Get(int id) => byId.GetValueOrDefault(id) ?? new PetInfo(id, $"Mascota {id}", string.Empty, [], []);

    public (PetInfo Pet, PetDropper Dropper)? DropperOf(int npcId) => byDropper.TryGetValue(npcId, out var found) ? found : null;

    public int? PetForSoul(int soulItemId) => bySoul.TryGetValue(soulItemId, out var petId) ? petId : null;

    public bool IsDropper(int npcId) => byDropper.ContainsKey(npcId);

    private static List<PetInfo> LoadCatalog()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "assets", "aion2", "pets", "pets.json");
        // Without the asset file the catalogue is empty: no dropper and no soul is known.
        if (!File.Exists(path)) return [];
        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        return doc.RootElement.GetProperty("pets").EnumerateArray().Select(p => new PetInfo(
            p.GetProperty("id").GetInt32(),
            p.GetProperty("name").GetString() ?? string.Empty,
            p.GetProperty("genus").GetString() ?? string.Empty,
            p.GetProperty("monsters").EnumerateArray().Select(m => new PetDropper(m.GetProperty("id").GetInt32(),
                m.GetProperty("name").GetString() ?? string.Empty, m.GetProperty("level").GetInt32(), m.GetProperty("named").GetBoolean())).ToList(),
            p.GetProperty("souls").EnumerateArray().Select(s => s.GetInt32()).ToList())).ToList();
    }
}

/// <summary>A pet of the catalogue: who drops its souls and which soul items are its own.</summary>
public sealed record PetInfo(int Id, string Name, string Genus, IReadOnlyList<PetDropper> Droppers, IReadOnlyList<int> SoulIds);
