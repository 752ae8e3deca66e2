namespace AionDpsMeter.Core.Services;

/// <summary>Where an update install stands.</summary>
public enum UpdateStage
{
    Idle,
    Checking,
}

/// <summary>The answer to a manual update check.</summary>
public enum UpdateCheckOutcome
{
    Failed,
    Newer,
    UpToDate,
}
