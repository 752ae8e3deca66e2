namespace AionDpsMeter.Services.Services.Session;

/// <summary>A metric’s current value compared against the player’s best fight.</summary>
public sealed record MetricDelta(string Label, double Now, double Best, bool IsPercent, double Impact)
{
    /// <summary>
    /// Positive means better than the best fight, negative worse; for example Now 1200 and Best
    /// 1500 give -300.
    /// </summary>
    public double Delta => Now - Best;
}

/// <summary>A single fight's total and active DPS.</summary>
public sealed record RecordRow(Guid SessionId, DateTime At, double Dps, double ActiveDps);

/// <summary>The two leaderboards — best total DPS and best active DPS.</summary>
public sealed record PersonalRecord(RecordRow? BestDps, RecordRow? BestActiveDps);
