using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using AionDpsMeter.Services.Services.Settings;
using Microsoft.Extensions.Logging;

namespace AionDpsMeter.Services.Aion2;

/// <summary>
/// Sends the legion's member list to the web. It sends what <see cref="LegionTracker"/> has already
/// gathered, with no extra consultations to the server.
///
/// <code>
/// POST /api/v1/legion/roster — Authorization: Bearer token (the meter's, stored by linking it)
/// </code>
///
/// It only resends if something changed or the last send failed, and not more than once every 30
/// minutes if nothing changed.
/// </summary>
public sealed class LegionReporter : IDisposable
{
    /// <summary>If nothing has changed in the roster, don't resend it for at least this long.</summary>
    private static readonly TimeSpan ResendSame = TimeSpan.FromMinutes(30);

    private readonly LegionTracker tracker;
    private readonly Func<FieldBossSharingOptions> options;
    private readonly ILogger logger;
    private readonly HttpClient http;
    private readonly Func<DateTime> utcNow;
    private readonly object gate = new();
    private (string Body, DateTime At)? lastSent;

    public LegionReporter(LegionTracker tracker, IAppSettingsService settings, ILogger<LegionReporter> logger)
        : this(tracker, () => new FieldBossSharingOptions(settings.ShareFieldBosses, settings.FieldBossApiUrl, settings.FieldBossApiToken, ""), logger, new HttpClientHandler(), () => DateTime.UtcNow)
    {
    }

    /// <param name="options">whether to share and the Web token — the same as field bosses</param>
    /// <param name="handler">only for the tests</param>
    /// <param name="utcNow">only for the tests</param>
    internal LegionReporter(LegionTracker tracker, Func<FieldBossSharingOptions> options, ILogger logger, HttpMessageHandler handler, Func<DateTime> utcNow)
    {
        this.tracker = tracker;
        this.options = options;
        this.logger = logger;
        this.utcNow = utcNow;
        http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) };

        http.DefaultRequestHeaders.UserAgent.ParseAdd(ClientName);
        // Dispose unsubscribes this handler so the tracker does not keep the reporter alive.
        tracker.RosterChanged += Share;
    }

    /// <summary>Last message about the roster and, separately, whether it's problematic: it isn't the
    /// same that the server list hasn't arrived yet as that sharing is off.</summary>
    public string Status { get; private set; } = "Aún no ha llegado la lista de tu legión: cambia de zona o teletranspórtate.";

    public bool StatusIsProblem { get; private set; }

    /// <summary>Last attempt to link the legion with the Discord of the <c>/meter vincular</c>.
    /// Separate from <see cref="Status"/>: a problem linking must not cover that the roster itself
    /// was sent, or whether sharing is even on.</summary>
    public string? LinkStatus { get; private set; }

    public bool LinkIsProblem { get; private set; }

    public event Action? StatusChanged;

    /// <summary>For tests: lets you wait for the last send to finish.</summary>
    internal Task LastSend { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// The local HH:mm prefix sets apart a status that just happened from an older one.
    /// </summary>
    private void SetStatus(string text, bool problem)
    {
        // The time, so it's evident that it's something that just happened.
        Status = DateTime.Now.ToString("HH:mm") + " · " + text;
        StatusIsProblem = problem;
        StatusChanged?.Invoke();
    }

    /// <summary>
    /// This raises no event of its own; LinkStatus changes always come together with a SetStatus
    /// call, which raises StatusChanged.
    /// </summary>
    private void SetLink(string text, bool problem)
    {
        LinkStatus = text;
        LinkIsProblem = problem;
    }

    /// <summary>
    /// What the server's answer about linking means, in Spanish, whether it's a problem and whether
    /// the roster should be sent again to retry it.
    /// </summary>
    internal static (string? Text, bool Problem, bool Retry) LinkOutcome(string? legion) => legion switch
    {
        "linked" => ("Tu legión se ha vinculado con tu Discord en Pridetix (eres líder u oficial en el juego).", false, false),
        "already" => ("Lista enviada · tu legión ya está vinculada.", false, false),
        "not_leader" => ("Lista enviada. Solo el líder o un oficial del juego puede vincular la legión con el Discord.", false, false),
        "name_taken" => ("Lista enviada, pero otro Discord ya tiene una legión con ese nombre en este servidor.", true, false),
        // A problem of the site, not of the roster nor of whose legion it is: it retries.
        "unavailable" => ("Lista enviada; la vinculación no se pudo comprobar ahora, se reintentará.", false, true),
        _ => (null, false, false),
    };

    /// <summary>
    /// This runs on every RosterChanged. It checks in order: sharing switched on, a token present,
    /// a valid URL. Each failure stops with a status and sends nothing.
    /// </summary>
    private void Share(LegionRoster roster)
    {
        var opt = options();
        if (!opt.Enabled)
        {
            SetStatus($"Lista de {roster.Name} recibida ({roster.Members.Count} miembros), no enviada: compartir está desactivado.", false);
            return;
        }
        if (string.IsNullOrWhiteSpace(opt.Token))
        {
            SetStatus("Lista recibida, pero falta vincular el meter: usa /meter vincular en Discord.", true);
            return;
        }
        if (!FieldBossReporter.TryGetEndpoint(opt.EndpointUrl, out var site))
        {
            SetStatus("Lista recibida, pero la URL de la web no es válida.", true);
            return;
        }

        var endpoint = new Uri(site, "/api/v1/legion/roster");
        var at = utcNow();
        var body = BuildReport(roster, at);

        // Don't send again if nothing changed in the roster and it's recent.
        lock (gate)
        {
            // This suppresses a resend only when the body is identical and under 30 minutes old.
            // The body holds lastOnline seconds and other member data, so any change there counts
            // as new.
            if (lastSent is { } last && last.Body == body && at - last.At < ResendSame)
            {
                SetStatus("Lista de " + roster.Name + " sin cambios; ya estaba enviada.", false);
                return;
            }
            // This records the send before it happens, so a second roster arriving while this one
            // is in flight is skipped as a duplicate. A failed send forgets it, so an identical
            // roster goes out again.
            lastSent = (body, at);
        }

        LastSend = SendAsync(endpoint, opt.Token.Trim(), body, roster.Members.Count);
    }

    private async Task SendAsync(Uri endpoint, string token, string body, int count)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
            {
                Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json"),
            };
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            using var response = await http.SendAsync(request).ConfigureAwait(false);

            // 401 gets its own message because the fix is to link the meter again, not to retry.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                SetStatus("Lista recibida, pero el Web ha rechazado el token del meter: úsa /meter vincular de nuevo.", true);
                lock (gate) lastSent = null;
                return;
            }
            if (!response.IsSuccessStatusCode)
            {
                // The server's "error" string chooses the message. Only "patch_outdated" gets a
                // tailored text; otherwise the HTTP code is shown when no error field is given.
                var problem = ReadField(await ReadBodyAsync(response).ConfigureAwait(false), "error");
                var message = problem is "patch_outdated"
                    ? "Lista recibida, pero la Web exige un cliente más nuevo del Aion2 (dStone y DActionbar.dll). La lista se enviará en cuanto se acceda desde uno actualizado."
                    : "Lista recibida, pero la Web rechazó el envío." + (problem is null ? $" El servidor respondió HTTP {(int)response.StatusCode}." : $" Error: {problem}");
                SetStatus(message, true);
                lock (gate) lastSent = null;
                logger.LogDebug("Legion roster rejected by Web: {Status} {Problem}", (int)response.StatusCode, problem);
                return;
            }

            // A success body that is empty, not JSON, or has no string "legion" field yields a
            // null link, and LinkStatus is left as it was.
            var (link, linkFail, linkRetry) = LinkOutcome(ReadField(await ReadBodyAsync(response).ConfigureAwait(false), "legion"));
            // The name comes from the tracker's current roster at reply time, which may differ
            // from the one that was sent.
            SetStatus($"Lista de {tracker.Current?.Name} enviada a la Web ({count} miembros).", false);
            if (link is not null)
            {
                SetLink(link, linkFail);
                if (linkFail) logger.LogDebug("Linking the legion: {Reason}", link);
                // Forget the last send so the next roster goes out again and the link is retried.
                if (linkRetry) lock (gate) lastSent = null;
            }
            logger.LogDebug("Legion roster sent to Web");
        }
        catch (Exception reason) when (reason is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            // HttpClient reports its 10-second timeout as TaskCanceledException, so it gets the
            // wording for a timeout.
            var timeout = reason is TaskCanceledException;
            SetStatus("Lista recibida, pero no se pudo enviar a la Web" + $"{(timeout ? " (ha agotado el tiempo de espera)" : $": {reason.Message}")}.", true);
            lock (gate) lastSent = null;
            logger.LogDebug("Could not send legion roster to Web: {Reason}", reason.Message);
        }
    }

    private static async Task<string> ReadBodyAsync(HttpResponseMessage response)
    {
        try
        {
            return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }
        catch (Exception reason) when (reason is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            // An unreadable body is treated as empty, so ReadField returns null and the send is
            // not reported as failed.
            return string.Empty;
        }
    }

    /// <summary>One string field of the server's response; null if it's missing or the body isn't
    /// a JSON object.</summary>
    private static string? ReadField(string json, string name)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var document = JsonDocument.Parse(json);
            // This returns null rather than throwing for an array, a number or a non-string field.
            return document.RootElement.ValueKind == JsonValueKind.Object && document.RootElement.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>When the member was last online, in Unix seconds to send in the report. null if
    /// it's unknown, before 2020 or more than a day in the future.</summary>
    internal static long? LastOnlineSeconds(DateTime? lastOnlineUtc, DateTime nowUtc)
        => lastOnlineUtc is { } at && at > new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc) && at < nowUtc.AddDays(1)
            ? new DateTimeOffset(DateTime.SpecifyKind(at, DateTimeKind.Utc)).ToUnixTimeSeconds()
            : null;

    public static string BuildReport(LegionRoster roster) => BuildReport(roster, DateTime.UtcNow);

    /// <summary>
    /// A fixed nowUtc makes the report deterministic for a given roster, so the string compare in
    /// Share can detect an unchanged roster. Any rank other than Leader or Officer is sent as
    /// "miembro".
    /// </summary>
    internal static string BuildReport(LegionRoster roster, DateTime nowUtc) => JsonSerializer.Serialize(new
    {
        format = 1,
        server = roster.ServerId,
        legion = roster.Name,
        leader = roster.Leader,
        client = ClientName,
        members = roster.Members.Select(m => new
        {
            name = m.Name,
            level = m.Level,
            rank = m.Rank switch { LegionRank.Leader => "lider", LegionRank.Officer => "oficial", _ => "miembro" },
            itemLevel = m.ItemLevel,
            combatPower = m.CombatPower,
            lastOnline = LastOnlineSeconds(m.LastOnlineUtc, nowUtc),
        }),
    });

    private static readonly string ClientName = "dallarix-meter/" + (Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "dev");

    public void Dispose()
    {
        tracker.RosterChanged -= Share;
        http.Dispose();
    }
}
