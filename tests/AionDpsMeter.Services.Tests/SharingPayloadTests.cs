/*
 * Tests the parts of the sharing clients that need no network. These are BuildSharer's build JSON,
 * series downsampling, icon names and reply parsing. They also cover FieldBossReporter's report
 * and merge, and MeterLinkClient's verification texts and suggestions address.
 */
using System.Text.Json;
using AionDpsMeter.Services.Aion2;
using AionDpsMeter.Services.Models;
using AionDpsMeter.Services.Services.Settings;

namespace AionDpsMeter.Services.Tests;

public class SharingPayloadTests
{
    private static readonly DateTime Now = new(2026, 3, 1, 10, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void BuildPayload_keeps_class_skills_their_specs_and_the_bar()
    {
        // Skill 12020000, given at level 120, is reported at 99.
        var skills = new List<CharacterSkill> { new(12010000, 5, 10), new(12010000, 7, 10), new(12020000, 120, 1), new(900, 1, 1) };
        var specs = new List<SkillSpecialization> { new(12010000, [1, 9, 2, 3, 4, 5]) };
        // The chain [12020000, 5] loses 5 because it is not a class skill.
        var bar = new List<SkillBarSlot> { new(0, 12010000, [12020000, 5], 0), new(0, 12020000, [], 0), new(1, 0, [], 777), new(30, 12010000, [], 0), new(2, 900, [], 0) };
        var stats = PlayerStatSnapshot.Create(new PlayerCharacterStats(new() { [19] = 1500, [9999] = 3 }), Now);
        // The name is trimmed, and a null fight goes out as JSON null.
        var json = BuildSharer.BuildPayload(new BuildCharacter(" Ana ", 1001, 45, 3000, 99_000), skills, specs, bar, stats, null!, Now);

        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        Assert.Equal(12, root.GetProperty("character").GetProperty("classId").GetInt32());
        Assert.Equal("Ana", root.GetProperty("character").GetProperty("name").GetString());
        var first = root.GetProperty("skills")[0];
        Assert.Equal(2, root.GetProperty("skills").GetArrayLength()); // 900 is no class skill
        Assert.Equal(7, first.GetProperty("level").GetInt32()); // the highest level of a repeated id
        Assert.Equal([1, 5, 2, 3, 4], first.GetProperty("specs").EnumerateArray().Select(e => e.GetInt32()));
        Assert.Equal(99, root.GetProperty("skills")[1].GetProperty("level").GetInt32());
        var slots = root.GetProperty("bar").EnumerateArray().ToList();
        Assert.Equal(2, slots.Count); // a repeated slot, a slot past 23 and a non-class skill are dropped
        Assert.Equal([12020000], slots[0].GetProperty("chain").EnumerateArray().Select(e => e.GetInt32()));
        Assert.Equal(777, slots[1].GetProperty("item").GetInt32());
        var line = Assert.Single(root.GetProperty("stats").EnumerateArray()); // "Otros" is not sent
        Assert.Equal(1500, line.GetProperty("value").GetInt32());
        Assert.Equal(JsonValueKind.Null, root.GetProperty("fight").ValueKind);
    }

    [Fact]
    public void Downsample_averages_windows_and_leaves_short_series()
    {
        // A series no longer than the target comes back unchanged. Six values into three windows
        // of two average to 1, 3 and 5, and five into two give (1+3)/2 = 2 and (4+8+9)/3 = 7.
        Assert.Equal([1L, 2], BuildSharer.Downsample([1, 2], 5));
        Assert.Equal([1L, 3, 5], BuildSharer.Downsample([1, 1, 3, 3, 5, 5], 3));
        Assert.Equal([2L, 7], BuildSharer.Downsample([1, 3, 4, 8, 9], 2)); // windows of 2 and 3 seconds
    }

    [Theory]
    [InlineData("iconos/skill_a1.png?v=2", "skill_a1")]
    [InlineData("a.b.png", null)]
    [InlineData("ñandú.png", null)]
    [InlineData(" ", null)]
    public void IconName_keeps_plain_ascii_names(string icon, string? expected) =>
        Assert.Equal(expected, BuildSharer.IconName(icon));

    [Fact]
    public void ReadPage_and_ErrorReason_read_the_site_answers()
    {
        var endpoint = new Uri("https://site.example.test/api/v1/meter/builds");
        // ReadPage accepts only an https address on the endpoint's host, compared without case;
        // another host, plain http or no url give null. ErrorReason joins error and field as
        // "error (field)" and returns an empty string for a body that is not JSON.
        Assert.Equal(new Uri("https://SITE.example.test/b/1"), BuildSharer.ReadPage("""{"url":"https://SITE.example.test/b/1"}""", endpoint));
        Assert.Null(BuildSharer.ReadPage("""{"url":"https://evil.example.test/b/1"}""", endpoint));
        Assert.Null(BuildSharer.ReadPage("""{"url":"http://site.example.test/b/1"}""", endpoint));
        Assert.Null(BuildSharer.ReadPage("{}", endpoint));
        Assert.Equal("invalid (name)", BuildSharer.ErrorReason("""{"error":"invalid","field":"name"}"""));
        Assert.Equal(string.Empty, BuildSharer.ErrorReason("<html>"));
    }

    [Fact]
    public void FieldBossReport_states_each_boss_and_Merge_replaces_by_npc()
    {
        var frame = new FieldBossFrame(7, 1001, Now, [new FieldBossReading(1, true, 1999), new FieldBossReading(2, false, 0)]);
        using var doc = JsonDocument.Parse(FieldBossReporter.BuildReport(frame));
        var bosses = doc.RootElement.GetProperty("bosses");
        Assert.Equal(new DateTimeOffset(Now).ToUnixTimeSeconds(), doc.RootElement.GetProperty("observedAt").GetInt64());
        // upSince is in whole seconds, so 1999 ms becomes 1.
        Assert.Equal(("up", 1L), (bosses[0].GetProperty("state").GetString(), bosses[0].GetProperty("upSince").GetInt64()));
        Assert.Equal(JsonValueKind.Null, bosses[1].GetProperty("nextSpawn").ValueKind); // no time: null, not 1970

        var held = frame with { Bosses = [new FieldBossReading(1, true, 5), new FieldBossReading(3, false, 9)] };
        // Merge takes the map id of the new frame and updates held readings by npc id in held
        // order. It then appends npc ids found only in the new frame: held [1, 3] with new [1, 2]
        // gives 1 with the new time, then 3, then 2.
        var merged = FieldBossReporter.Merge(held, frame with { MapId = 8 });
        Assert.Equal(8, merged.MapId);
        Assert.Equal([(1, 1999L), (3, 9L), (2, 0L)], merged.Bosses.Select(b => (b.NpcId, b.TimeMs)));
    }

    [Fact]
    public void MeterLink_maps_verification_answers_and_builds_the_suggestions_page()
    {
        // Status 200 with ok is verified and a 500 is not. A 404 message names the character, and
        // not_added reads differently from other codes.
        Assert.True(MeterLinkClient.VerificationMessage(200, "ok", null, "Ana").Verified);
        Assert.Contains("Ana", MeterLinkClient.VerificationMessage(404, null, "not_added", "Ana").Message);
        Assert.NotEqual(MeterLinkClient.VerificationMessage(404, "not_added", null, "Ana").Message,
            MeterLinkClient.VerificationMessage(404, "other", null, "Ana").Message);
        Assert.False(MeterLinkClient.VerificationMessage(500, null, null, "Ana").Verified);

        var settings = new AppSettingsService(Path.Combine(Directory.CreateTempSubdirectory().FullName, "s.json"))
            { FieldBossApiUrl = "https://site.example.test/api/v1/" };
        var client = new MeterLinkClient(settings);
        // Names lose any "|", and blank names and case-insensitive repeats are dropped, keeping
        // the first. "~" is stripped from the second value and an empty one is left off. Pairs
        // join with "|", and name and value with "~". The page sits at the site root, outside the
        // api path, and an empty list gives null.
        var page = client.CharacterSuggestionsPage([("Ana|x", "Uno~"), ("ana|x", "Dos"), (" ", "Tres"), ("Bea", "")]);
        Assert.Equal("https://site.example.test/cuenta?pjs=Anax~Uno|Bea", Uri.UnescapeDataString(page!.AbsoluteUri));
        Assert.Null(client.CharacterSuggestionsPage([]));
        settings.FieldBossApiUrl = "http://site.example.test/"; // plain http only towards loopback
        Assert.Null(client.CharacterSuggestionsPage([("Ana", "")]));
    }
}
