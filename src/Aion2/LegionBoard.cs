/*
 * Records that deserialize the shared board's JSON: one entry per timed boss, and a response
 * wrapping the boss list with an optional server id.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace AionDpsMeter.Services.Aion2;

/// <summary>What the shared board knows about one timed boss.</summary>
public sealed record LegionBoss(
    [property: JsonPropertyName("npc")] int Npc,
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("atUnix")] long? AtUnix,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("reporters")] int Reporters,
    [property: JsonPropertyName("observedAtUnix")] long ObservedAtUnix)
{
    /// <summary>
    /// Only the exact value "up" counts as alive; any other state, including other casing, does
    /// not.
    /// </summary>
    public bool IsAlive => State == "up";
}

internal sealed record LegionBoardResponse(
    [property: JsonPropertyName("serverId")] int? ServerId,
    [property: JsonPropertyName("bosses")] List<LegionBoss> Bosses);
