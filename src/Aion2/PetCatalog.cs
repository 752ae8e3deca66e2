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
