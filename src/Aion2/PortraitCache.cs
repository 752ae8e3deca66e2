/*
 * Keeps character portraits as data URLs, both in memory and on disk, with one record per name and
 * server. Load creates one Entry per key on first use, filling it from a .json metadata file and
 * an .img file when both exist. Get and IsStale read that entry, and Update decides whether to
 * start a background download. DownloadAsync checks the response, replaces the entry's data URL,
 * writes both files and then raises Changed. The gate lock guards the dictionary and every Entry
 * field, because downloads run on thread-pool tasks.
 */
namespace AionDpsMeter.Services.Aion2;

using AionDpsMeter.Services.Services.Settings;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

/// <summary>
/// Durable cache for character portrait images. Records are indexed by character name + server
/// so identical names on different servers remain independent.
/// </summary>
public sealed class PortraitCache : IDisposable
{
    public event Action? Changed;

    internal static readonly TimeSpan RefreshEvery = TimeSpan.FromDays(1);
    internal static readonly TimeSpan RetryAfterFailure = TimeSpan.FromMinutes(30);
    /// <summary>
    /// 2 MiB, which is 2,097,152 bytes. It is checked against the Content-Length header and again
    /// on the body that was read.
    /// </summary>
    const int MaxBytes = 2 * 1024 * 1024;

    readonly string folder;
    readonly HttpClient http;
    readonly Func<DateTime> utcNow;
    readonly object gate = new();
    readonly Dictionary<string, Entry> entries = [];

    /// <summary>
    /// Only the most recently started download task is kept here.
    /// </summary>
    internal Task LastRun { get; private set; } = Task.CompletedTask;

    public PortraitCache() : this(
        Path.Combine(UserDataPaths.RootDirectory, "portraits"),
        new HttpClientHandler(), () => DateTime.UtcNow) {}

    internal PortraitCache(string folder, HttpMessageHandler handler, Func<DateTime> utcNow)
    {
        this.folder = folder;
        this.utcNow = utcNow;
        http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
        // Sends a three-part entry assembly version, or "dev" when there is none.
        http.DefaultRequestHeaders.UserAgent.ParseAdd(
            "dallarix-meter/" + (Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "dev"));
    }

    public string? Get(string name, int serverId)
    {
        var entry = Load(name, serverId);
        lock (gate) return entry.DataUrl;
    }

    public bool IsStale(string name, int serverId)
    {
        var entry = Load(name, serverId);
        lock (gate) return entry.Meta == null || utcNow() - entry.Meta.FetchedUtc >= RefreshEvery;
    }

    /// <summary>
    /// Start at most one background download for this record. Identical URLs are not refetched
    /// until the refresh interval; a different URL replaces the old value only after success.
    /// </summary>
    public void Update(string name, int serverId, string? url)
    {
        // Only absolute https URLs pass. Anything else returns at once and leaves the cached image
        // as it was.
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps) return;
        var entry = Load(name, serverId);
        var now = utcNow();
        lock (gate)
        {
            // Running allows one download per entry at a time. A failure blocks new tries for 30
            // minutes: if a download failed at 10:00, a call at 10:20 returns here and a call at
            // 10:30 goes ahead.
            if (entry.Running || now - entry.FailedUtc < RetryAfterFailure ||
                !NeedsDownload(entry.Meta, uri.AbsoluteUri, now)) return;
            entry.Running = true;
        }
        LastRun = Task.Run(() => DownloadAsync(Key(name, serverId), uri, entry));
    }

    /// <summary>
    /// Same URL fetched 23 hours ago gives false; after 24 hours, or with a different URL, it gives
    /// true.
    /// </summary>
    internal static bool NeedsDownload(Meta? saved, string url, DateTime nowUtc)
        => saved == null || saved.Url != url || nowUtc - saved.FetchedUtc >= RefreshEvery;

    async Task DownloadAsync(string key, Uri uri, Entry entry)
    {
        byte[]? bytes = null;
        string type = "image/png";
        var ok = false;
        try
        {
            using var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead)
                .ConfigureAwait(false);
            var length = response.Content.Headers.ContentLength;
            type = response.Content.Headers.ContentType?.MediaType ?? type;
            // A missing Content-Length passes this test, so the body length is checked again after
            // reading.
            if (response.StatusCode == System.Net.HttpStatusCode.OK &&
                !(length is > MaxBytes) &&
                type.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
            {
                bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                // An empty body counts as a failure.
                ok = bytes.Length is > 0 and <= MaxBytes;
            }
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException) {}

        if (ok)
        {
            var meta = new Meta(uri.AbsoluteUri, utcNow(), type);
            // The previous image stays in place until this point, so a failed refresh keeps
            // showing the old one.
            lock (gate)
            {
                entry.Meta = meta;
                entry.DataUrl = DataUrl(type, bytes!);
            }
            try
            {
                Directory.CreateDirectory(folder);
                // The image is written before the metadata, and Load needs both files before it
                // uses either.
                await File.WriteAllBytesAsync(Path.Combine(folder, key + ".img"), bytes!).ConfigureAwait(false);
                await File.WriteAllTextAsync(Path.Combine(folder, key + ".json"), JsonSerializer.Serialize(meta))
                    .ConfigureAwait(false);
            }
            catch (IOException) { /* Keep the in-memory image for this session. */ }
        }
        // Clearing Running lets later Update calls start again. On failure, FailedUtc starts the
        // 30-minute wait.
        lock (gate) { entry.Running = false; if (!ok) entry.FailedUtc = utcNow(); }
        if (ok) Changed?.Invoke();
    }

    Entry Load(string name, int serverId)
    {
        var key = Key(name, serverId);
        lock (gate)
        {
            // A key whose files are missing or unreadable still gets an empty Entry that is
            // cached, so the disk is not read again for it.
            if (entries.TryGetValue(key, out var memory)) return memory;
            var entry = new Entry();
            try
            {
                var metaFile = Path.Combine(folder, key + ".json");
                var imageFile = Path.Combine(folder, key + ".img");
                if (File.Exists(metaFile) && File.Exists(imageFile) &&
                    JsonSerializer.Deserialize<Meta>(File.ReadAllText(metaFile)) is { } meta)
                {
                    entry.Meta = meta;
                    entry.DataUrl = DataUrl(meta.ContentType, File.ReadAllBytes(imageFile));
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) {}
            entries[key] = entry;
            return entry;
        }
    }

    /// <summary>
    /// The server id, a dash, then the first 16 hex digits of the SHA-256 of the trimmed,
    /// lower-cased name. "Name " and "name" on one server share a key.
    /// </summary>
    internal static string Key(string name, int serverId) =>
        $"{serverId}-{Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(name.Trim().ToLowerInvariant()))).Substring(0, 16).ToLowerInvariant()}";

    /// <summary>
    /// This check is case-sensitive, so a type such as "IMAGE/JPEG" falls back to image/png.
    /// </summary>
    static string DataUrl(string type, byte[] bytes) =>
        "data:" + (type.StartsWith("image/", StringComparison.Ordinal) ? type : "image/png") +
        ";base64," + Convert.ToBase64String(bytes);

    public void Dispose() => http.Dispose();

    internal sealed record Meta(string Url, DateTime FetchedUtc, string ContentType);

    sealed class Entry
    {
        public Meta? Meta;
        public string? DataUrl;
        public bool Running;
        /// <summary>
        /// MinValue means no failure has been recorded, so the retry wait never blocks.
        /// </summary>
        public DateTime FailedUtc = DateTime.MinValue;
    }
}
