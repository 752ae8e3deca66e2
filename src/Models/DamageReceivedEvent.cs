using AionDpsMeter.Core.Models;

namespace AionDpsMeter.Services.Models;

/// <summary>
/// Represents damage received by a player.
/// </summary>
/// <param name="SessionId">Current session identifier.</param>
/// <param name="TargetPlayerId">Target player ID.</param>
/// <param name="SourceEntityId">Source entity ID.</param>
/// <param name="SourceName">Source name string.</param>
/// <param name="Skill">Skill used.</param>
/// <param name="Damage">Damage amount.</param>
/// <param name="Timestamp">Timestamp.</param>
public sealed record DamageReceivedEvent(
    Guid SessionId,
    int TargetPlayerId,
    int SourceEntityId,
    string SourceName,
    Skill Skill,
    long Damage,
    DateTime Timestamp);
