using System;
using System.Collections.Generic;

namespace AionDpsMeter.Services.Aion2;

/// <summary>Static catalogue entry for a field boss: its npcid and where it spawns.</summary>
public sealed record FieldBossDefinition(int NpcId, string Name, string MapName);

/// <summary>
/// One boss's state at a given instant: whether it is alive, and the time of the reading in milliseconds.
/// </summary>
public sealed record FieldBossReading(int NpcId, bool Alive, long TimeMs);

/// <summary>
/// Every boss reading for one (MapId, ServerId) at a single tick.
/// </summary>
public sealed record FieldBossFrame(
    int MapId,
    int ServerId,
    DateTime ReceivedAtUtc,
    IReadOnlyList<FieldBossReading> Bosses);
