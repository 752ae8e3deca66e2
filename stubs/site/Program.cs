// Stand-in for the community site that the meter's web clients talk to, for development and tests.
// Not the real site: it keeps everything in memory, but does the real work of every call the
// clients make (device keys, signed field boss reports and the board built from them, the boss
// catalog, builds, favourites, fight damage, legion rosters, account linking, character
// verification, rival sheets, spawn cells) and serves a folder's files.
//   dotnet run --project stubs/site -- --urls "http://127.0.0.1:5080;https://127.0.0.1:5443"
//     --bosses src/assets/aion2/bosses/field_bosses.json --files <folder> [--reject token1,token2]
// Any non-empty token is an account; the tokens given to --reject are refused as unknown.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.FileProviders;

await SiteStandIn.Create(args).RunAsync();

public static class SiteStandIn
{
    sealed record Report(string Device, int Server, int Npc, string State, long? At, long ObservedAt);
    sealed record Favorites(List<int> Bosses, long UpdatedAt);
    sealed record Row(int Server, int Map, int BossEntity, int Npc, string Character, int ClassId, long Damage,
        int Hits, int Crits, long FightStart, long ObservedAt, bool Ended);
    sealed record Link(string Code, DateTime Expires, string? Token);
    sealed record Sheet(string Name, int Server, string ServerName, string ClassName, int? Level, long? CombatPower,
        int? ItemLevel, string? Legion, string? Image, DateTimeOffset? UpdatedAt, string? Url);

    /// <summary>The site, built and not started; --urls, --bosses, --files and --reject as above.</summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        // A self-signed certificate for https on loopback, made at every start.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        var certificate = X509CertificateLoader.LoadPkcs12(request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1),
            DateTimeOffset.UtcNow.AddYears(1)).Export(X509ContentType.Pfx), null);
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate));
        var app = builder.Build();

        var rejected = (app.Configuration["reject"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet();
        var gate = new object();
        var devices = new HashSet<string>();
        var reports = new List<Report>();
        var favorites = new Dictionary<string, Favorites>();
        var builds = new List<string>();
        var rows = new List<Row>();
        var links = new Dictionary<string, Link>();
        var verified = new Dictionary<(string, int), string>();
        var legions = new Dictionary<(int, string), string>();
        var seen = new Dictionary<(string, int), Sheet>();
        var spawns = new Dictionary<(int Map, int Npc, int X, int Y), int>();

        string? Token(HttpRequest r) => r.Headers.Authorization.ToString() is var a && a.StartsWith("Bearer ") ? a[7..].Trim() : null;
        bool Known(string? token) => !string.IsNullOrWhiteSpace(token) && !rejected.Contains(token);
        async Task<JsonNode> Json(HttpRequest r) => (await JsonNode.ParseAsync(r.Body))!;
        // What the site has seen of a character, for the rival sheets; callers hold the gate.
        void See(string name, int server, Func<Sheet, Sheet> change)
        {
            var id = (name.Trim().ToLowerInvariant(), server);
            seen[id] = change(seen.GetValueOrDefault(id) ?? new(name.Trim(), server, $"Servidor {server}", "", null, null, null, null, null, null, null))
                with { UpdatedAt = DateTimeOffset.UtcNow };
        }

        app.MapPost("/api/v1/meter/device", () =>
        {
            var device = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
            lock (gate) devices.Add(device);
            return Results.Json(new { deviceKey = device });
        });

        // A report counts only with a known token, a device key handed out here, a time within five
        // minutes and an HMAC-SHA256 keyed with the token over "time\n" and the body.
        app.MapPost("/api/v1/meter/bosses", async (HttpRequest r) =>
        {
            using var buffer = new MemoryStream();
            await r.Body.CopyToAsync(buffer);
            var body = buffer.ToArray();
            var token = Token(r);
            var device = r.Headers["X-Device-Key"].ToString();
            var time = r.Headers["X-Timestamp"].ToString();
            var signature = HMACSHA256.HashData(Encoding.UTF8.GetBytes(token ?? ""), Encoding.UTF8.GetBytes(time + "\n").Concat(body).ToArray());
            var fresh = long.TryParse(time, out var at) && Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - at) < 300;
            lock (gate)
                if (!Known(token) || !devices.Contains(device) || !fresh || !CryptographicOperations.FixedTimeEquals(
                        Encoding.ASCII.GetBytes(Convert.ToHexStringLower(signature)), Encoding.ASCII.GetBytes(r.Headers["X-Signature"].ToString())))
                    return Results.Unauthorized();
            var report = JsonNode.Parse(body)!;
            lock (gate)
            {
                foreach (var boss in report["bosses"]!.AsArray())
                    reports.Add(new(device, (int)report["server"]!, (int)boss!["npc"]!, (string)boss["state"]!,
                        (long?)(boss["upSince"] ?? boss["nextSpawn"]), (long)report["observedAt"]!));
                return Results.Json(new { fixId = reports.Count });
            }
        });

        // Each boss as its newest report says, for the given server or the last one reported;
        // confirmed when two devices agree on it, disputed when a device's last report differs.
        app.MapGet("/api/v1/world-bosses", (int? server) =>
        {
            lock (gate)
            {
                var on = server ?? reports.LastOrDefault()?.Server ?? 0;
                var bosses = reports.Where(x => x.Server == on).GroupBy(x => x.Npc).Select(npc =>
                {
                    var latest = npc.GroupBy(x => x.Device).Select(d => d.MaxBy(x => x.ObservedAt)!).ToList();
                    var last = latest.MaxBy(x => x.ObservedAt)!;
                    var agree = latest.Count(x => x.State == last.State && x.At == last.At);
                    return new { npc = npc.Key, state = last.State, atUnix = last.At, reporters = agree, observedAtUnix = last.ObservedAt,
                        status = agree >= 2 ? "confirmed" : agree < latest.Count ? "disputed" : "reported" };
                }).ToList();
                return Results.Json(new { serverId = on, bosses });
            }
        });

        app.MapGet("/api/v1/catalog", () =>
        {
            static string Name(JsonElement e) => e.GetProperty("names") is var n && n.TryGetProperty("es", out var es) ? es.GetString()!
                : n.TryGetProperty("en", out var en) ? en.GetString()! : "";
            using var file = JsonDocument.Parse(File.ReadAllText(app.Configuration["bosses"]!));
            var bosses = file.RootElement.GetProperty("maps").EnumerateArray().SelectMany(map => map.GetProperty("bosses").EnumerateArray()
                .Select(boss => new { npc = boss.GetProperty("npc").GetInt32(), name = Name(boss), map = Name(map), mapKey = map.GetProperty("key").GetString() }))
                .ToList();
            return Results.Json(new { bosses });
        });

        // A build is kept and answered with its page; a token is optional, a rejected one is not.
        app.MapPost("/api/v1/meter/builds", async (HttpRequest r) =>
        {
            if (Token(r) is { } token && !Known(token)) return Results.Unauthorized();
            var build = await Json(r);
            var character = build["character"];
            if (((string?)character?["name"])?.Trim() is not { Length: > 0 } name)
                return Results.BadRequest(new { error = "la build no tiene nombre", field = "character.name" });
            lock (gate)
            {
                builds.Add(build.ToJsonString());
                See(name, (int?)character!["serverId"] ?? 0, s => s with { ClassName = $"Clase {(int?)character["classId"]}", Level = (int?)character["level"],
                    ItemLevel = (int?)character["itemLevel"], CombatPower = (long?)character["combatPower"] });
                return Results.Json(new { url = $"{r.Scheme}://{r.Host}/builds/{builds.Count}" });
            }
        });
        app.MapGet("/builds/{id:int}", (int id) =>
        {
            lock (gate) return id >= 1 && id <= builds.Count ? Results.Content(builds[id - 1], "application/json") : Results.NotFound();
        });

        app.MapGet("/api/v1/meter/favorites", (HttpRequest r) =>
        {
            if (Token(r) is not { } token || !Known(token)) return Results.Unauthorized();
            lock (gate) return Results.Json(favorites.GetValueOrDefault(token) ?? new([], 0));
        });
        app.MapPut("/api/v1/meter/favorites", async (HttpRequest r) =>
        {
            if (Token(r) is not { } token || !Known(token)) return Results.Unauthorized();
            var ids = (await Json(r))["bosses"]!.AsArray().Select(id => (int)id!).Where(id => id > 0).Distinct().Order().Take(100).ToList();
            // updatedAt only moves forward, so a meter can tell a newer change by it.
            lock (gate)
                return Results.Json(favorites[token] = new(ids,
                    Math.Max(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), (favorites.GetValueOrDefault(token)?.UpdatedAt ?? 0) + 1)));
        });

        // One row per character and boss fight (same server, map, boss entity and npc, started within
        // ten minutes); the answer is the other characters' rows of that fight.
        app.MapPost("/api/v1/fight-damage", async (HttpRequest r) =>
        {
            if (!Known(Token(r))) return Results.Unauthorized();
            var f = await Json(r);
            var row = new Row((int)f["server"]!, (int)f["map"]!, (int)f["bossEntity"]!, (int)f["npc"]!, ((string)f["character"]!).Trim(),
                (int)f["classId"]!, (long)f["damage"]!, (int)f["hits"]!, (int)f["crits"]!, (long)f["fightStart"]!, (long)f["observedAt"]!, (bool)f["ended"]!);
            bool Fight(Row x) => (x.Server, x.Map, x.BossEntity, x.Npc) == (row.Server, row.Map, row.BossEntity, row.Npc)
                && Math.Abs(x.FightStart - row.FightStart) < 600;
            bool Mine(Row x) => string.Equals(x.Character, row.Character, StringComparison.OrdinalIgnoreCase);
            lock (gate)
            {
                rows.RemoveAll(x => Fight(x) && Mine(x));
                rows.Add(row);
                See(row.Character, row.Server, s => s with { ClassName = $"Clase {row.ClassId}" });
                return Results.Json(new { party = rows.Where(x => Fight(x) && !Mine(x)).ToList() });
            }
        });

        // The legion is linked to the account whose verified character leads it or is an officer.
        app.MapPost("/api/v1/legion/roster", async (HttpRequest r) =>
        {
            if (Token(r) is not { } token || !Known(token)) return Results.Unauthorized();
            var roster = await Json(r);
            var server = (int)roster["server"]!;
            var name = (string)roster["legion"]!;
            var members = roster["members"]!.AsArray().Select(m => m!).ToList();
            lock (gate)
            {
                foreach (var m in members)
                    See((string)m["name"]!, server, s => s with { Level = (int?)m["level"], ItemLevel = (int?)m["itemLevel"],
                        CombatPower = (long?)m["combatPower"], Legion = name });
                var legion = (server, name.ToLowerInvariant());
                var outcome = legions.TryGetValue(legion, out var owner) ? owner == token ? "already" : "name_taken"
                    : members.Any(m => (string?)m["rank"] is "lider" or "oficial"
                        && verified.GetValueOrDefault((((string)m["name"]!).Trim().ToLowerInvariant(), server)) == token) ? "linked" : "not_leader";
                if (outcome == "linked") legions[legion] = token;
                return Results.Json(new { legion = outcome, members = members.Count });
            }
        });

        app.MapPost("/api/v1/link/start", () =>
        {
            var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(3));
            var poll = Guid.NewGuid().ToString("N");
            lock (gate) links[poll] = new(code, DateTime.UtcNow.AddMinutes(10), null);
            return Results.Json(new { code, pollId = poll, expiresInSeconds = 600, command = "/meter vincular " + code });
        });
        // The owner opening the approval page approves the code: the link gets a new account token.
        app.MapGet("/cuenta", (string? codigo) =>
        {
            lock (gate)
            {
                var (poll, link) = links.FirstOrDefault(l => l.Value.Code == codigo && l.Value.Expires > DateTime.UtcNow && l.Value.Token is null);
                if (poll is null) return Results.NotFound("Código desconocido o caducado.");
                links[poll] = link with { Token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24)) };
                return Results.Content("<p>Meter vinculado. Ya puedes volver al meter.</p>", "text/html; charset=utf-8");
            }
        });
        app.MapPost("/api/v1/link/poll", async (HttpRequest r) =>
        {
            var poll = (string?)(await Json(r))["pollId"];
            lock (gate)
                return poll is not null && links.TryGetValue(poll, out var link) && link.Expires > DateTime.UtcNow
                    ? Results.Json(new { status = link.Token is null ? "pending" : "linked", token = link.Token })
                    : Results.NotFound();
        });

        // A character is verified for the first account that asks; another account gets 409.
        app.MapPost("/api/v1/meter/verify-character", async (HttpRequest r) =>
        {
            if (Token(r) is not { } token || !Known(token)) return Results.Json(new { error = "unknown_token" }, statusCode: 401);
            var v = await Json(r);
            var server = (int?)v["server_id"] ?? 0;
            if (((string?)v["name"])?.Trim() is not { Length: > 0 } name || server <= 0)
                return Results.Json(new { error = "bad_character" }, statusCode: 400);
            lock (gate)
            {
                if (verified.TryGetValue((name.ToLowerInvariant(), server), out var owner))
                    return owner == token ? Results.Json(new { result = "already_verified" }) : Results.Json(new { error = "taken" }, statusCode: 409);
                verified[(name.ToLowerInvariant(), server)] = token;
                See(name, server, s => s with { ClassName = v["class_id"] is { } c ? $"Clase {c}" : s.ClassName, Level = (int?)v["level"] ?? s.Level,
                    CombatPower = (long?)v["combat_power"] ?? s.CombatPower });
                return Results.Json(new { result = "verified" });
            }
        });

        app.MapGet("/api/v1/meter/character", (HttpRequest r, int server, int own, string name) =>
        {
            if (!Known(Token(r))) return Results.Unauthorized();
            lock (gate)
                return seen.GetValueOrDefault((name.Trim().ToLowerInvariant(), server > 0 ? server : own)) is { } sheet
                    ? Results.Json(sheet) : Results.NotFound();
        });

        app.MapPost("/api/v1/meter/spawns", async (HttpRequest r) =>
        {
            if (!Known(r.Headers["X-Field-Boss-Token"].ToString())) return Results.Unauthorized();
            var cells = (await Json(r))["cells"]!.AsArray().Select(c => c!).ToList();
            lock (gate)
                foreach (var c in cells)
                {
                    var cell = ((int)c["map"]!, (int)c["npc"]!, (int)c["x"]!, (int)c["y"]!);
                    spawns[cell] = spawns.GetValueOrDefault(cell) + Math.Min((int)c["count"]!, 1000);
                }
            return Results.Json(new { cells = cells.Count });
        });
        app.MapGet("/api/v1/meter/spawns", (int map) =>
        {
            lock (gate)
                return Results.Json(new { cells = spawns.Where(s => s.Key.Map == map)
                    .Select(s => new { map, npc = s.Key.Npc, x = s.Key.X, y = s.Key.Y, count = s.Value }).ToList() });
        });

        // Game data packs, update manifests and zips, portraits and images, as the folder holds them.
        if (app.Configuration["files"] is { Length: > 0 } files)
            app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(Path.GetFullPath(files)), ServeUnknownFileTypes = true });
        return app;
    }
}
