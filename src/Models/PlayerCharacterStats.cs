namespace AionDpsMeter.Services.Models;

/// <summary>The character's stats, by stat id, as the stats frame gives them.</summary>
public sealed class PlayerCharacterStats(Dictionary<ushort, int> all)
{
    public IReadOnlyDictionary<ushort, int> All { get; } = all;
}
