/*
 * A reminder fired at a given lead before a spawn or event; lead zero selects the start tone and
 * text, other leads the soon variants, and events use Shugo tones.
 */
namespace AionDpsMeter.Services.Aion2;

using AionDpsMeter.Services.Services.Sound;

public sealed record BossAlert(string Key, string Name, string Place, DateTime At,
    int LeadMinutes, bool IsEvent, int NpcId = 0)
{
    public ReminderTone Tone => IsEvent
        ? LeadMinutes == 0 ? ReminderTone.ShugoStart : ReminderTone.ShugoSoon
        : LeadMinutes == 0 ? ReminderTone.BossUp : ReminderTone.BossSoon;

    public string When => LeadMinutes == 0 ? (IsEvent ? "Ha comenzado" : "Disponible") : $"En {LeadMinutes} min";
}
