namespace AionDpsMeter.Services.Aion2;

/// <summary>A character with its server, level, item level and combat power.</summary>
public sealed record BuildCharacter(string Name, int ServerId, int Level, int ItemLevel, int CombatPower);
