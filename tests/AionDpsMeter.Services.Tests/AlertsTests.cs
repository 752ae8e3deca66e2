/*
 * Tests boss and event alerts from several sides. It covers parsing of lead times, the once-only
 * firing window of each lead and the choice of tone. It checks the exact WAV header and volume
 * scaling of the reminder sounds and the choice between the player's own boss reading and the
 * legion's. It also covers event activity ranges and name fallback by language. Noon is the fixed
 * clock for every timing check.
 */
using System.Buffers.Binary;
using AionDPS.Aion2;
using AionDpsMeter.Services.Aion2;
using AionDpsMeter.Services.Services.Sound;

namespace AionDpsMeter.Services.Tests;

public class AlertsTests
{
    static readonly DateTime Noon = new(2025, 1, 1, 12, 0, 0);

    [Theory]
    [InlineData("25,10,5,1,0", new[] { 25, 10, 5, 1, 0 })]
    [InlineData(" 5, x,-1,181,180,5,,", new[] { 180, 5 })]
    [InlineData(null, new int[0])]
    public void ParseLeads_keeps_valid_distinct_minutes_largest_first(string? text, int[] expected) =>
        Assert.Equal(expected, BossAlertSchedule.ParseLeads(text));

    [Fact]
    public void Due_fires_each_lead_once_in_its_thirty_second_window()
    {
        var schedule = new BossAlertSchedule();
        // Each target has leads of 10 and 0 minutes. The trailing 7 is carried through into the
        // BossAlert.
        AlertTarget At(DateTime at, string key = "jefe") => new(key, "Jefe", "Mapa", at, false, [10, 0], 7);

        // One second before the 10-minute mark nothing is due yet.
        Assert.Empty(schedule.Due([At(Noon)], Noon.AddMinutes(-10).AddSeconds(-1)));
        var alert = Assert.Single(schedule.Due([At(Noon)], Noon.AddMinutes(-10)));
        Assert.Equal(new BossAlert("jefe", "Jefe", "Mapa", Noon, 10, false, 7), alert);
        // Ten seconds into the window, the lead has already fired for this key and spawn, so
        // nothing repeats.
        Assert.Empty(schedule.Due([At(Noon)], Noon.AddMinutes(-10).AddSeconds(10)));
        // A spawn moved by less than two minutes is the same one.
        Assert.Empty(schedule.Due([At(Noon.AddMinutes(1))], Noon.AddMinutes(-9)));
        // A new key thirty seconds after the mark gets nothing, so the window ends before 30 s.
        Assert.Empty(schedule.Due([At(Noon, "otro")], Noon.AddMinutes(-10).AddSeconds(30)));

        Assert.Equal(0, Assert.Single(schedule.Due([At(Noon)], Noon)).LeadMinutes);
        // A spawn moved by five minutes counts as a new spawn, so its 10-minute lead fires again.
        Assert.Single(schedule.Due([At(Noon.AddMinutes(5))], Noon.AddMinutes(-5)));
    }

    [Theory]
    [InlineData(false, 0, ReminderTone.BossUp)]
    [InlineData(false, 5, ReminderTone.BossSoon)]
    [InlineData(true, 0, ReminderTone.ShugoStart)]
    [InlineData(true, 5, ReminderTone.ShugoSoon)]
    public void Tone_depends_on_event_and_zero_lead(bool isEvent, int lead, ReminderTone expected) =>
        Assert.Equal(expected, new BossAlert("k", "n", "p", Noon, lead, isEvent).Tone);

    [Theory]
    [InlineData(ReminderTone.ShugoSoon, 31311)]
    [InlineData(ReminderTone.ShugoStart, 53361)]
    [InlineData(ReminderTone.BossSoon, 41895)]
    [InlineData(ReminderTone.BossUp, 36603)]
    public void Wav_is_mono_16_bit_pcm_lasting_the_notes_plus_50_ms(ReminderTone tone, int frames)
    {
        // A volume of 150 is asked for, so the clamp to 100 applies.
        var wav = ReminderTones.Wav(tone, 150);
        var b = wav.AsSpan();
        // A 44-byte header followed by one 16-bit sample per frame.
        Assert.Equal(44 + frames * 2, wav.Length);
        Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(wav, 0, 4));
        Assert.Equal("WAVEfmt ", System.Text.Encoding.ASCII.GetString(wav, 8, 8));
        Assert.Equal("data", System.Text.Encoding.ASCII.GetString(wav, 36, 4));
        // RIFF size is length minus 8, the fmt chunk is 16 bytes, format 1 is PCM, and there is
        // one channel at 44100 Hz. The byte rate is 44100 × 2 = 88200, the block is 2 bytes of 16
        // bits, and the data size is frames × 2.
        Assert.Equal((wav.Length - 8, 16, 1, 1, 44100, 88200, 2, 16, frames * 2),
            (BinaryPrimitives.ReadInt32LittleEndian(b[4..]), BinaryPrimitives.ReadInt32LittleEndian(b[16..]),
             BinaryPrimitives.ReadInt16LittleEndian(b[20..]), BinaryPrimitives.ReadInt16LittleEndian(b[22..]),
             BinaryPrimitives.ReadInt32LittleEndian(b[24..]), BinaryPrimitives.ReadInt32LittleEndian(b[28..]),
             BinaryPrimitives.ReadInt16LittleEndian(b[32..]), BinaryPrimitives.ReadInt16LittleEndian(b[34..]),
             BinaryPrimitives.ReadInt32LittleEndian(b[40..])));

        short Peak(byte[] w) => Enumerable.Range(0, frames).Max(i => Math.Abs(BinaryPrimitives.ReadInt16LittleEndian(w.AsSpan(44 + i * 2))));
        // Volume is clamped to 100, whose loudest sample is 90 % of full scale.
        Assert.Equal(29490, Peak(wav));
        // Volume scales linearly: 50 gives half of 29490, 14745, and 0 gives silence.
        Assert.Equal(14745, Peak(ReminderTones.Wav(tone, 50)));
        Assert.Equal(0, Peak(ReminderTones.Wav(tone, 0)));
    }

    [Fact]
    public void Best_prefers_a_fresh_own_reading_then_the_legions()
    {
        var def = new FieldBossDefinition(5, "Jefe", "Mapa");
        const long now = 1_700_000_000;
        DateTime Local(long unix) => DateTimeOffset.FromUnixTimeSeconds(unix).LocalDateTime;
        FieldBossStatus Own(bool stale) => new(5, "Jefe", "Mapa", 1, true, null, Local(now), stale);
        LegionBoss Legion(string state, string status, long observedAgo) => new(5, state, now + 600, status, 3, now - observedAgo);

        // A fresh own reading wins even against a confirmed legion report.
        Assert.Equal((Own(false), "Tú"), FieldBossTimes.Best(def, Own(false), Legion("dead", "confirmed", 0), 1, Local(now)));
        Assert.Equal((Own(true), "Tú"), FieldBossTimes.Best(def, Own(true), null, 1, Local(now)));
        // With neither source, the result is a null status and an empty source label.
        Assert.Equal((null!, ""), FieldBossTimes.Best(def, null, null, 1, Local(now)));

        // A stale own reading loses to a confirmed legion report. The status is built from the
        // report: dead means not alive, with respawn at now + 600 and observed an hour ago, while
        // the 2 comes from the argument. The label carries the confirmation count 3.
        Assert.Equal((new FieldBossStatus(5, "Jefe", "Mapa", 2, false, Local(now + 600), Local(now - 3600), false), "Legión ✓3"),
            FieldBossTimes.Best(def, Own(true), Legion("dead", "confirmed", 3600), 2, Local(now)));
        // A disputed report seen seven hours ago still gives alive with no respawn time, but is
        // marked stale with a warning label.
        Assert.Equal((new FieldBossStatus(5, "Jefe", "Mapa", 2, true, null, Local(now - 7 * 3600), true), "Legión ⚠"),
            FieldBossTimes.Best(def, null, Legion("up", "disputed", 7 * 3600), 2, Local(now)));
        // An empty status gives the plain label.
        Assert.Equal("Legión", FieldBossTimes.Best(def, null, Legion("Up", "", 0), 2, Local(now)).Source);
    }

    [Fact]
    public void IsActiveAt_is_half_open_unless_the_event_is_always_on()
    {
        var ev = new ScheduledEvent("id", "k", "p", new Dictionary<string, string>(), []);
        var occurrence = new EventOccurrence(ev, Noon, Noon.AddHours(1));
        // Half-open: the start instant is active and the end instant is not.
        Assert.Equal([false, true, false], new[] { Noon.AddTicks(-1), Noon, Noon.AddHours(1) }.Select(occurrence.IsActiveAt));
        // Always ignores the range, even when start equals end.
        Assert.True(new EventOccurrence(ev with { Always = true }, Noon, Noon).IsActiveAt(Noon.AddDays(3)));
    }

    [Fact]
    public void Names_fall_back_to_english_then_to_the_id()
    {
        var names = new Dictionary<string, string> { ["es"] = "Hola", ["en"] = "Hello" };
        var ev = new ScheduledEvent("fiesta", "k", "p", names, []);
        // A missing language falls back to English, and with no names at all the id is used.
        Assert.Equal(("Hola", "Hello", "fiesta"), (ev.NameIn("es"), ev.NameIn("fr"), (ev with { Names = new Dictionary<string, string>() }).NameIn("es")));

        var pass = new TicketDef(12, "x", new Dictionary<string, string> { ["en"] = "Pass" }, 0, 0, false, false, "", 0, "", 0,
            DayOfWeek.Monday, new Dictionary<string, string> { ["es"] = "P" });
        // A short name missing in the language falls back to NameIn, as does a null ShortNames
        // map.
        Assert.Equal(("Pass", "P", "Pass", "Pass"), (pass.NameIn("es"), pass.ShortIn("es"), pass.ShortIn("de"), (pass with { ShortNames = null }).ShortIn("es")));
        // With no names, the ticket is shown as # plus its id.
        Assert.Equal("#12", (pass with { Names = new Dictionary<string, string>() }).NameIn("en"));
    }
}
