/*
 * Converts between local time and the game server's fixed UTC+9 clock through two replaceable
 * delegates. UseDatesAsServerTimes swaps both for identity functions, and Reset restores the
 * offset-based pair.
 */
using System;

namespace AionDPS.Aion2;

// Los logs de Aion2 llevan hora del servidor; UTC+9 fijo.
public static class ServerTime
{
    // Las fechas ya vienen en hora del servidor: pasan tal cual.
    public static void UseDatesAsServerTimes()
    {
        FromLocal = local => local;
        ToLocal = t => t;
    }

    public static void Reset()
    {
        FromLocal = local => local.ToUniversalTime() + Offset;
        // The value is marked UTC before ToLocalTime, so that server 18:00 minus 9 hours is read
        // as 09:00 UTC and not as local time.
        ToLocal = server => DateTime.SpecifyKind(server - Offset, DateTimeKind.Utc).ToLocalTime();
    }

    public static Func<DateTime, DateTime> FromLocal { get; set; } = local => local.ToUniversalTime() + Offset;
    public static Func<DateTime, DateTime> ToLocal { get; set; } = server => DateTime.SpecifyKind(server - Offset, DateTimeKind.Utc).ToLocalTime();

    public static readonly TimeSpan Offset = TimeSpan.FromHours(9);
}
