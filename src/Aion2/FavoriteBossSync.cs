using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

using AionDpsMeter.Services.Services.Settings;

using Microsoft.Extensions.Logging;

namespace AionDpsMeter.Services.Aion2;

// Mirrors pinned field bosses between the meter and the web account: an authenticated web
// change reaches the meter within a poll, while edits made without a token are handed to the first sync
// and not overwritten afterwards.
public sealed class FavoriteBossSync : IDisposable
{
    internal static readonly TimeSpan Every = TimeSpan.FromMinutes(5);
    private const int MaxBosses = 100;
    public const string SyncedText = "Sincronizado con tu cuenta";
    public const string LocalOnlyText = "Solo en este PC: vincula el meter para tenerlos también en la web y Discord";
    private static readonly string ClientName = "dallarix-meter/"
        + (System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "dev");

    private readonly IAppSettingsService settings;
    private readonly ILogger logger;
    private readonly HttpClient http;
    // Two simultaneous round trips would each compare against the server state the other one is
    // replacing and overwrite its work: one at a time, no matter what triggered them.
    private readonly SemaphoreSlim busy = new(1, 1);
    private readonly object gate = new();
    private readonly Timer debounce;
    private Timer? poll;
    private string seenIds;
    private (bool Share, string Token) seenLink;

    internal TimeSpan Debounce { get; set; } = TimeSpan.FromSeconds(2);
    internal Task LastRun { get; private set; } = Task.CompletedTask;

    public string Status { get; private set; } = LocalOnlyText;
    public bool IsSynced { get; private set; }
    public bool StatusIsProblem { get; private set; }
    public event Action? StatusChanged;

    internal FavoriteBossSync(IAppSettingsService settings, ILogger logger, HttpMessageHandler handler)
    {
        this.settings = settings;
        this.logger = logger;
        http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd(ClientName);
        // Each timer callback replaces LastRun with the run it started, so LastRun reflects the
        // most recent run only.
        debounce = new Timer(_ => LastRun = SendLocalAsync());
        // The UI may already mark a saved selection before the first poll; only the text changes here,
        // the flags stay as they are until the meter and the site have had a round trip.
        seenIds = settings.TrackedFieldBossIds;
        seenLink = (settings.ShareFieldBosses, settings.FieldBossApiToken ?? string.Empty);
        if (Options() is not null)
        {
            Status = "Sincronizando con tu cuenta…";
        }
    }

    public FavoriteBossSync(IAppSettingsService settings, ILogger<FavoriteBossSync> logger)
        : this(settings, logger, new HttpClientHandler())
    {
    }

    public void Start()
    {
        if (poll is not null)
        {
            return;
        }

        settings.SettingsChanged += OnSettingsChanged;
        // The first poll runs 3 seconds after Start and then every 5 minutes; calling Start again
        // does nothing.
        poll = new Timer(_ => LastRun = SyncAsync(), null, TimeSpan.FromSeconds(3), Every);
    }

    private void OnSettingsChanged(object? sender, EventArgs e)
    {
        var ids = settings.TrackedFieldBossIds;
        var link = (settings.ShareFieldBosses, settings.FieldBossApiToken ?? string.Empty);
        bool idsChanged, linkChanged;
        lock (gate)
        {
            // Both values are read and recorded under the lock, so Remember and this handler never
            // disagree about which ids were already seen.
            idsChanged = ids != seenIds;
            linkChanged = link != seenLink;
            seenIds = ids;
            seenLink = link;
        }

        if (linkChanged)
        {
            // A different token is a different account: pull that account's state rather than handing
            // it the selection made under the previous one, and say so until the first round trip.
            if (Options() is null)
            {
                SetStatus(LocalOnlyText, false, false);
            }
            else
            {
                // The resync replaces any pending debounced send.
                LastRun = SyncAsync();
            }
            return;
        }

        // One pin is one file write, and a save can follow a few within a second: wait for the burst,
        // then hand the final selection over instead of one request per write.
        if (idsChanged)
        {
            // Change restarts the single timer on every write, so only the last write of a burst
            // leads to a send.
            debounce.Change(Debounce, Timeout.InfiniteTimeSpan);
        }
    }

    private (Uri Endpoint, string Token)? Options()
    {
        var token = (settings.FieldBossApiToken ?? string.Empty).Trim();
        // Sharing turned off and an empty or whitespace-only token both mean local only.
        if (!settings.ShareFieldBosses || token.Length == 0)
        {
            return null;
        }

        return FieldBossReporter.TryGetEndpoint(settings.FieldBossApiUrl, out var reporter)
            ? (new Uri(reporter, "meter/favorites"), token)
            : null;
    }

    internal async Task SyncAsync()
    {
        var options = Options();
        if (options is null)
        {
            SetStatus(LocalOnlyText, false, false);
            return;
        }

        await busy.WaitAsync().ConfigureAwait(false);
        try
        {
            var server = await RequestAsync(HttpMethod.Get, options.Value).ConfigureAwait(false);
            if (server is null)
            {
                // A failed GET leaves the stored state and the status as they were, so the next
                // poll simply tries again.
                return;
            }

            var state = SyncState.Parse(settings.FavoriteBossSyncState);
            var account = AccountKey(options.Value.Token);
            var known = ReadLocal();
            if (state.Account != account)
            {
                // A different account (or none recorded yet): the union up to the site's cap, unless
                // that is exactly what it already has, in which case there is nothing to write back.
                var union = known.Union(server.Bosses).Order().Take(MaxBosses).ToList();
                // Comparing against the server's list in sorted form means a union that adds
                // nothing new is recognized even when the server returned its ids in another
                // order, so no PUT is sent.
                if (union.SequenceEqual(server.Bosses.Order()))
                {
                    Remember(account, server);
                }
                else if (await RequestAsync(HttpMethod.Put, options.Value, union).ConfigureAwait(false) is { } written)
                {
                    Remember(account, written);
                }
                else
                {
                    // The merge write failed: nothing is remembered, so the next poll still sees
                    // an unreconciled account and merges again.
                    return;
                }
            }
            else if (server.UpdatedAt > state.UpdatedAt)
            {
                Remember(account, server); // Changed on the web: wins
            }
            else if (!known.SetEquals(state.Bosses))
            {
                // We changed: write the local selection back.
                var selection = known.Order().Take(MaxBosses).ToList();
                if (await RequestAsync(HttpMethod.Put, options.Value, selection).ConfigureAwait(false) is not { } written)
                {
                    return;
                }
                Remember(account, written);
            }

            SetStatus(SyncedText, true, false);
        }
        finally
        {
            busy.Release();
        }
    }

    internal async Task SendLocalAsync()
    {
        var options = Options();
        if (options is null)
        {
            return;
        }

        // Checking the account outside busy is only a shortcut; SyncAsync takes the lock itself,
        // so it must not be called while holding busy.
        if (SyncState.Parse(settings.FavoriteBossSyncState).Account != AccountKey(options.Value.Token))
        {
            // A pending change under an account we never reconciled: go through the full sync first,
            // or this write would replace someone else's favorites without ever being offered a merge.
            await SyncAsync().ConfigureAwait(false);
            return;
        }

        await busy.WaitAsync().ConfigureAwait(false);
        try
        {
            var selection = ReadLocal().Order().Take(MaxBosses).ToList();
            if (await RequestAsync(HttpMethod.Put, options.Value, selection).ConfigureAwait(false) is not { } written)
            {
                return;
            }
            Remember(AccountKey(options.Value.Token), written);
            SetStatus(SyncedText, true, false);
        }
        finally
        {
            busy.Release();
        }
    }

    private async Task<FavoritesReply?> RequestAsync(HttpMethod method, (Uri Endpoint, string Token) options, List<int>? bosses = null)
    {
        try
        {
            using var request = new HttpRequestMessage(method, options.Endpoint);
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", options.Token);
            if (bosses is not null) request.Content = JsonContent.Create(new { bosses });
            using var response = await http.SendAsync(request).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // Only a 400 gets a visible message; other failures, timeouts and exceptions stay
                // silent and keep the previous status.
                if (response.StatusCode == System.Net.HttpStatusCode.BadRequest)
                {
                    SetStatus("Favoritos no sincronizados: la URL debe empezar por https", false, true);
                }
                return null;
            }

            var reply = await response.Content.ReadFromJsonAsync<FavoritesReply>().ConfigureAwait(false);
            // A reply with any id of zero or below is treated as failed rather than stored, since
            // local parsing would drop those ids and the next comparison would see a change that
            // is not there.
            return reply is null || reply.Bosses.Any(id => id <= 0) ? null : reply;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogDebug(ex, "Field boss favorites sync failed");
            return null;
        }
    }

    private void Remember(string account, FavoritesReply reply)
    {
        var ids = string.Join(',', reply.Bosses);
        lock (gate)
        {
            // Updating seenIds before writing TrackedFieldBossIds makes the resulting
            // SettingsChanged see no id change, so storing the server's selection does not
            // schedule a debounced PUT of it.
            seenIds = ids;
        }
        // The sync state is written before the ids, so a handler reacting to the ids change
        // already sees this account as reconciled.
        settings.FavoriteBossSyncState = new SyncState(account, reply.UpdatedAt, reply.Bosses).ToString();
        settings.TrackedFieldBossIds = ids;
    }

    // The selection saved on this PC.
    private HashSet<int> ReadLocal() => settings.TrackedFieldBossIds
        .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Select(token => int.TryParse(token, out var id) ? id : 0)
        .Where(id => id > 0)
        .ToHashSet();

    // What we keep under the token is a fingerprint, enough to recognize the account without writing
    // the secret down somewhere it does not belong.
    private static string AccountKey(string token) => Convert.ToHexString(
        SHA256.HashData(Encoding.UTF8.GetBytes(token)))[..16];

    private void SetStatus(string text, bool synced, bool problem)
    {
        // Repeated identical statuses do not raise StatusChanged.
        if (Status == text && IsSynced == synced && StatusIsProblem == problem)
        {
            return;
        }
        Status = text;
        IsSynced = synced;
        StatusIsProblem = problem;
        StatusChanged?.Invoke();
    }

    public void Dispose()
    {
        settings.SettingsChanged -= OnSettingsChanged;
        poll?.Dispose();
        debounce.Dispose();
        http.Dispose();
        busy.Dispose();
    }

    private sealed record FavoritesReply(
        [property: JsonPropertyName("bosses")] List<int> Bosses,
        [property: JsonPropertyName("updatedAt")] long UpdatedAt);

    // The last synced state, kept in one setting: account, the server's change time at that moment and
    // the selection it described; anything unreadable is a fresh start.
    internal sealed record SyncState(string Account, long UpdatedAt, IReadOnlyCollection<int> Bosses)
    {
        public static SyncState Parse(string? value)
        {
            // The format is account|updatedAt|ids, as ToString writes it; a missing or empty
            // setting parses to an empty account, which never matches a real key, so the first
            // sync always merges.
            var parts = (value ?? string.Empty).Split('|');
            if (parts.Length != 3 || !long.TryParse(parts[1], out var updatedAt))
            {
                return new SyncState(string.Empty, 0, []);
            }
            var bosses = parts[2].Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(token => int.TryParse(token, out var id) ? id : 0).Where(id => id > 0).ToHashSet();
            return new SyncState(parts[0], updatedAt, bosses);
        }

        public override string ToString() => $"{Account}|{UpdatedAt}|{string.Join(',', Bosses)}";
    }
}
