/*
 * Runs the site app from SiteStandIn inside this process and drives the clients against it over
 * loopback HTTP and HTTPS. Each token acts as its own account, "revocado" is configured as
 * rejected, and files placed in SiteFixture.Files are served. Clients expose LastSend, LastRun or
 * LastFetch tasks. Tests await these after triggering background work and before reading Status.
 */
using System.Buffers.Binary;
using System.ComponentModel;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AionDpsMeter.Core.Models;
using AionDpsMeter.Core.Services;
using AionDpsMeter.Services.Aion2;
using AionDpsMeter.Services.Models;
using AionDpsMeter.Services.Services.Entity;
using AionDpsMeter.Services.Services.Session;
using AionDpsMeter.Services.Services.Settings;
using AionDpsMeter.Services.Services.Update;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Logging.Abstractions;

namespace AionDpsMeter.Services.Tests;

/// <summary>The site stand-in (stubs/site) in this process, on free loopback ports, http and https.</summary>
public sealed class SiteFixture : IAsyncLifetime
{
    /// <summary>
    /// Files written here are served by the site through the --files option.
    /// </summary>
    public string Files { get; } = Directory.CreateTempSubdirectory().FullName;
    public string Http { get; private set; } = "";
    public string Https { get; private set; } = "";
    public string Api => Http + "/api/v1/";
    private WebApplication app = null!;

    public async Task InitializeAsync()
    {
        // Port 0 lets the system pick free ports, so the real URLs can only be read from app.Urls
        // after StartAsync.
        app = SiteStandIn.Create(["--urls", "http://127.0.0.1:0;https://127.0.0.1:0", "--files", Files, "--reject", "revocado",
            "--bosses", Path.Combine(AppContext.BaseDirectory, "assets", "aion2", "bosses", "field_bosses.json")]);
        await app.StartAsync();
        Http = app.Urls.First(u => u.StartsWith("http:"));
        Https = app.Urls.First(u => u.StartsWith("https:"));
    }

    public async Task DisposeAsync() => await app.DisposeAsync();

    /// <summary>Accepts the stand-in's self-signed certificate.</summary>
    public static HttpClientHandler Trusting() => new() { ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator };

    /// <summary>
    /// A fresh settings file on each call keeps device keys apart; the token chooses the account,
    /// and both boss sharing flags are on.
    /// </summary>
    public AppSettingsService Settings(string token = "")
    {
        var settings = new AppSettingsService(Path.Combine(Directory.CreateTempSubdirectory().FullName, "appsettings.user.json"));
        settings.FieldBossApiUrl = Api;
        settings.FieldBossApiToken = token;
        settings.ShareFieldBosses = settings.ShareBossLists = true;
        return settings;
    }
}

public class SiteTests(SiteFixture site) : IClassFixture<SiteFixture>
{
    [Fact]
    public void Settings_are_saved_on_every_set_and_loaded_at_start()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "appsettings.user.json");
        var settings = new AppSettingsService(path);
        var changes = 0;
        settings.SettingsChanged += (_, _) => changes++;
        settings.FieldBossApiUrl = "http://127.0.0.1:1/api/v1/";
        settings.SharePetSpawns = true;
        settings.TrackedFieldBossIds = "1201,1202";
        // One SettingsChanged per set, and each set is saved, since a new instance reads all three
        // back; the token defaults to empty.
        Assert.Equal(3, changes);
        var loaded = new AppSettingsService(path);
        Assert.Equal(("http://127.0.0.1:1/api/v1/", true, "1201,1202", ""),
            (loaded.FieldBossApiUrl, loaded.SharePetSpawns, loaded.TrackedFieldBossIds, loaded.FieldBossApiToken));
        File.WriteAllText(path, "{roto");
        // A malformed file loads as defaults.
        Assert.Equal("", new AppSettingsService(path).FieldBossApiUrl);
    }

    [Fact]
    public async Task Field_boss_list_from_the_game_reaches_the_board()
    {
        var (map, npc) = FirstMap();
        var settings = site.Settings("cuenta-jefes");
        var game = new TestPipeline();
        var monitor = game.Get<FieldBossMonitor>();
        using var reporter = new FieldBossReporter(monitor, settings, NullLogger<FieldBossReporter>.Instance);
        monitor.SetServerId(7);
        var next = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeMilliseconds();
        // The frame's first two bytes are dropped and the rest is fed under opcode 0x9101, so it
        // reaches the monitor that the reporter watches.
        game.Feed(TestPipeline.Frame(0x9101, Frame(map, next)[2..]));
        // Sending runs in the background, and awaiting LastSend lets the status settle; the first
        // send also stores a device key in the settings.
        await reporter.LastSend;
        Assert.Contains("Enviada ✓ (1 bosses) · fix #", reporter.Status);
        Assert.NotEmpty(settings.FieldBossDeviceKey);

        using var board = new LegionBoardClient(settings, NullLogger<LegionBoardClient>.Instance);
        await board.RefreshAsync(CancellationToken.None);
        var boss = board.Get(npc)!;
        // The board reads back the dead state, the respawn time in seconds (next / 1000), one
        // reporter and the reported status.
        Assert.Equal(("dead", next / 1000, 1, "reported"), (boss.State, boss.AtUnix, boss.Reporters, boss.Status));
    }

    [Fact]
    public async Task A_list_the_site_did_not_get_goes_out_on_the_retry()
    {
        // Loopback port 1 refuses the connection. The options lambda reads endpoint on every send,
        // so pointing it at the site later lets the retry succeed.
        var endpoint = "http://127.0.0.1:1/api/v1/";
        var monitor = new FieldBossMonitor();
        monitor.SetServerId(8);
        using var reporter = new FieldBossReporter(monitor, () => new FieldBossSharingOptions(true, endpoint, "cuenta-reintento"),
            NullLogger.Instance, new HttpClientHandler(), () => DateTime.UtcNow) { RetryDelay = TimeSpan.FromMilliseconds(300) };
        monitor.ProcessFrame(Frame(FirstMap().Map, DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeMilliseconds()), DateTime.UtcNow);
        await reporter.LastSend;
        Assert.EndsWith("El bot no está accesible; se vuelve a intentar.", reporter.Status);

        var retried = new TaskCompletionSource();
        // Subscribing after the first failure means the next StatusChanged is the retry; the wait
        // is capped at 10 s.
        reporter.StatusChanged += () => retried.TrySetResult();
        endpoint = site.Api;
        await retried.Task.WaitAsync(TimeSpan.FromSeconds(10));
        await reporter.LastSend;
        Assert.Contains("Enviada ✓ (1 bosses)", reporter.Status);
    }

    [Fact]
    public async Task Signed_report_is_refused_with_401_once_token_or_body_differ()
    {
        using var http = new HttpClient();
        // A POST to meter/device returns a new device key, which signs the body together with the
        // token.
        using var device = JsonDocument.Parse(await (await http.PostAsync(site.Api + "meter/device", null)).Content.ReadAsStringAsync());
        var key = device.RootElement.GetProperty("deviceKey").GetString()!;
        var body = Encoding.UTF8.GetBytes(FieldBossReporter.BuildReport(new(12, 8, DateTime.UtcNow, [new(1201, true, 0)])));
        HttpRequestMessage Signed() => HttpSigning.Sign(new(HttpMethod.Post, site.Api + "meter/bosses"), "prueba", "cuenta-a", key, body);
        // Two copies keep the original signature, one with a different bearer token and one with a
        // space added to the body; both must be refused.
        var otherToken = Signed();
        otherToken.Headers.Authorization = new("Bearer", "cuenta-b");
        var otherBody = Signed();
        otherBody.Content = new ByteArrayContent([.. body, (byte)' ']);

        Assert.Equal(HttpStatusCode.OK, (await http.SendAsync(Signed())).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.SendAsync(otherToken)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.SendAsync(otherBody)).StatusCode);
    }

    [Fact]
    public async Task Favourites_saved_on_one_meter_appear_on_the_other()
    {
        // The same token puts both meters on one account, while each keeps its own settings file.
        var (first, second) = (site.Settings("cuenta-favoritos"), site.Settings("cuenta-favoritos"));
        first.TrackedFieldBossIds = "1201,1202";
        using var one = new FavoriteBossSync(first, NullLogger<FavoriteBossSync>.Instance);
        using var other = new FavoriteBossSync(second, NullLogger<FavoriteBossSync>.Instance);
        // The first meter sends its list and the second pulls it; afterwards the change made on
        // the second is sent and pulled back by the first.
        await one.SyncAsync();
        await other.SyncAsync();
        Assert.Equal(("1201,1202", FavoriteBossSync.SyncedText), (second.TrackedFieldBossIds, other.Status));

        second.TrackedFieldBossIds = "1202";
        await other.SendLocalAsync();
        await one.SyncAsync();
        Assert.Equal("1202", first.TrackedFieldBossIds);
    }

    [Fact]
    public async Task Own_boss_damage_is_posted_and_the_party_rows_come_back()
    {
        var (map, npc) = FirstMap();
        // Builds one meter per character: local entity 1 on server 7 on the boss map, and mob 5000
        // carrying the boss's npc code. The mob takes a single hit of 1234 damage.
        FightDamageSharer Meter(string character, string token)
        {
            var monitor = new FieldBossMonitor();
            monitor.SetServerId(7);
            var entities = new EntityTracker(NullLogger<EntityTracker>.Instance);
            var sessions = new CombatSessionManager(entities, monitor, NullLogger<CombatSessionManager>.Instance);
            entities.SetSessionPlayerName(1, character, 0, "", true, 7);
            sessions.NoteLocalEntity(1);
            sessions.EnterMap(map);
            entities.UpdateValidatedTargetHealth(5000, 900, 1000);
            entities.GetTargetMob(5000)!.MobCode = npc;
            sessions.RegisterDamage(new PlayerDamage { SourceEntity = new(1), TargetEntity = new(5000), Skill = new Skill { Id = 11010000, ClassId = 11 },
                Damage = 1234, DateTime = DateTime.UtcNow });
            return new FightDamageSharer(sessions, entities, monitor, () => new FieldBossSharingOptions(true, site.Api, token), () => "",
                NullLogger.Instance, new HttpClientHandler(), () => DateTime.UtcNow, false);
        }
        using var one = Meter("Lyra", "cuenta-lyra");
        using var other = Meter("Tomo", "cuenta-tomo");
        // Alone on the boss, the first meter sees no peers; once the second has posted, its next
        // tick reports one.
        await one.TickAsync();
        Assert.EndsWith("ningún otro miembro con el meter en este jefe.", one.Status);
        await other.TickAsync();
        await one.TickAsync();
        Assert.EndsWith("Daño enviado; 1 compañero con el meter en este jefe.", one.Status);

        using var revoked = Meter("Kaisa", "revocado");
        await revoked.TickAsync();
        Assert.EndsWith("El bot ya no reconoce este meter: vuelve a vincularlo.", revoked.Status);
    }

    [Fact]
    public async Task Linked_meter_verifies_a_character_whose_sheet_rivals_then_read()
    {
        var settings = site.Settings();
        // The link flow: StartAsync returns a code, and fetching the approval page for that code
        // approves it, after which WaitForApprovalAsync returns true.
        var link = new MeterLinkClient(settings, new HttpClientHandler(), TimeSpan.FromMilliseconds(20));
        var code = await link.StartAsync();
        using (var browser = new HttpClient())
            (await browser.GetAsync(link.ApprovalPage(code))).EnsureSuccessStatusCode();
        Assert.True(await link.WaitForApprovalAsync(code, CancellationToken.None));
        Assert.True(link.IsLinked);

        var verified = await link.VerifyCharacterAsync("Lyra", 7, 12, 45, 150000);
        Assert.True(verified.Verified, verified.Message);
        // Verifying the same character again reports it as already verified. Another account
        // asking for the name in lower case is refused, so names match without case.
        Assert.StartsWith("Lyra ya estaba verificado", (await link.VerifyCharacterAsync("Lyra", 7, 12, 45, 150000)).Message);
        var other = new MeterLinkClient(site.Settings("cuenta-ajena"), new HttpClientHandler(), TimeSpan.Zero);
        Assert.StartsWith("Otra cuenta de Discord ya tiene verificado a lyra", (await other.VerifyCharacterAsync("lyra", 7, 0, 0, 0)).Message);

        using var rivals = new RivalLookup(site.Settings("cuenta-ajena"), NullLogger<RivalLookup>.Instance);
        // Find answers only from its cache and starts a lookup in the background, so the first
        // call is null and the call after LastRun returns the sheet.
        Assert.Null(rivals.Find("LYRA", 0, 7));
        await rivals.LastRun;
        var sheet = rivals.Find("LYRA", 0, 7)!;
        Assert.Equal(("Lyra", 7, 45, 150000L), (sheet.Name, sheet.Server, sheet.Level, sheet.CombatPower));
        rivals.Find("Nadie", 7);
        await rivals.LastRun;
        // A name the site does not know leaves no cache entry.
        Assert.Null(rivals.Cached("Nadie", 7));
    }

    [Fact]
    public async Task Shared_build_lands_on_a_page_of_the_site()
    {
        var sessions = new CombatSessionManager(new EntityTracker(NullLogger<EntityTracker>.Instance), new FieldBossMonitor(),
            NullLogger<CombatSessionManager>.Instance);
        sessions.SetCharacterSkills([new CharacterSkill(11010000, 10, 1)]);
        var token = "cuenta-build";
        // The token lambda reads the local variable, so changing it later makes the next share use
        // the rejected token.
        using var sharer = new BuildSharer(sessions, () => (site.Api, token), new HttpClientHandler(), () => DateTime.UtcNow);
        var shared = await sharer.ShareAsync(new BuildCharacter("Lyra", 7, 45, 3000, 150000), null!);
        Assert.True(shared.Ok, shared.Message);
        using (var browser = new HttpClient())
            Assert.Contains("\"name\":\"Lyra\"", await browser.GetStringAsync(shared.Page));

        token = "revocado";
        Assert.Equal("El bot ya no reconoce este meter: vuelve a vincularlo.",
            (await sharer.ShareAsync(new BuildCharacter("Lyra", 7, 45, 3000, 150000), null!)).Message);
    }

    [Fact]
    public async Task Legion_roster_from_the_game_links_the_legion_of_a_verified_leader()
    {
        var tracker = new LegionTracker();
        Assert.True(LegionPackets.TryReadInfo([2, 9, .. Text("Alba"), .. Text("Kaisa")], out var name, out var leader));
        Assert.True(LegionPackets.TryReadRoster(Roster(9, ("Kaisa", 0), ("Tomo", 2)), out var server, out var members));
        // The info is set first, so each SetRoster inside Send completes the snapshot and triggers
        // a report.
        tracker.SetInfo(name, leader);

        // Each round uses a new reporter, waits for its send, and disposes it before the next
        // round.
        async Task<LegionReporter> Send(string token)
        {
            var reporter = new LegionReporter(tracker, site.Settings(token), NullLogger<LegionReporter>.Instance);
            tracker.SetRoster(server, members);
            await reporter.LastSend;
            reporter.Dispose();
            return reporter;
        }
        // Until the leader's character is verified on the account, the list is accepted but the
        // legion is not linked. After verification the next send links it, and a later send
        // reports it as already linked.
        Assert.StartsWith("Lista enviada. Solo el líder", (await Send("cuenta-legion")).LinkStatus);
        await new MeterLinkClient(site.Settings("cuenta-legion"), new HttpClientHandler(), TimeSpan.Zero).VerifyCharacterAsync("Kaisa", 9, 0, 0, 0);
        var linked = await Send("cuenta-legion");
        Assert.StartsWith("Tu legión se ha vinculado", linked.LinkStatus);
        Assert.EndsWith("Lista de Alba enviada a la Web (2 miembros).", linked.Status);
        Assert.Equal("Lista enviada · tu legión ya está vinculada.", (await Send("cuenta-legion")).LinkStatus);
    }

    [Fact]
    public async Task Rejected_token_gets_each_clients_own_message()
    {
        var verify = await new MeterLinkClient(site.Settings("revocado"), new HttpClientHandler(), TimeSpan.Zero).VerifyCharacterAsync("Lyra", 7, 0, 0, 0);
        Assert.StartsWith("Pridetix ya no reconoce este meter.", verify.Message);

        var monitor = new FieldBossMonitor();
        monitor.SetServerId(7);
        using var reporter = new FieldBossReporter(monitor, site.Settings("revocado"), NullLogger<FieldBossReporter>.Instance);
        monitor.ProcessFrame(Frame(FirstMap().Map, DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeMilliseconds()), DateTime.UtcNow);
        await reporter.LastSend;
        Assert.EndsWith("no enviada: el bot ha rechazado la firma (guarda el token de nuevo).", reporter.Status);

        var tracker = new LegionTracker();
        using var legion = new LegionReporter(tracker, site.Settings("revocado"), NullLogger<LegionReporter>.Instance);
        tracker.SetInfo("Alba", "Kaisa");
        tracker.SetRoster(9, [new LegionMember("Kaisa", 45, LegionRank.Leader, 3000, 150000)]);
        await legion.LastSend;
        Assert.EndsWith("el Web ha rechazado el token del meter: úsa /meter vincular de nuevo.", legion.Status);
    }

    [Fact]
    public async Task Game_data_update_and_portraits_come_from_the_sites_files()
    {
        var pack = Directory.CreateDirectory(Path.Combine(site.Files, "datos", "20250101", "mapas")).Parent!.FullName;
        File.WriteAllText(Path.Combine(site.Files, "datos", "actual.json"), """{"version":"20250101"}""");
        File.WriteAllText(Path.Combine(pack, "datos.json"), """{"version":"20250101","worlds":{},"pets":[],"npcs":{}}""");
        File.WriteAllBytes(Path.Combine(pack, "mapas", "1.webp"), [.. "RIFF"u8, 4, 0, 0, 0, .. "WEBP"u8]);
        using var data = new GameDataService(Directory.CreateTempSubdirectory().FullName, new Uri(site.Https + "/datos/"),
            SiteFixture.Trusting(), null, () => DateTime.UtcNow);
        Assert.True(await data.CheckAsync());
        // ImageUrl stays null until the background fetch that CheckAsync started has finished.
        Assert.Null(data.ImageUrl("mapas/1.webp"));
        await data.LastFetch;
        Assert.Equal("https://datos-juego.example/20250101/mapas/1.webp", data.ImageUrl("mapas/1.webp"));

        var zip = Path.Combine(site.Files, "meter-1.2.0.zip");
        // The update zip holds a single empty entry named after the executable.
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            archive.CreateEntry(UpdateCheckerService.ExeName);
        var bytes = File.ReadAllBytes(zip);
        void Publish(string sha) => File.WriteAllText(Path.Combine(site.Files, "latest.json"), JsonSerializer.Serialize(new { version = "1.2.0",
            date = "2025-01-01", url = site.Https + "/meter-1.2.0.zip", sha256 = sha, size = bytes.Length }));
        // The app folder holds Updater/actualizar.ps1, which the install later places in the work
        // folder.
        var appDir = Directory.CreateDirectory(Path.Combine(Directory.CreateTempSubdirectory().FullName, "Updater")).Parent!.FullName;
        File.WriteAllText(Path.Combine(appDir, "Updater", "actualizar.ps1"), "# vacío");
        using var updates = new UpdateCheckerService(null, SiteFixture.Trusting(), appDir, new Version(1, 1, 0), new Uri(site.Https + "/latest.json"));
        // A zip that is not the published one is refused before anything is extracted.
        Publish(new string('0', 64));
        // A hash that differs from the zip's SHA-256 still reports a newer version, but
        // InstallAsync throws and no staging folder is created.
        Assert.Equal(UpdateCheckOutcome.Newer, await updates.CheckNowAsync());
        await Assert.ThrowsAsync<InvalidDataException>(updates.InstallAsync);
        Assert.False(Directory.Exists(Path.Combine(appDir, UpdateCheckerService.WorkFolder, "staging")));
        // With the matching hash, the install extracts to staging and copies the script before
        // starting PowerShell.
        Publish(Convert.ToHexStringLower(SHA256.HashData(bytes)));
        Assert.Equal(UpdateCheckOutcome.Newer, await updates.CheckNowAsync());
        // The PowerShell that takes over exists only on Windows; everything before it has run.
        try { await updates.InstallAsync(); } catch (Win32Exception) when (!OperatingSystem.IsWindows()) { }
        Assert.True(File.Exists(Path.Combine(appDir, UpdateCheckerService.WorkFolder, "staging", UpdateCheckerService.ExeName)));
        Assert.True(File.Exists(Path.Combine(appDir, UpdateCheckerService.WorkFolder, "actualizar.ps1")));

        // The four bytes 0x89 'P' 'N' 'G' are "iVBORw==" in base64, which Get returns as a data
        // URL once LastRun completes.
        File.WriteAllBytes(Path.Combine(site.Files, "lyra.png"), [0x89, .. "PNG"u8]);
        using var portraits = new PortraitCache(Directory.CreateTempSubdirectory().FullName, SiteFixture.Trusting(), () => DateTime.UtcNow);
        portraits.Update("Lyra", 7, site.Https + "/lyra.png");
        await portraits.LastRun;
        Assert.Equal("data:image/png;base64,iVBORw==", portraits.Get("Lyra", 7));
    }

    /// <summary>The first map of field_bosses.json with an id, and its first boss.</summary>
    private static (int Map, int Npc) FirstMap()
    {
        // Maps with id 0 are skipped by the First call below.
        using var file = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "assets", "aion2", "bosses", "field_bosses.json")));
        var map = file.RootElement.GetProperty("maps").EnumerateArray().First(m => m.GetProperty("id").GetInt32() > 0);
        return (map.GetProperty("id").GetInt32(), map.GetProperty("bosses")[0].GetProperty("npc").GetInt32());
    }

    /// <summary>A field boss list of one map: slot 1 dead until <paramref name="nextMs"/>.</summary>
    private static byte[] Frame(int map, long nextMs)
    {
        // Header bytes, the map id as Int32, a slot count of 1 and an alive flag of 0, followed by
        // the varint of map × 100 + 1 and the Int64 time.
        List<byte> frame = [1, 145, 0, 0, .. BitConverter.GetBytes(map), 1, 0];
        // Emits seven bits per byte, setting 0x80 while more remain; for map 3001 the value 300101
        // takes three bytes.
        for (var v = map * 100 + 1; v > 0; v >>= 7)
            frame.Add((byte)(v >= 0x80 ? v & 0x7f | 0x80 : v));
        return [.. frame, .. BitConverter.GetBytes(nextMs)];
    }

    private static byte[] Text(string text) => [(byte)Encoding.UTF8.GetByteCount(text), .. Encoding.UTF8.GetBytes(text)];

    /// <summary>A legion roster body: level 45, online an hour ago, item level 3000, power 150000.</summary>
    private static byte[] Roster(int server, params (string Name, byte Rank)[] members)
    {
        // Each member is a 20-byte block with the server as a UInt16 at 14, then the name, then
        // level 45 as four bytes and the rank. A 25-byte tail follows, with the time at 0, the
        // item level at 12 and the power at 16.
        List<byte> body = [0, 0, (byte)members.Length, 0];
        foreach (var (name, rank) in members)
        {
            var block = new byte[20];
            BinaryPrimitives.WriteUInt16LittleEndian(block.AsSpan(14), (ushort)server);
            var tail = new byte[25];
            BinaryPrimitives.WriteInt64LittleEndian(tail, DateTimeOffset.UtcNow.AddHours(-1).ToUnixTimeMilliseconds());
            BinaryPrimitives.WriteUInt32LittleEndian(tail.AsSpan(12), 3000);
            BinaryPrimitives.WriteInt64LittleEndian(tail.AsSpan(16), 150000);
            body.AddRange([.. block, .. Text(name), 45, 0, 0, 0, rank, .. tail]);
        }
        return [.. body];
    }
}
