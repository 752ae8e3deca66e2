namespace AionDpsMeter.Services.Aion2;

/// <summary>
/// One row per soul item id: how many were seen this session and in total, and when last.
/// </summary>
public sealed record SoulCount(int ItemId, string Name, string Grade, int Session, int Total, DateTime LastAtUtc);
