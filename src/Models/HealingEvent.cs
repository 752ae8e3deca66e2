/*
 * One heal within a session: the healer, the target, the skill, the amount and the time.
 */
using AionDpsMeter.Core.Models;

namespace AionDpsMeter.Services.Models;

public sealed record HealingEvent(
    Guid SessionId,
    int HealerPlayerId,
    string HealerName,
    int TargetPlayerId,
    string TargetName,
    Skill Skill,
    long Amount,
    DateTime Timestamp);
