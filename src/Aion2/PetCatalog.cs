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

// SKELETON: members compile; the catalogue file comes with the pets issue.
public sealed class PetCatalog
{
    public IReadOnlyList<PetInfo> All { get; } = [];
    public PetInfo Get(int id) => All.FirstOrDefault(p => p.Id == id) ?? new PetInfo(id, $"Mascota {id}", string.Empty, [], []);
    public (PetInfo Pet, PetDropper Dropper)? DropperOf(int npcId) => null;
    public int? PetForSoul(int soulItemId) => null;
    public bool IsDropper(int npcId) => DropperOf(npcId) is not null;
}

/// <summary>A pet of the catalogue: who drops its souls and which soul items are its own.</summary>
public sealed record PetInfo(int Id, string Name, string Genus, IReadOnlyList<PetDropper> Droppers, IReadOnlyList<int> SoulIds);
