namespace AionDpsMeter.Services.Aion2;

/// <summary>Un punto del mundo en tres coordenadas.</summary>
public readonly record struct WorldPoint(float X, float Y, float Z);
