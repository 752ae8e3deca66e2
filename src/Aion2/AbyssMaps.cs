namespace AionDpsMeter.Services.Aion2;

/// <summary>
/// Identificadores de mapas de abismo conocidos.
/// </summary>
public static class AbyssMaps
{
    static readonly HashSet<int> Ids = [23];

    /// <summary>
    /// Only the ids listed in the set count as abyss maps.
    /// </summary>
    public static bool Contains(int mapId) => Ids.Contains(mapId);
}
