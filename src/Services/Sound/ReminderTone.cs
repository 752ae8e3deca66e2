namespace AionDpsMeter.Services.Services.Sound;

/// <summary>The built-in reminder chimes (ReminderTones.Wav renders each one).</summary>
public enum ReminderTone
{
    ShugoSoon,
    ShugoStart,
    BossSoon,
    BossUp,
}
