/*
 * Holds an immutable record describing one field boss sighting: its location, whether it is alive,
 * and when it was seen.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

using AionDpsMeter.Services.Services.Settings;

using Microsoft.Extensions.Logging;

namespace AionDpsMeter.Services.Aion2;

/// <summary>
/// RespawnAtLocal is nullable, so a status can carry no known respawn time.
/// </summary>
public sealed record FieldBossStatus(
    int NpcId,
    string Name,
    string MapName,
    int ServerId,
    bool IsAlive,
    DateTime? RespawnAtLocal,
    DateTime SeenAtLocal,
    bool IsStale);
