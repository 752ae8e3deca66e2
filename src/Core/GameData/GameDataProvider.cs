using System.Text.Json;
using AionDpsMeter.Core.Models;

namespace AionDpsMeter.Core.GameData.Services;

/// <summary>
/// Skills and mobs from assets/gamedata/game_data.json, shipped beside the binaries. A missing or
/// malformed file leaves both empty, so every id falls back to its default.
/// </summary>
public sealed class GameDataProvider
{
    // The specialization offsets DataValidationHelper accepts (besides 0); each digit names one chosen variant,
    // so 11010120 is 11010000 with variants 1 and 2.
    private static readonly int[] Offsets = { 10, 20, 30, 40, 50, 120, 130, 140, 150, 230, 240, 250, 340, 350, 450 };
    private readonly Dictionary<int, Skill> skills = [];

    public static GameDataProvider Instance { get; } = new(Path.Combine(AppContext.BaseDirectory, "assets", "gamedata", "game_data.json"));

    public MobData Mobs { get; } = new();

    private GameDataProvider(string path)
    {
        try
        {
            var data = JsonSerializer.Deserialize<Data>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web));
            foreach (var s in data?.Skills ?? [])
                skills[s.Id] = new Skill { Id = s.Id, Name = s.Name, Icon = s.Icon, ClassId = s.ClassId, CooldownSeconds = s.Cooldown };
            foreach (var m in data?.Mobs ?? [])
                Mobs.Names[m.Id] = m.Name;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // no data: every id gets its default
        }
    }

    /// <summary>
    /// The skill with this id; a specialization variant gives its base skill with the variants'
    /// flags (index 0 is variant 1). An unknown id gives a default skill with that id.
    /// </summary>
    public Skill GetSkillOrDefault(int id)
    {
        if (skills.TryGetValue(id, out var skill))
            return skill;
        foreach (var offset in Offsets)
        {
            if (!skills.TryGetValue(id - offset, out var baseSkill))
                continue;
            var flags = new bool[5];
            foreach (var digit in offset.ToString().TrimEnd('0'))
                flags[digit - '1'] = true;
            return new Skill { Id = baseSkill.Id, Name = baseSkill.Name, Icon = baseSkill.Icon, ClassId = baseSkill.ClassId,
                CooldownSeconds = baseSkill.CooldownSeconds, SpecializationFlags = flags };
        }
        return new Skill { Id = id, Name = $"Habilidad {id}" };
    }

    public string GetMobName(int id) => Mobs.Names.GetValueOrDefault(id) ?? $"Monstruo {id}";

    public sealed class MobData
    {
        internal Dictionary<int, string> Names { get; } = [];

        public bool IsKnownMob(int id) => Names.ContainsKey(id);
    }

    private sealed record Data(List<SkillRow>? Skills, List<MobRow>? Mobs);
    private sealed record SkillRow(int Id, string Name, string? Icon, int ClassId, double? Cooldown);
    private sealed record MobRow(int Id, string Name);
}
