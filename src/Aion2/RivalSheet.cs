namespace AionDpsMeter.Services.Aion2;

using System.Text.Json.Serialization;

/// <summary>Rival character record received from the lookup API.</summary>
public sealed record RivalSheet(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("server")] int Server,
    [property: JsonPropertyName("serverName")] string ServerName,
    [property: JsonPropertyName("className")] string ClassName,
    [property: JsonPropertyName("level")] int? Level,
    [property: JsonPropertyName("combatPower")] long? CombatPower,
    [property: JsonPropertyName("itemLevel")] int? ItemLevel,
    [property: JsonPropertyName("legion")] string? Legion,
    [property: JsonPropertyName("image")] string? Image,
    [property: JsonPropertyName("updatedAt")] DateTimeOffset? UpdatedAt,
    [property: JsonPropertyName("url")] string? Url);
