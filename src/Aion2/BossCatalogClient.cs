using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using AionDpsMeter.Services.Services.Settings;
using Microsoft.Extensions.Logging;

namespace AionDpsMeter.Services.Aion2;

/// <summary>One row of the public boss catalog, keyed by the boss's NpcId, for icons/images.</summary>
public sealed record BossCatalogEntry(int Npc, string Name, string Map, string MapKey,
    string? PortraitUrl, string? MasterpieceName, string? MasterpieceIconUrl);

/// <summary>
/// Fetches and caches the public boss catalog (<c>/api/v1/catalog</c>) so rows can carry the
/// boss's map key, portrait, and gathered item's icon. Optional: when the catalog is unreachable
/// rows simply render without images.
/// </summary>
public sealed class BossCatalogClient
{
    private static readonly TimeSpan MaxAge = TimeSpan.FromHours(24);

    private readonly IAppSettingsService settings;
    private readonly ILogger<BossCatalogClient>? logger;
    private readonly string cachePath;
    private readonly HttpClient http;
    private Dictionary<int, BossCatalogEntry> entries = new();

    public BossCatalogClient(IAppSettingsService settings, ILogger<BossCatalogClient>? logger)
        : this(settings, logger, UserDataPaths.GetPath("boss-catalog.json"), new HttpClientHandler()) { }

    internal BossCatalogClient(IAppSettingsService settings, ILogger<BossCatalogClient>? logger,
        string cachePath, HttpMessageHandler handler)
    {
        this.settings = settings;
        this.logger = logger;
        this.cachePath = cachePath;
        http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) };
    }

    /// <summary>Raised (possibly off the UI thread) once the catalog has been loaded.</summary>
    public event Action? Changed;

    public BossCatalogEntry? Get(int npc) => entries.GetValueOrDefault(npc);

    /// <summary>
    /// Fire and forget: LoadAsync catches its own expected failures, and anything else is lost with
    /// the discarded task.
    /// </summary>
    public void Start() => _ = LoadAsync();

    internal async Task LoadAsync()
    {
        try
        {
            // An unusable configured URL leaves the catalog empty with no log entry and no Changed
            // event.
            if (!FieldBossReporter.TryGetEndpoint(settings.FieldBossApiUrl, out var endpoint))
                return;

            // The catalog and images are always resolved against the site root, whatever path the
            // configured endpoint carries.
            var site = new Uri(endpoint, "/");

            string? json = null;
            // The file's last write time is the cache age, so a cached copy is reused for up to 24
            // hours; only a fresh download rewrites it.
            if (File.Exists(cachePath) && DateTime.UtcNow - File.GetLastWriteTimeUtc(cachePath) < MaxAge)
                json = await File.ReadAllTextAsync(cachePath).ConfigureAwait(false);

            if (json == null)
            {
                // Parsed before it is cached, so a response that fails to parse is never written
                // and the next start downloads it again.
                json = await http.GetStringAsync(new Uri(site, "api/v1/catalog")).ConfigureAwait(false);
                Parse(json, site);
                Directory.CreateDirectory(Path.GetDirectoryName(cachePath)!);
                await File.WriteAllTextAsync(cachePath, json).ConfigureAwait(false);
            }

            // The whole dictionary is swapped in one assignment, so Get sees either the old or the
            // new set and never a half-built one.
            entries = Parse(json, site);
            Changed?.Invoke();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or IOException)
        {
            logger?.LogInformation("Boss catalog not available: {Message}", ex.Message);
        }
    }

    internal static Dictionary<int, BossCatalogEntry> Parse(string json, Uri site)
    {
        // Leading slashes are dropped so every image path lands under img/ instead of replacing
        // the root path; blank paths yield no URL.
        string? Url(string? path) => string.IsNullOrWhiteSpace(path)
            ? null
            : new Uri(site, "img/" + path.TrimStart('/')).AbsoluteUri;

        // A JSON null body yields an empty catalog rather than an error.
        var response = JsonSerializer.Deserialize<CatalogResponse>(json)
                       ?? new CatalogResponse(null);

        // A repeated npc keeps its first entry, so one duplicate boss does not abort the load.
        return (response.Bosses ?? new List<CatalogBoss>()).DistinctBy(b => b.Npc).ToDictionary(
            b => b.Npc,
            b =>
            {
                // Use the reward the catalog flags as artwork, if any.
                var reward = b.Rewards?.FirstOrDefault(r => r.Artwork == true);
                return new BossCatalogEntry(
                    b.Npc,
                    b.Name,
                    b.Map,
                    b.MapKey ?? string.Empty,
                    Url(b.Image),
                    reward?.NameEs ?? reward?.Name,
                    Url(reward?.Icon));
            });
    }

    private sealed record CatalogResponse([property: JsonPropertyName("bosses")] List<CatalogBoss>? Bosses);

    private sealed record CatalogBoss(
        [property: JsonPropertyName("npc")] int Npc,
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("map")] string Map,
        [property: JsonPropertyName("mapKey")] string? MapKey,
        [property: JsonPropertyName("image")] string? Image,
        [property: JsonPropertyName("rewards")] List<CatalogReward>? Rewards);

    private sealed record CatalogReward(
        [property: JsonPropertyName("name")] string? Name,
        [property: JsonPropertyName("nameEs")] string? NameEs,
        [property: JsonPropertyName("artwork")] bool? Artwork,
        [property: JsonPropertyName("icon")] string? Icon);
}
