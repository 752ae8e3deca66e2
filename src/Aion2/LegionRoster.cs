namespace AionDpsMeter.Services.Aion2;

/// <summary>
/// The legion <see cref="LegionTracker"/> saw: its name, leader, server and members.
/// </summary>
public sealed record LegionRoster(string Name, string Leader, int ServerId, IReadOnlyList<LegionMember> Members);
