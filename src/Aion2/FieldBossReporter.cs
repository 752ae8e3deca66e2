using System.Collections.Concurrent;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace AionDpsMeter.Services.Aion2;

/// <summary>Where the field boss reports go and who sends them.</summary>
public sealed record FieldBossSharingOptions(bool Enabled, string EndpointUrl, string Token, string DeviceKey = "");

/// <summary>
/// Sends the field boss lists that <see cref="FieldBossMonitor"/> recognises to the site.
/// </summary>
public sealed class FieldBossReporter : IDisposable
{
    /// <summary>The meter's build, sent as the user agent and in every report.</summary>
    private static readonly string ClientName =
        "dallarix-meter/" + (System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "dev");

    /// <summary>
    /// A failed send is tried at most this many times in all, counting the first, so a frame gets
    /// two retries.
    /// </summary>
    private const int MaxAttempts = 3;

    // Send the same report again once these go by.
    private static readonly TimeSpan ResendSame = TimeSpan.FromMinutes(5);

    public string Status { get; private set; }
        = "Aún no se ha recibido ninguna lista. Abre la lista de field bosses en el juego.";

    /// <summary>Whether <see cref="Status"/> reports something going wrong, so the window can colour it.</summary>
    public bool StatusIsProblem { get; private set; }

    /// <summary>Raised when <see cref="Status"/> changes, so the window can show it.</summary>
    public event Action? StatusChanged;

    /// <summary>Last status logged, so the same one is logged at most once a minute.</summary>
    private string lastLogged = string.Empty;
    /// <summary>
    /// MinValue makes the first status always due for logging.
    /// </summary>
    private DateTime lastLoggedUtc = DateTime.MinValue;

    private readonly FieldBossMonitor monitor;
    private readonly Func<FieldBossSharingOptions> options;
    private readonly ILogger logger;
    private readonly HttpClient http;
    private readonly Func<DateTime> utcNow;
    private readonly object gate = new();
    /// <summary>
    /// Keyed by map id: the report key and time last sent for that map, used to skip identical
    /// resends within five minutes.
    /// </summary>
    private readonly Dictionary<int, (string Key, DateTime SentUtc)> lastSent = new();
    /// <summary>
    /// Keyed by map id, so a map has at most one held frame; later frames merge into it.
    /// </summary>
    private readonly Dictionary<int, FieldBossFrame> waitingForServer = new();

    // The meter's identity: kept rather than read back from the settings each time.
    private readonly Action<string> saveDeviceKey;
    /// <summary>
    /// Once set, this wins over whatever the settings hold, so a key changed in settings mid-run is
    /// not picked up.
    /// </summary>
    private string? deviceKey;
    private readonly SemaphoreSlim registering = new(1, 1);
    private readonly DateTime startedUtc;

    /// <summary>
    /// When the last list of this run arrived; null until the first one does.
    /// </summary>
    private DateTime? lastFrameUtc;
    /// <summary>
    /// Set once the stale message is shown so the timer does not repeat it every minute; a new
    /// frame clears it.
    /// </summary>
    private bool staleShown;
    private readonly Timer staleTimer;

    /// <summary>Whether the task behind the last send has finished. Tests wait for it.</summary>
    internal Task LastSend { get; private set; } = Task.CompletedTask;

    /// <summary>Overridden in tests; the real delay is a minute.</summary>
    internal TimeSpan RetryDelay { get; set; } = TimeSpan.FromMinutes(1);

    public FieldBossReporter(FieldBossMonitor monitor,
        Services.Settings.IAppSettingsService settings,
        ILogger<FieldBossReporter> logger)
        : this(monitor,
            () => new FieldBossSharingOptions(
                settings.ShareBossLists, settings.FieldBossApiUrl, settings.FieldBossApiToken,
                settings.FieldBossDeviceKey),
            logger, new HttpClientHandler(), () => DateTime.UtcNow,
            key => settings.FieldBossDeviceKey = key)
    { }

    internal FieldBossReporter(FieldBossMonitor monitor, Func<FieldBossSharingOptions> options,
        ILogger logger, HttpMessageHandler handler, Func<DateTime> utcNow,
        Action<string>? saveDeviceKey = null)
    {
        this.monitor = monitor;
        this.options = options;
        this.saveDeviceKey = saveDeviceKey ?? (_ => { });
        this.logger = logger;
        this.utcNow = utcNow;
        http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd(ClientName);

        // Subscribed before the timer starts; Dispose removes both handlers so the monitor does
        // not keep this object alive.
        monitor.FrameParsed += OnFrameParsed;
        monitor.ServerIdKnown += OnServerIdKnown;
        startedUtc = utcNow();
        staleTimer = new Timer(_ => CheckStale(), null, StaleCheckEvery, StaleCheckEvery);
    }

    internal static readonly TimeSpan NoListAfterStart = TimeSpan.FromMinutes(5);
    internal static readonly TimeSpan ListTooOld = TimeSpan.FromHours(2);

    private static readonly TimeSpan StaleCheckEvery = TimeSpan.FromMinutes(1);

    /// <summary>
    /// After two quiet hours, or five minutes in with nothing at all, tells the player
    /// how to make the game send its list again.
    /// </summary>
    internal void CheckStale()
    {
        if (!options().Enabled) return;
        var now = utcNow();
        // With no list yet the clock runs from start (five minutes); after one, from the last list
        // (two hours).
        var noRecentList = lastFrameUtc is { } last ? now - last >= ListTooOld : now - startedUtc >= NoListAfterStart;
        if (!noRecentList || staleShown) return;
        staleShown = true;
        SetStatus(
            lastFrameUtc is null
                ? "Aún no ha llegado la lista de field bosses. El juego la manda al entrar en un mapa con bosses: si abriste el meter con el juego ya dentro, teletranspórtate o abre la lista de field bosses."
                : "Las horas de los bosses llevan más de 2 horas sin renovarse. Teletranspórtate o abre la lista de field bosses para enviarlas.",
            problem: true);
    }

    /// <summary>
    /// Frames held until the server was known are filed under it now and sent.
    /// </summary>
    private void OnServerIdKnown(int serverId)
    {
        FieldBossFrame[] waiting;
        lock (gate)
        {
            // Copied and cleared under the lock, then shared outside it, because Share takes the
            // same lock.
            waiting = waitingForServer.Values.ToArray();
            waitingForServer.Clear();
        }

        foreach (var frame in waiting)
        {
            // The held frame gets the server now known; Share would otherwise hold it again.
            Share(frame with { ServerId = serverId }, attempt: 1);
        }
    }

    private void OnFrameParsed(FieldBossFrame frame)
    {
        // Set before Share so even a frame sent nowhere, with sharing off, counts as a recent
        // list.
        lastFrameUtc = utcNow();
        staleShown = false;
        Share(frame, attempt: 1);
    }

    internal void Share(FieldBossFrame frame, int attempt)
    {
        var current = options();

        if (!current.Enabled)
        {
            SetStatus($"Lista recibida ({frame.Bosses.Count} bosses), no enviada: compartir está desactivado.",
                problem: false);
            return;
        }
        if (!TryGetEndpoint(current.EndpointUrl, out var endpoint))
        {
            SetStatus("Lista recibida, pero la URL del bot no es válida (debe empezar por https://).", problem: true);
            return;
        }

        // Filed under this session's server if the frame itself does not name one.
        if (frame.ServerId <= 0 && monitor.CurrentServerId > 0)
            frame = frame with { ServerId = monitor.CurrentServerId };

        var unknownServer = frame.ServerId <= 0;

        if (unknownServer)
        {
            // Held for the answer, not sent as guessed.
            lock (gate)
            {
                // A frame that comes back before the answer lands is merged into the held one.
                waitingForServer[frame.MapId] = waitingForServer.TryGetValue(frame.MapId, out var held)
                    ? Merge(held, frame) : frame;
            }
            SetStatus("Lista guardada, esperando a que el juego indique tu servidor; se enviará sola. Si tarda, cambia de zona o teletranspórtate.", problem: true);

            // The server may have become known between the check above and the hold; without this
            // the frame could wait for an event that already fired.
            var known = monitor.CurrentServerId;
            if (known > 0) OnServerIdKnown(known);
            return;
        }

        var key = BuildKey(frame);
        var now = utcNow();
        lock (gate)
        {
            // An unchanged key older than five minutes is sent again, so the site sees the map is
            // still current.
            if (lastSent.TryGetValue(frame.MapId, out var previous)
                && previous.Key == key && now - previous.SentUtc < ResendSame)
            {
                SetStatus("Lista recibida sin cambios; ya estaba enviada.", problem: false);
                return;
            }
            // Recorded before the send, so identical frames are skipped while it is in flight; a
            // send that fails and is retried forgets it, so the retry goes out.
            lastSent[frame.MapId] = (key, now);
        }

        LastSend = SendAsync(endpoint!, current, frame, attempt);
    }

    /// <summary>
    /// The stored key wins, then the one registered in this run; a new one is only
    /// asked for when there is none.
    /// </summary>
    private async Task<string?> DeviceKeyAsync(Uri endpoint, string stored)
    {
        // A stored key is trimmed and cached, then never re-read from settings.
        if (deviceKey is null && !string.IsNullOrWhiteSpace(stored)) deviceKey = stored.Trim();
        if (deviceKey is not null) return deviceKey;

        // Only one registration runs at a time; callers waiting here find the key set by the first
        // and return it.
        await registering.WaitAsync().ConfigureAwait(false);
        try
        {
            // Checked again inside the semaphore because another send may have registered
            // meanwhile.
            if (deviceKey is not null) return deviceKey;

            using var response = await http.PostAsync(new Uri(endpoint, "/api/v1/meter/device"), null)
                .ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                logger.LogWarning("The bot did not hand out a device key ({Status}).", (int)response.StatusCode);
                return null;
            }

            using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            var key = json.RootElement.TryGetProperty("deviceKey", out var value) ? value.GetString() : null;
            // A missing, null or blank deviceKey counts as failure, and nothing is saved.
            if (string.IsNullOrWhiteSpace(key)) return null;

            deviceKey = key;
            saveDeviceKey(key);
            return key;
        }
        // An answer that is not JSON is a failure too, so the caller retries.
        catch (JsonException) { return null; }
        finally { registering.Release(); }
    }

    /// <summary>
    /// What <see cref="waitingForServer"/> keeps for a map: the held readings, with every
    /// boss the incoming frame names replaced and the rest kept.
    /// </summary>
    internal static FieldBossFrame Merge(FieldBossFrame held, FieldBossFrame incoming)
    {
        // ToDictionary throws if the held frame has two bosses with the same NpcId.
        var byNpc = held.Bosses.ToDictionary(boss => boss.NpcId);
        foreach (var boss in incoming.Bosses) byNpc[boss.NpcId] = boss;
        // Map, server and time come from the incoming frame; only the boss list is merged. Held
        // [A,B] plus incoming [B',C] gives [A,B',C].
        return incoming with { Bosses = byNpc.Values.ToList() };
    }

    private void RetryLater(FieldBossFrame frame, int attempt)
    {
        // Not sent, so the next identical frame or the retry is not taken for already sent.
        lock (gate) lastSent.Remove(frame.MapId);
        // With MaxAttempts 3, attempt 3 failing schedules nothing more.
        if (attempt >= MaxAttempts) return;

        // The retry goes back through Share, so options, endpoint and server are read afresh at
        // that time.
        _ = Task.Delay(RetryDelay).ContinueWith(
            _ => Share(frame, attempt + 1), TaskScheduler.Default);
    }

    private async Task SendAsync(Uri endpoint, FieldBossSharingOptions current,
        FieldBossFrame frame, int attempt)
    {
        try
        {
            // The device key is registered lazily and counts as part of the request.
            var device = await DeviceKeyAsync(endpoint, current.DeviceKey).ConfigureAwait(false);
            if (device is null)
            {
                SetStatus("No hay uno guardado y no se pudo registrar una nueva clave; se vuelve a intentar.", problem: true);
                RetryLater(frame, attempt);
                return;
            }

            using var request = HttpSigning.Sign(
                new HttpRequestMessage(HttpMethod.Post, new Uri(endpoint, "/api/v1/meter/bosses")),
                ClientName, current.Token, device,
                Encoding.UTF8.GetBytes(BuildReport(frame)));
            using var response = await http.SendAsync(request).ConfigureAwait(false);

            if (response.IsSuccessStatusCode)
            {
                // The body identifies the database fix the player contributed to.
                var message = $"Enviada ✓ ({frame.Bosses.Count} bosses)";
                try
                {
                    // A success body that is not JSON still reports success, just without a fix
                    // number.
                    using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                    if (body.RootElement.TryGetProperty("fixId", out var fixId) && fixId.ValueKind == JsonValueKind.Number)
                        message = $"{message} · fix #{fixId.GetInt64()}";
                }
                catch (JsonException) { /* the contribution still happened */ }
                SetStatus(message, problem: false);
                return;
            }

            // These rejections are not retried; only timeouts and unreachable hosts are.
            var reason = response.StatusCode switch
            {
                System.Net.HttpStatusCode.TooManyRequests => "demasiadas enviadas hoy",
                System.Net.HttpStatusCode.Forbidden => "el bot no ha aceptado este mapa",
                System.Net.HttpStatusCode.PreconditionFailed =>
                    "este servidor lo firma otro bot; pídele al del otro servidor que acepte las listas",
                System.Net.HttpStatusCode.ServiceUnavailable => "el bot no tiene los datos del juego todavía",
                System.Net.HttpStatusCode.Unauthorized
                    or System.Net.HttpStatusCode.Conflict => "el bot ha rechazado la firma (guarda el token de nuevo)",
                _ => $"error {(int)response.StatusCode}",
            };
            logger.LogWarning("Field boss report rejected: {Status}", response.StatusCode);
            SetStatus($"Lista recibida, no enviada: {reason}.", problem: true);
        }
        catch (TaskCanceledException)
        {
            logger.LogInformation("Field boss site did not reply in time; will retry.");
            SetStatus("El bot no ha respondido a tiempo; se vuelve a intentar.", problem: true);
            RetryLater(frame, attempt);
        }
        catch (HttpRequestException ex)
        {
            logger.LogInformation(ex, "Field boss site not reachable; will retry.");
            SetStatus("El bot no está accesible; se vuelve a intentar.", problem: true);
            RetryLater(frame, attempt);
        }
    }

    /// <summary>
    /// The report sent for a frame: the server, the map, when it was seen, and each boss
    /// as up since or dead until a time in Unix seconds.
    /// </summary>
    public static string BuildReport(FieldBossFrame frame)
    {
        // A zero or negative time is sent as null rather than as 1970.
        var bosses = frame.Bosses.Select(boss => boss.Alive
            ? new Dictionary<string, object?> { ["npc"] = boss.NpcId, ["state"] = "up", ["upSince"] = UnixSeconds(boss.TimeMs) }
            : new Dictionary<string, object?> { ["npc"] = boss.NpcId, ["state"] = "dead", ["nextSpawn"] = UnixSeconds(boss.TimeMs) });

        var payload = new Dictionary<string, object?>
        {
            ["format"] = 1,
            ["server"] = frame.ServerId,
            ["map"] = frame.MapId,
            ["observedAt"] = new DateTimeOffset(DateTime.SpecifyKind(frame.ReceivedAtUtc, DateTimeKind.Utc)).ToUnixTimeSeconds(),
            ["client"] = ClientName,
            ["bosses"] = bosses,
        };
        return JsonSerializer.Serialize(payload);
    }

    public void Dispose()
    {
        monitor.FrameParsed -= OnFrameParsed;
        monitor.ServerIdKnown -= OnServerIdKnown;
        staleTimer.Dispose();
        registering.Dispose();
        http.Dispose();
    }

    /// <summary>
    /// Truncates, not rounds: 1999 ms gives 1.
    /// </summary>
    internal static long? UnixSeconds(long ms) => ms > 0 ? ms / 1000 : null;

    public static bool TryGetEndpoint(string? url, out Uri? endpoint)
    {
        endpoint = null;
        if (!Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri)) return false;

        // Plain http is only acceptable towards a loopback address in development.
        var secure = uri.Scheme == Uri.UriSchemeHttps;
        var localDevelopment = uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback;
        if (!secure && !localDevelopment) return false;
        // Credentials embedded in the URL are refused.
        if (!string.IsNullOrEmpty(uri.UserInfo)) return false;

        endpoint = uri;
        return true;
    }

    /// <summary>One identity for an observed map: the server and each boss's state and time.</summary>
    private static string BuildKey(FieldBossFrame frame) =>
        $"{frame.ServerId}:{string.Join(';', frame.Bosses.OrderBy(boss => boss.NpcId).Select(boss => $"{boss.NpcId},{boss.Alive},{boss.TimeMs / 1000}"))}";

    private void SetStatus(string text, bool problem)
    {
        // The shown time is local wall clock, while log throttling uses the injected UTC clock.
        Status = $"{DateTime.Now:HH:mm} · {text}";
        StatusIsProblem = problem;

        // Logged here rather than in the window, so it belongs to the meter and not
        // to whichever interface happens to be open. Once a minute at most per message.
        var now = utcNow();
        bool due;
        lock (gate)
        {
            // A different text is always logged; the same text again only after a minute.
            due = text != lastLogged || now - lastLoggedUtc >= TimeSpan.FromMinutes(1);
            if (due)
            {
                (lastLogged, lastLoggedUtc) = (text, now);
            }
        }
        if (due)
        {
            logger.LogInformation("Field boss sharing: {Status}", text);
        }

        // Raised on whichever thread set the status, including timer and HTTP continuation
        // threads.
        StatusChanged?.Invoke();
    }
}
