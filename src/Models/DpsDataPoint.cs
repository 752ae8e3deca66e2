/*
 * Pairs a time offset with that second's damage and the cumulative DPS.
 */
namespace AionDpsMeter.Services.Models;

public record DpsDataPoint(double SecondOffset, long PerSecondDamage, double CumulativeDps);
