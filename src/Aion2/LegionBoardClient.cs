using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AionDpsMeter.Services.Services.Settings;
using Microsoft.Extensions.Logging;

namespace AionDpsMeter.Services.Aion2;

/// <summary>
/// World bosses tab: which bosses are alive, as the web site reports them. The refresh loop lives
/// here, so the tab picks up what arrives without touching the window.
/// </summary>
public sealed class LegionBoardClient : IDisposable
{
    /// <summary>How often the list is read again.</summary>
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(60);

    private readonly IAppSettingsService settings;
    private readonly ILogger logger;
    private readonly HttpClient http;
    private readonly CancellationTokenSource lifetime = new();
    private readonly object gate = new();
    private Dictionary<int, LegionBoss> bosses = new();

    /// <param name="settings">where the web site is</param>
    /// <param name="logger">to say why the list was not updated</param>
    public LegionBoardClient(IAppSettingsService settings, ILogger<LegionBoardClient> logger)
        : this(settings, logger, new HttpClientHandler())
    {
    }

    /// <param name="handler">only for the tests</param>
    internal LegionBoardClient(IAppSettingsService settings, ILogger logger, HttpMessageHandler handler)
    {
        this.settings = settings;
        this.logger = logger;
        http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("dallarix-meter/" + (Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "dev"));
    }

    /// <summary>Something loaded or changed — the window can re-draw.</summary>
    public event Action? Changed;

    /// <summary>When the server list arrived, local time. Null if the last consultation failed.</summary>
    public DateTime? LastUpdatedLocal { get; private set; }

    /// <summary>Why the server list isn't visible (for the window to say so), null if everything went fine.</summary>
    public string? LastError { get; private set; }

    /// <summary>The server list for this NPC; null if the boss doesn't appear in it.</summary>
    public LegionBoss? Get(int npc)
    {
        lock (gate) return bosses.GetValueOrDefault(npc);
    }

    /// <summary>
    /// The task is not awaited. The loop refreshes once at once, then every Interval until Dispose
    /// cancels the lifetime token.
    /// </summary>
    public void Start() => _ = LoopAsync();

    private async Task LoopAsync()
    {
        using var timer = new PeriodicTimer(Interval);
        do
        {
            await RefreshAsync(lifetime.Token).ConfigureAwait(false);
        }
        while (await WaitAsync(timer).ConfigureAwait(false));
    }

    private async Task<bool> WaitAsync(PeriodicTimer timer)
    {
        try
        {
            return await timer.WaitForNextTickAsync(lifetime.Token).ConfigureAwait(false);
        }
        catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException)
        {
            // Cancellation, or Dispose while a refresh was running, ends the loop quietly instead
            // of faulting the unobserved task.
            return false;
        }
    }

    /// <summary>Reads the server list and, if it changed, tells the window so it re-draws.</summary>
    internal async Task RefreshAsync(CancellationToken cancellation)
    {
        // A missing or unparsable site URL skips this round silently and keeps the previous list
        // and status, with no error shown.
        if (!FieldBossReporter.TryGetEndpoint(settings.FieldBossApiUrl, out var site) || site is null) return;
        try
        {
            var response = await http.GetFromJsonAsync<LegionBoardResponse>(new Uri(site, "/api/v1/world-bosses"), cancellation).ConfigureAwait(false);
            // A null body or a missing list leaves the previous bosses and LastError as they were,
            // and Changed is not raised.
            if (response?.Bosses is null) return;
            // If the server repeats an NPC, only its first entry is kept, so ToDictionary never
            // throws on a duplicate key.
            var updated = response.Bosses.GroupBy(boss => boss.Npc)
                .ToDictionary(group => group.Key, group => group.First());
            // The whole dictionary is swapped under the lock, so Get sees either the old list or
            // the new one, never a half-built one.
            lock (gate) bosses = updated;
            LastUpdatedLocal = DateTime.Now;
            LastError = null;
            Changed?.Invoke();
        }
        catch (Exception reason) when (reason is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException)
        {
            // A timeout's own message says little, so a fixed phrase is shown instead. The
            // cancellation from Dispose also lands here.
            LastError = reason is TaskCanceledException ? "hasta agotar el tiempo de espera" : reason.Message;
            logger.LogDebug("Legion board not updated: {Reason}", LastError);
        }
    }

    public void Dispose()
    {
        // This cancels before disposing, so the loop's pending wait and any request stop before
        // the client goes away.
        lifetime.Cancel();
        lifetime.Dispose();
        http.Dispose();
    }
}
