namespace AionDpsMeter.Services.Models;

/// <summary>A skill the character knows, at its level and the level it was learned at.</summary>
public sealed record CharacterSkill(int SkillId, int Level, int LearnedLevel);
