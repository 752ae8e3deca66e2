using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using AionDpsMeter.Services.Services.Settings;
using Microsoft.Extensions.Logging;

namespace AionDpsMeter.Services.Aion2;

/// <summary>
/// Ficha del rival, opcional. Pregunta desde un hilo aparte y guarda lo que responde.
/// Va por el mismo bot que el reparto de jefes de campo (<see cref="FieldBossSharingOptions"/>).
/// </summary>
public sealed class RivalLookup : IDisposable
{
    /// <summary>What a player without the link sees where the sheet would be.</summary>
    public const string NotLinkedText = "Vincula el meter para ver la ficha del rival";

    /// <summary>Above this many names, expired entries are dropped.</summary>
    private const int MaxEntries = 500;
    /// <summary>How long an answered sheet is kept.</summary>
    internal static readonly TimeSpan Keep = TimeSpan.FromMinutes(30);
    /// <summary>How long before a failed query is tried again.</summary>
    internal static readonly TimeSpan RetryAfterFailure = TimeSpan.FromMinutes(2);
    /// <summary>How long a query may take before it is given up.</summary>
    internal static readonly TimeSpan GiveUpAfter = TimeSpan.FromSeconds(8);

    private static readonly string ClientName =
        "dallarix-meter/" + (Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "dev");

    private sealed class Entry { public RivalSheet? Sheet; public DateTime ExpiresUtc; public bool Running; }
    private readonly object gate = new();
    private readonly Dictionary<(string Name, int Server), Entry> cache = new();

    private readonly Func<FieldBossSharingOptions> options;
    private readonly ILogger logger;
    private readonly HttpClient http;
    private readonly Func<DateTime> utcNow;

    public RivalLookup(IAppSettingsService settings, ILogger<RivalLookup> logger)
        : this(() => new FieldBossSharingOptions(settings.ShareFieldBosses, settings.FieldBossApiUrl, settings.FieldBossApiToken, ""), logger,
               new HttpClientHandler(), () => DateTime.UtcNow)
    {
    }

    internal RivalLookup(Func<FieldBossSharingOptions> options, ILogger logger, HttpMessageHandler handler, Func<DateTime> utcNow)
    {
        this.options = options;
        this.logger = logger;
        this.utcNow = utcNow;
        // The client timeout is what bounds a query; requests carry no cancellation token of their
        // own.
        http = new HttpClient(handler) { Timeout = GiveUpAfter };
        http.DefaultRequestHeaders.UserAgent.ParseAdd(ClientName);
    }

    /// <summary>The last query started, so tests can wait for it.</summary>
    internal Task LastRun { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// The cached sheet, if it is fresh. Otherwise null and, if the meter has the link,
    /// the query behind it. Calling it again once the answer is there shows it.
    /// </summary>
    public RivalSheet? Find(string name, int serverId, int ownServerId = 0)
    {
        // Names that start with "Unknown", blank names and names with no known server give no key,
        // and nothing is asked without a configured endpoint and token, so both cases return null
        // without touching the cache.
        if (Key(name, serverId, ownServerId) is not { } key || Endpoint() is not { } target)
            return null;

        var now = utcNow();
        Entry entry;
        lock (gate)
        {
            // A running query counts as fresh, so repeated calls while it is in flight start no
            // second request and return the previous sheet, if any.
            if (cache.TryGetValue(key, out var existing) && (existing.Running || now < existing.ExpiresUtc))
                return existing.Sheet;

            // Expired names go once the cache is full.
            if (cache.Count >= MaxEntries)
                foreach (var stale in cache.Where(e => !e.Value.Running && now >= e.Value.ExpiresUtc).Select(e => e.Key).ToList())
                    cache.Remove(stale);

            // The old sheet is carried over so the caller keeps seeing it while the refresh runs;
            // a failed refresh leaves it in place.
            entry = new Entry { Sheet = existing?.Sheet, Running = true };
            cache[key] = entry;
        }

        // The query runs off the caller's thread; the entry is already marked running, so the
        // result is written back into this same entry object even if the key is replaced
        // meanwhile.
        LastRun = Task.Run(() => FetchAsync(target, name.Trim(), serverId, ownServerId, entry));
        return entry.Sheet;
    }

    /// <summary>What is already cached, without asking.</summary>
    public RivalSheet? Cached(string name, int serverId, int ownServerId = 0)
    {
        if (Key(name, serverId, ownServerId) is not { } key)
            return null;
        lock (gate)
            return cache.TryGetValue(key, out var e) ? e.Sheet : null;
    }

    /// <summary>
    /// The cache key: the trimmed, lower-case name with the rival's server, or the own
    /// server negated when the rival's is unknown. Unknown names get no key.
    /// </summary>
    private static (string, int)? Key(string? name, int serverId, int ownServerId)
        => string.IsNullOrWhiteSpace(name) || (serverId <= 0 && ownServerId <= 0) || name.StartsWith("Unknown", StringComparison.Ordinal)
            ? null
            : (name.Trim().ToLowerInvariant(), serverId > 0 ? serverId : -ownServerId);

    /// <summary>
    /// The token is trimmed, and a blank one disables lookups just like a disabled option or an
    /// endpoint that fails to parse.
    /// </summary>
    private (Uri Endpoint, string Token)? Endpoint()
    {
        var cfg = options();
        var token = (cfg.Token ?? string.Empty).Trim();
        return cfg.Enabled && token.Length > 0 && FieldBossReporter.TryGetEndpoint(cfg.EndpointUrl, out var endpoint)
            ? (new Uri(endpoint, "meter/character"), token)
            : null;
    }

    private async Task FetchAsync((Uri Endpoint, string Token) target, string name, int serverId, int ownServerId, Entry entry)
    {
        RivalSheet? sheet = null;
        var keep = RetryAfterFailure;
        try
        {
            // A negative server id means unknown, so it is sent as 0. The name is escaped because
            // rival names may hold spaces or other reserved characters.
            var url = new Uri($"{target.Endpoint.AbsoluteUri}?server={Math.Max(serverId, 0)}&own={Math.Max(ownServerId, 0)}&name={Uri.EscapeDataString(name)}");
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", target.Token);

            using var response = await http.SendAsync(request).ConfigureAwait(false);
            // Success and 503 both try to read a body; a sheet without a name is ignored, so an
            // empty answer does not overwrite the previous one.
            if (response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.ServiceUnavailable)
            {
                // A 503 may still carry a sheet, but it is only kept until the retry.
                if (await response.Content.ReadFromJsonAsync<RivalSheet>().ConfigureAwait(false) is { Name.Length: > 0 } read)
                    sheet = read with { Url = AbsoluteUrl(target.Endpoint, read.Url) };

                // Only a success keeps the sheet for the full 30 minutes; a 503 leaves keep at the
                // 2-minute retry delay.
                if (response.IsSuccessStatusCode)
                    keep = Keep;
            }
            else if (response.StatusCode == HttpStatusCode.NotFound)
            {
                // No record of that name.
                keep = Keep;
            }
            else
                logger.LogDebug("Rival sheet: the bot answered {Status}.", (int)response.StatusCode);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException)
        {
            // Timeouts from the 8-second HttpClient limit surface here as TaskCanceledException;
            // the entry still falls through to the update below with the retry delay.
            logger.LogDebug("Rival sheet: no answer from the bot: {Message}", e.Message);
        }

        lock (gate)
        {
            // Written under the same lock Find reads with, so Running, ExpiresUtc and Sheet change
            // together. Clearing Running is what lets an expired entry be queried again.
            entry.Sheet = sheet ?? entry.Sheet;
            entry.ExpiresUtc = utcNow() + keep;
            entry.Running = false;
        }
    }

    /// <summary>
    /// The sheet's own link, resolved against the bot's endpoint and kept only if it is
    /// http or https.
    /// </summary>
    private static string? AbsoluteUrl(Uri endpoint, string? url)
        => !string.IsNullOrWhiteSpace(url) && Uri.TryCreate(endpoint, url, out var u) && u.Scheme is "https" or "http"
            ? u.AbsoluteUri
            : null;

    public void Dispose() => http.Dispose();
}
