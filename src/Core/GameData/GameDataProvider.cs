using AionDpsMeter.Core.Models;

namespace AionDpsMeter.Core.GameData.Services;

// SKELETON: members compile; the data file comes with the game data issue.
public sealed class GameDataProvider
{
    public static GameDataProvider Instance { get; } = new();

    public MobData Mobs { get; } = new();

    public Skill GetSkillOrDefault(int id) => new() { Id = id, Name = $"Skill {id}" };

    public string GetMobName(int id) => $"Mob {id}";

    public sealed class MobData
    {
        public bool IsKnownMob(int id) => false;
    }
}
