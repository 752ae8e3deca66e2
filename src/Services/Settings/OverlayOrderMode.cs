namespace AionDpsMeter.Services.Services.Settings;

/// <summary>How the overlay orders its items (OverlaySettings.Order).</summary>
public enum OverlayOrderMode
{
    Default,
}
