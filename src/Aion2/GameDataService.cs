/*
 * Keeps the newest game data pack available: it loads it from versioned folders under Root and,
 * unless created offline, polls a remote manifest every 12 hours for a newer version. Start runs a
 * background loop that reads the cache first and then checks the manifest. A successful check
 * downloads a size-capped pack, stores it, publishes it through Current and Changed, and deletes
 * older folders. ImageUrl returns a virtual-host URL for a cached image or else queues a throttled
 * background download, which raises Changed when the file lands.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using AionDpsMeter.Services.Services.Settings;
using Microsoft.Extensions.Logging;

namespace AionDpsMeter.Services.Aion2;

public sealed class GameDataService : IDisposable
{
    /// <summary>
    /// Host used in URLs returned by ImageUrl; the path after it is version/path, the same layout
    /// as under Root.
    /// </summary>
    public const string VirtualHost = "datos-juego.example";

    public static readonly Uri DefaultBase = new("https://cdn.meter-data.example/meter/datos/");
    private static readonly TimeSpan Interval = TimeSpan.FromHours(12);
    /// <summary>
    /// After a failed image download, the same key is not tried again for this long, measured with
    /// the injected clock.
    /// </summary>
    internal static readonly TimeSpan RetryAfterFailure = TimeSpan.FromMinutes(30);
    /// <summary>
    /// GetBoundedAsync enforces these caps against both the declared Content-Length and the bytes
    /// actually read.
    /// </summary>
    private const long MaxDataBytes = 32L * 1024 * 1024;
    private const long MaxImageBytes = 8L * 1024 * 1024;

    private readonly Uri baseUri;
    private readonly HttpClient http;
    private readonly CancellationTokenSource lifetime = new();
    private readonly ILogger? logger;
    private readonly object gate = new();
    /// <summary>
    /// Keys of image downloads now in flight, guarded by gate, so one image is never fetched twice
    /// at once.
    /// </summary>
    private readonly HashSet<string> running = [];
    /// <summary>
    /// At most four image downloads run at a time; the rest wait for a slot.
    /// </summary>
    private readonly SemaphoreSlim downloads = new(4);
    /// <summary>
    /// Key to time of last failure, guarded by gate; entries are overwritten on later failures,
    /// never removed.
    /// </summary>
    private readonly Dictionary<string, DateTime> failed = [];
    private readonly Func<DateTime> utcNow;
    /// <summary>
    /// Volatile so threads reading Current see the pack most recently published by Use without
    /// taking a lock.
    /// </summary>
    private volatile GameData? current;
    private bool offline;

    public event Action? Changed;

    public GameDataService(ILogger<GameDataService> logger)
        : this(Path.Combine(UserDataPaths.RootDirectory, "datos-juego"), DefaultBase, new HttpClientHandler(), logger, () => DateTime.UtcNow)
    {
    }

    /// <summary>
    /// Root, base URI, message handler and clock are all injectable; the public constructor
    /// supplies the defaults.
    /// </summary>
    internal GameDataService(string root, Uri baseUri, HttpMessageHandler handler, ILogger? logger, Func<DateTime> utcNow)
    {
        Root = root;
        this.baseUri = baseUri;
        this.logger = logger;
        this.utcNow = utcNow;
        http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(60) };
        // Entry assembly version in three parts, or "dev" when no version is available.
        http.DefaultRequestHeaders.UserAgent.ParseAdd("dallarix-meter/" + (Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "dev"));
    }

    /// <summary>
    /// The initializer sets offline before LoadCached runs, so no network work ever starts and
    /// Current is ready on return.
    /// </summary>
    public static GameDataService Offline(string root)
    {
        GameDataService service = new(
            root,
            DefaultBase,
            new HttpClientHandler(),
            null,
            static () => DateTime.UtcNow)
        {
            offline = true,
        };

        service.LoadCached();
        return service;
    }

    public string Root { get; }
    public GameData? Current => current;
    /// <summary>
    /// Replaced each time an image fetch starts, so it only tracks the latest one.
    /// </summary>
    internal Task LastFetch { get; private set; } = Task.CompletedTask;

    public void Start()
    {
        _ = Task.Run(LoopAsync);
    }

    internal bool LoadCached()
    {
        try
        {
            if (!Directory.Exists(Root))
                return false;

            // Only subfolders whose names pass IsVersion, newest first by string order; the first
            // valid pack wins.
            foreach (string version in Directory.GetDirectories(Root).Select(Path.GetFileName).Where(GameData.IsVersion).OrderDescending())
            {
                string file = Path.Combine(Root, version, "datos.json");
                if (!File.Exists(file))
                    continue;

                GameData? data = GameData.Parse(File.ReadAllText(file));
                // A pack whose own version differs from its folder name is skipped and the next
                // lower folder is tried.
                if (data is not null && data.Version == version)
                {
                    Use(data);
                    return true;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            logger?.LogInformation("Game data cache could not be read: {Message}", ex.Message);
        }

        return false;
    }

    private async Task LoopAsync()
    {
        // The cache is loaded before any network call so Current has data while the first check is
        // pending.
        LoadCached();
        if (offline)
            return;

        PeriodicTimer timer = new(Interval);
        try
        {
            while (!lifetime.IsCancellationRequested)
            {
                // The first check runs at once, then one per tick; cancellation from Dispose ends
                // the wait with an exception that is swallowed below.
                await CheckAsync().ConfigureAwait(false);
                if (!await timer.WaitForNextTickAsync(lifetime.Token).ConfigureAwait(false))
                    return;
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            timer.Dispose();
        }
    }

    /// <summary>
    /// Returns true only when a newer pack was downloaded, stored and published; a manifest naming
    /// the loaded version returns false without downloading.
    /// </summary>
    internal async Task<bool> CheckAsync()
    {
        try
        {
            string manifest = await http.GetStringAsync(new Uri(baseUri, "actual.json"), lifetime.Token).ConfigureAwait(false);
            using JsonDocument document = JsonDocument.Parse(manifest);
            // A missing property throws KeyNotFoundException and a non-string value throws
            // InvalidOperationException; both are caught below.
            string? version = document.RootElement.GetProperty("version").GetString();
            if (!GameData.IsVersion(version) || version == current?.Version)
                return false;

            byte[] bytes = await GetBoundedAsync(new Uri(baseUri, version + "/datos.json"), MaxDataBytes).ConfigureAwait(false);
            string json = System.Text.Encoding.UTF8.GetString(bytes);
            GameData? data = GameData.Parse(json);
            // Rejects a pack whose content disagrees with the manifest, so it is never stored
            // under the wrong folder.
            if (data is null || data.Version != version)
            {
                logger?.LogWarning("Game data pack {Version} is not valid.", version);
                return false;
            }

            string directory = Path.Combine(Root, version);
            Directory.CreateDirectory(directory);
            // Stored before Use and before older folders are deleted, so the cache always holds a
            // usable pack.
            await File.WriteAllTextAsync(Path.Combine(directory, "datos.json"), json).ConfigureAwait(false);
            Use(data);
            RemoveOlderThan(version);
            logger?.LogInformation("Game data pack {Version} downloaded.", version);
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or KeyNotFoundException or InvalidOperationException or IOException or UnauthorizedAccessException or InvalidDataException)
        {
            logger?.LogInformation("Game data check failed: {Message}", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Returns null when no pack is loaded, IsImagePath rejects the path, or the file is not cached
    /// yet.
    /// </summary>
    public string? ImageUrl(string path)
    {
        GameData? data = current;
        if (data is null || !GameData.IsImagePath(path))
            return null;

        string file = Path.Combine(Root, data.Version, path.Replace('/', Path.DirectorySeparatorChar));
        if (File.Exists(file))
            return $"https://{VirtualHost}/{data.Version}/{path}";

        if (!offline)
            Fetch(data.Version, path);
        return null;
    }

    private void Fetch(string version, string path)
    {
        // The key is also the request path relative to the base URI.
        string key = version + "/" + path;
        lock (gate)
        {
            // Skips keys already in flight or that failed recently; a failure at 10:00 blocks
            // calls at 10:20, and a call at 10:31 retries.
            if (running.Contains(key) || failed.TryGetValue(key, out DateTime when) && utcNow() - when < RetryAfterFailure)
                return;

            // Added inside the lock so two concurrent callers cannot both start the same download.
            running.Add(key);
        }

        LastFetch = Task.Run(async () =>
        {
            await downloads.WaitAsync().ConfigureAwait(false);
            try
            {
                byte[] bytes = await GetBoundedAsync(new Uri(baseUri, key), MaxImageBytes).ConfigureAwait(false);
                // Requires the WebP container header: "RIFF" in bytes 0–3 and "WEBP" in bytes
                // 8–11.
                if (bytes.Length < 12 || bytes[0] != 'R' || bytes[1] != 'I' || bytes[2] != 'F' || bytes[3] != 'F' || bytes[8] != 'W' || bytes[9] != 'E' || bytes[10] != 'B' || bytes[11] != 'P')
                    throw new InvalidDataException("not a webp");

                string file = Path.Combine(Root, version, path.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                // Writing to a .part file and then moving it means the final path only ever
                // appears complete, so ImageUrl never serves a partial file.
                await File.WriteAllBytesAsync(file + ".part", bytes, lifetime.Token).ConfigureAwait(false);
                File.Move(file + ".part", file, true);
                // Tells listeners to call ImageUrl again, which now returns a URL.
                Changed?.Invoke();
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException or InvalidDataException)
            {
                lock (gate)
                {
                    failed[key] = utcNow();
                }
                logger?.LogInformation("Game data image {Path} failed: {Message}", key, ex.Message);
            }
            finally
            {
                // The slot and the running entry are freed whatever the outcome, so later calls
                // for the key are not blocked forever.
                downloads.Release();
                lock (gate)
                {
                    running.Remove(key);
                }
            }
        });
    }

    /// <summary>
    /// Reads headers first, rejects a too-large Content-Length before any body is read, then reads
    /// in 80 KiB chunks. With an 8 MiB cap, a chunk that would take the total one byte past it
    /// throws, which covers missing or false headers.
    /// </summary>
    private async Task<byte[]> GetBoundedAsync(Uri uri, long max)
    {
        using HttpResponseMessage response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, lifetime.Token).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        if (response.Content.Headers.ContentLength > max)
            throw new InvalidDataException("too large");

        await using Stream source = await response.Content.ReadAsStreamAsync(lifetime.Token).ConfigureAwait(false);
        using MemoryStream buffer = new();
        byte[] chunk = new byte[81920];
        int read;
        while ((read = await source.ReadAsync(chunk, lifetime.Token).ConfigureAwait(false)) > 0)
        {
            if (buffer.Length + read > max)
                throw new InvalidDataException("too large");
            buffer.Write(chunk, 0, read);
        }

        return buffer.ToArray();
    }

    private void Use(GameData data)
    {
        // Publishes before notifying so handlers read the new pack from Current.
        current = data;
        Changed?.Invoke();
    }

    /// <summary>
    /// Deletes version folders that compare ordinally lower than the given one, ignoring folders
    /// that cannot be removed.
    /// </summary>
    private void RemoveOlderThan(string version)
    {
        foreach (string directory in Directory.GetDirectories(Root))
        {
            string? name = Path.GetFileName(directory);
            if (name is null || !GameData.IsVersion(name) || string.CompareOrdinal(name, version) >= 0)
                continue;

            try
            {
                Directory.Delete(directory, true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    public void Dispose()
    {
        // Cancels the loop and every in-flight request before the client is disposed.
        lifetime.Cancel();
        http.Dispose();
    }
}
