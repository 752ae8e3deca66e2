using AionDpsMeter.Core.Models;

namespace AionDpsMeter.Services.Models;

/// <summary>
/// A party member currently in the group.
/// </summary>
/// <param name="GlobalId">The character's global ID.</param>
/// <param name="SessionId">The character's in-session entity ID, if known.</param>
/// <param name="Player">The member's profile.</param>
public sealed record CurrentPartyMember(
    int GlobalId,
    int? SessionId,
    Player Player);
