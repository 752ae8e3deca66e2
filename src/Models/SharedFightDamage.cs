/*
 * Records one character's damage, hit and crit totals for a fight, with Unix-time fight start and
 * observation stamps.
 */
namespace AionDpsMeter.Services.Models;

public sealed record SharedFightDamage(
    string Character,
    int ClassId,
    long Damage,
    int Hits,
    int Crits,
    long FightStartUnix,
    long ObservedAtUnix,
    bool Ended)
{
    /// <summary>
    /// Floored at one, so per-second rates stay finite when observation equals fight start.
    /// </summary>
    public double Seconds => Math.Max(1, ObservedAtUnix - FightStartUnix);
}
