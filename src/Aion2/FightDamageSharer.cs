using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Text.Json;
using AionDpsMeter.Services.Models;
using AionDpsMeter.Services.Services.Entity;
using AionDpsMeter.Services.Services.Session;
using AionDpsMeter.Services.Services.Settings;
using Microsoft.Extensions.Logging;

namespace AionDpsMeter.Services.Aion2;

// Field Boss Alert's group view (fight-damage): posts our own damage dealt to the boss we're
// fighting now and reads back what the rest of the party has done to it. With nobody else
// running the meter the party comes back empty.
//
// Shares one token, URL and character name with boss alerts, so anyone already linked is
// done. Posts every few seconds: a fight is one number climbing, not discrete events like a
// kill, so it is the one loop that needs a timer.
public sealed class FightDamageSharer : IDisposable
{
    internal static readonly TimeSpan Every = TimeSpan.FromSeconds(5);
    internal static readonly TimeSpan AfterTheEnd = TimeSpan.FromSeconds(40);
    private static readonly string ClientName = "dallarix-meter/" +
        (Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "dev");

    private readonly CombatSessionManager sessions;
    private readonly EntityTracker entities;
    private readonly FieldBossMonitor bosses;
    private readonly Func<FieldBossSharingOptions> options;
    private readonly Func<string> rememberedCharacter;
    private readonly ILogger logger;
    private readonly HttpClient http;
    private readonly Func<DateTime> utcNow;
    private readonly Timer? timer;
    private int running;

    public FightDamageSharer(
        CombatSessionManager sessions,
        EntityTracker entities,
        FieldBossMonitor bosses,
        IAppSettingsService settings,
        ILogger<FightDamageSharer> logger)
        : this(sessions, entities, bosses,
            () => new FieldBossSharingOptions(settings.ShareFieldBosses, settings.FieldBossApiUrl,
                settings.FieldBossApiToken),
            () => settings.LastCharacterName, logger, new HttpClientHandler(), () => DateTime.UtcNow, true) { }

    // The state of the sharing, in Spanish, for the dashboard.
    public string Status { get; private set; } = "Se comparte en las peleas contra jefes.";
    public bool StatusIsProblem { get; private set; }

    private void SetStatus(string text, bool problem)
    {
        // Local wall-clock time is used because the stamp is shown to the player on the dashboard.
        Status = $"{DateTime.Now:HH:mm} · {text}";
        StatusIsProblem = problem;
    }

    internal FightDamageSharer(
        CombatSessionManager sessions,
        EntityTracker entities,
        FieldBossMonitor bosses,
        Func<FieldBossSharingOptions> options,
        Func<string> rememberedCharacter,
        ILogger logger,
        HttpMessageHandler handler,
        Func<DateTime> utcNow,
        bool startTimer)
    {
        this.sessions = sessions;
        this.entities = entities;
        this.bosses = bosses;
        this.options = options;
        this.rememberedCharacter = rememberedCharacter;
        this.logger = logger;
        this.utcNow = utcNow;
        // The 8-second timeout ends a hung post before the next 5-second tick needs the slot, so
        // at most one tick is skipped.
        http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(8) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd(ClientName);
        if (startTimer)
            timer = new Timer(_ => _ = TickAsync(), null, Every, Every);
    }

    public static bool TryGetEndpoint(string fieldBossUrl, out Uri endpoint)
    {
        endpoint = null!;
        if (!FieldBossReporter.TryGetEndpoint(fieldBossUrl, out var receiver))
            return false;
        endpoint = new Uri(receiver, "fight-damage");
        return true;
    }

    internal async Task TickAsync()
    {
        // Only one tick runs at a time: a tick that fires while another is still awaiting the bot
        // returns at once instead of queueing, so a slow server costs whole ticks rather than
        // piling up posts.
        if (Interlocked.Exchange(ref running, 1) == 1)
            return; // don't stack ticks

        try
        {
            var cfg = options();
            if (!cfg.Enabled || string.IsNullOrWhiteSpace(cfg.Token)
                || !TryGetEndpoint(cfg.EndpointUrl, out var endpoint))
                return;
            var server = bosses.CurrentServerId;
            var character = entities.LocalPlayerName ?? rememberedCharacter();
            // Without a known server or character there is nothing to key the report on, so the
            // tick posts nothing rather than sending an anonymous report.
            if (server <= 0 || string.IsNullOrWhiteSpace(character))
                return;

            // Fights that ended within the last 40 seconds are still posted, so the final totals
            // and the ended flag reach the bot after the last hit.
            foreach (var fight in sessions.GetOwnBossFights(AfterTheEnd))
            {
                if (fight.MapId <= 0)
                    continue; // the boss packets that would say which boss haven't arrived yet
                // Each fight is awaited in turn, so a fight whose post times out delays the others
                // in the same tick by up to the 8-second client timeout.
                await ShareAsync(endpoint, cfg.Token.Trim(), server, character.Trim(), fight).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Fight damage sharing failed.");
        }
        finally
        {
            // Cleared in finally so that an exception or an early return never leaves sharing
            // locked out for good.
            Volatile.Write(ref running, 0);
        }
    }

    private async Task ShareAsync(Uri endpoint, string token, int server, string character,
        CombatSessionManager.OwnBossFight fight)
    {
        var body = BuildReport(server, character, fight, utcNow());
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json"),
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await http.SendAsync(request).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                var why = (int)response.StatusCode switch
                {
                    401 => "El bot ya no reconoce este meter: vuelve a vincularlo.",
                    403 => "Tu cuenta de Discord ya no está en la legión.",
                    404 => "El bot aún no tiene esta función (falta actualizarlo).",
                    429 => "Demasiados envíos seguidos; se reintenta solo.",
                    _ => $"El bot rechazó el daño (código {(int)response.StatusCode}).",
                };
                // A 429 is not flagged as a problem because the next tick retries on its own;
                // every other rejection stays flagged until a send succeeds.
                SetStatus(why, (int)response.StatusCode != 429);
                return;
            }
            var party = ParseParty(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            sessions.ApplySharedDamage(fight.SessionId, party);
            SetStatus(party.Count > 0
                    ? $"Daño enviado; {party.Count} {(party.Count == 1 ? "compañero" : "compañeros")} " +
                      "con el meter en este jefe."
                    : "Daño enviado; ningún otro miembro con el meter en este jefe.",
                problem: false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // A JsonException from an unreadable party reply lands here as well, so a malformed
            // body is shown as a connection failure even though the damage was accepted.
            SetStatus($"No se pudo conectar con {endpoint.Host}.", true);
        }
    }

    // An ended fight is reported as observed at its last hit, a running one at the current time.
    internal static string BuildReport(int server, string character, CombatSessionManager.OwnBossFight fight, DateTime nowUtc)
    {
        // A timestamp with Kind Unspecified is taken as local time and converted, so session times
        // kept in local time give the same Unix seconds as UTC ones.
        static long Unix(DateTime local) =>
            new DateTimeOffset(local.Kind == DateTimeKind.Utc ? local : local.ToUniversalTime()).ToUnixTimeSeconds();

        var fightStart = Unix(fight.SessionStart);
        // `observedAt` never goes before `fightStart`.
        var observed = fight.Ended ? Math.Max(fightStart, Unix(fight.LastHit)) : new DateTimeOffset(nowUtc).ToUnixTimeSeconds();

        return JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["format"] = 1,
            ["server"] = server,
            ["map"] = fight.MapId,
            ["bossEntity"] = fight.BossEntity,
            ["npc"] = fight.Npc,
            ["fightStart"] = fightStart,
            ["observedAt"] = Math.Max(fightStart, observed),
            ["character"] = character.Length <= 32 ? character : character[..32], // the server keeps at most 32
            ["classId"] = Math.Clamp(fight.ClassId, 0, 99),
            ["damage"] = fight.Damage,
            ["hits"] = fight.Hits,
            ["crits"] = Math.Min(fight.Crits, fight.Hits),
            ["ended"] = fight.Ended,
            ["client"] = ClientName.Length <= 40 ? ClientName : ClientName[..40],
        });
    }

    internal static IReadOnlyList<SharedFightDamage> ParseParty(string json)
    {
        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("party", out var party) || party.ValueKind != JsonValueKind.Array)
            return [];

        var result = new List<SharedFightDamage>();
        // At most 12 entries are read, and names that are empty or longer than 32 characters are
        // dropped, mirroring the limit we send.
        foreach (var entry in party.EnumerateArray().Take(12))
        {
            var name = entry.TryGetProperty("character", out var c) && c.ValueKind == JsonValueKind.String
                ? c.GetString()!.Trim() : "";
            if (name is not { Length: > 0 and <= 32 })
                continue;
            result.Add(new SharedFightDamage(
                name,
                Int(entry, "classId"), Long(entry, "damage"), Int(entry, "hits"), Int(entry, "crits"),
                Long(entry, "fightStart"), Long(entry, "observedAt"),
                entry.TryGetProperty("ended", out var e) && e.ValueKind == JsonValueKind.True));
        }
        return result;
    }

    private static long Long(JsonElement el, string k) =>
        el.TryGetProperty(k, out var v) && v.TryGetInt64(out var n) && n >= 0 ? n : 0;

    /// <summary>
    /// Values above int.MaxValue are capped instead of wrapping negative; for example 3000000000
    /// becomes 2147483647.
    /// </summary>
    private static int Int(JsonElement el, string k) => (int)Math.Min(int.MaxValue, Long(el, k));

    public void Dispose()
    {
        timer?.Dispose();
        http.Dispose();
    }
}
