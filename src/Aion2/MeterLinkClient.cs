using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using AionDpsMeter.Services.Services.Settings;

namespace AionDpsMeter.Services.Aion2;

/// <summary>
/// Pairing code handed out when a meter link starts; the owner confirms it to link the meter.
/// </summary>
public sealed record MeterLinkCode(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("pollId")] string PollId,
    [property: JsonPropertyName("expiresInSeconds")] int ExpiresInSeconds,
    [property: JsonPropertyName("command")] string Command);

/// <summary>
/// Outcome of asking the server to verify <c>(character, server)</c> for the owner.
/// <see cref="Verified"/> is what the UI branches on;
/// <see cref="Message"/> is shown to the owner essentially verbatim.
/// </summary>
public sealed record CharacterVerification(bool Verified, string Message, string Code = "");

public sealed class MeterLinkClient
{
    // Optional fields are left out instead of being sent as explicit nulls.
    private static readonly JsonSerializerOptions OmitNulls = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private readonly IAppSettingsService settings;
    private readonly HttpClient http;
    private readonly TimeSpan pollInterval;

    public MeterLinkClient(IAppSettingsService settings)
        : this(settings, new HttpClientHandler(), TimeSpan.FromSeconds(3))
    {
    }

    /// <summary>Seam for tests.</summary>
    internal MeterLinkClient(IAppSettingsService settings, HttpMessageHandler handler, TimeSpan pollInterval)
    {
        this.settings = settings;
        this.pollInterval = pollInterval;
        // The client is owned by this instance and is never disposed here.
        http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) };
    }

    /// <summary>
    /// Any base URL is reduced to its root, so every relative path below resolves from "/"
    /// regardless of any path in the configured endpoint.
    /// </summary>
    private Uri? BaseUri => FieldBossReporter.TryGetEndpoint(settings.FieldBossApiUrl, out var endpoint)
        ? new Uri(endpoint, "/")
        : null;

    public bool IsLinked => !string.IsNullOrWhiteSpace(settings.FieldBossApiToken);

    public Uri? ApprovalPage(MeterLinkCode code)
    {
        var baseUri = BaseUri;
        return baseUri is null
            ? null
            : new Uri(baseUri, "cuenta?codigo=" + Uri.EscapeDataString(code.Code));
    }

    public Uri? LegionPage(int serverId, string legion)
    {
        var baseUri = BaseUri;
        return baseUri is null
            ? null
            : new Uri(baseUri, $"legiones?region=eu&servidor={serverId}&nombre={Uri.EscapeDataString(legion)}");
    }

    /// <summary>
    /// Character-management URL with the meter's characters pre-filled (<c>?pjs=Nombre~Servidor|…</c>).
    /// Returns null when the meter knows no character yet. <paramref name="characters"/>: (name, server) pairs.
    /// </summary>
    public Uri? CharacterSuggestionsPage(IEnumerable<(string Name, string Server)> characters)
    {
        var baseUri = BaseUri;
        if (baseUri is null)
            return null;

        // The page splits on '|' and '~'; strip the separators from the values too so a
        // crafted character name can't smuggle two entries through one parse.
        string Sanitize(string value) => value.Replace("|", "").Replace("~", "").Trim();

        // Blank names are dropped before sanitising, but a name made only of '|' or '~' still
        // becomes an empty entry after Sanitize. Duplicates are matched on the sanitised name
        // ignoring case, so the first server seen for a name wins, and at most 12 entries are
        // kept.
        var unique = characters.Where(c => !string.IsNullOrWhiteSpace(c.Name))
            .Select(c => (Name: Sanitize(c.Name), Server: Sanitize(c.Server ?? "")))
            .DistinctBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
            .Take(12);
        var encoded = string.Join("|", unique.Select(c =>
            c.Server.Length > 0 ? c.Name + "~" + c.Server : c.Name));
        // The joined list is escaped as a single value, so the '|' and '~' separators arrive
        // percent-encoded in the query.
        return encoded.Length == 0 ? null : new Uri(baseUri, "cuenta?pjs=" + Uri.EscapeDataString(encoded));
    }

    /// <summary>
    /// Ask the server to verify this character for the owner, proving ownership with the meter's own read.
    /// </summary>
    public async Task<CharacterVerification> VerifyCharacterAsync(
        string name, int serverId, int classId, int level, int combatPower,
        CancellationToken cancellation = default)
    {
        var token = (settings.FieldBossApiToken ?? string.Empty).Trim();
        // Without a token, or with an invalid URL, no request is sent and the failure message
        // comes back without a "(respuesta …)" suffix.
        if (token.Length == 0)
            return new CharacterVerification(false, "Vincula antes el meter con tu Discord (Ajustes → Compartir).");
        var baseUri = BaseUri;
        if (baseUri is null)
            return new CharacterVerification(false, "La URL del bot no es válida.");

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(baseUri, "api/v1/meter/verify-character"));
            // Zero or negative class, level and combat power become null, and OmitNulls then drops
            // them from the body, so the server never receives a placeholder value for a field the
            // meter has not read yet.
            request.Content = JsonContent.Create(new
            {
                name,
                server_id = serverId,
                class_id = classId > 0 ? classId : (int?)null,
                level = level > 0 ? level : (int?)null,
                combat_power = combatPower > 0 ? combatPower : (int?)null
            }, options: OmitNulls);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            using var response = await http.SendAsync(request, cancellation).ConfigureAwait(false);
            var raw = await response.Content.ReadAsStringAsync(cancellation).ConfigureAwait(false);
            string? result = null;
            string? error = null;
            try
            {
                // A body that is empty or not JSON throws JsonException, which is swallowed: both
                // reason codes stay null and only the status code drives the message.
                using var document = JsonDocument.Parse(raw);
                // GetString throws InvalidOperationException when "result" is not a JSON string,
                // and nothing here catches that.
                if (document.RootElement.TryGetProperty("result", out var r)) result = r.GetString();
                if (document.RootElement.TryGetProperty("error", out var e)) error = e.GetString();
            }
            catch (JsonException)
            {
            }

            // The status code plus the server's own reason code, so a failure can be read off a screenshot.
            var detail = $"{(int)response.StatusCode} {result ?? error}".Trim();
            // The status and reason code are mapped first and Code is attached afterwards, so
            // VerificationMessage stays a pure function of its inputs and can be exercised without
            // HTTP.
            var mapped = VerificationMessage((int)response.StatusCode, result, error, name) with { Code = detail };
            // Keep the mapped message so it stays actionable, but add the code so a report still carries it.
            return mapped.Verified
                ? mapped
                : mapped with { Message = mapped.Message + " (respuesta " + detail + ")" };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new CharacterVerification(false, "No se pudo conectar con Pridetix. Revisa tu conexión e inténtalo de nuevo.");
        }
    }

    /// <summary>
    /// Tells the owner which outcome the server announced and what to do next.
    /// </summary>
    internal static CharacterVerification VerificationMessage(int status, string? result, string? error, string name) =>
        (status, result ?? error) switch
        {
            (200, "already_verified") => new CharacterVerification(true, name + " ya estaba verificado en tu cuenta de Pridetix."),
            (200, _) => new CharacterVerification(true, name + " verificado con el meter: ya aparece como tuyo en Mi cuenta de pridetix.example."),
            (404, "not_added") => new CharacterVerification(false,
                "Primero añade a " + name + " en Mi cuenta de pridetix.example (Añadir personaje) y luego pulsa Verificar aquí."),
            (404, _) => new CharacterVerification(false,
                "La web oficial de AION2 aún no muestra a " + name + " en tu servidor. Prueba de nuevo más tarde."),
            (503, "verification_disabled") => new CharacterVerification(false, "La verificación con el meter no está disponible ahora mismo."),
            (409, _) => new CharacterVerification(false,
                "Otra cuenta de Discord ya tiene verificado a " + name + ". Si es tuyo, verifícalo en Mi cuenta de la web cambiando el título."),
            (400, _) => new CharacterVerification(false,
                "Pridetix no aceptó «" + name + "» con ese servidor. Teletranspórtate o cambia de zona (con pantalla de carga) para que el meter lo lea de nuevo y pulsa Verificar otra vez; si sigue igual, avisa en Discord."),
            (401, _) => new CharacterVerification(false, "Pridetix ya no reconoce este meter. Vuelve a vincularlo en Ajustes → Compartir."),
            (429, _) => new CharacterVerification(false, "Demasiados intentos seguidos. Espera un minuto."),
            _ => new CharacterVerification(false, "La web oficial de AION2 o Pridetix no responden ahora. Inténtalo en unos minutos.")
        };

    public async Task<MeterLinkCode> StartAsync(CancellationToken cancellation = default)
    {
        var baseUri = BaseUri ?? throw new InvalidOperationException("La URL del bot no es válida.");
        using var response = await http.PostAsJsonAsync(new Uri(baseUri, "api/v1/link/start"), new { }, cancellation).ConfigureAwait(false);
        // Unlike polling, a failed start throws, so the caller has to handle HttpRequestException.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<MeterLinkCode>(cancellation).ConfigureAwait(false)
               ?? throw new InvalidOperationException("Respuesta vacía del bot.");
    }

    /// <summary>
    /// Polls until the owner confirms in Discord, the pairing expires, or cancellation fires.
    /// </summary>
    public async Task<bool> WaitForApprovalAsync(MeterLinkCode code, CancellationToken cancellation)
    {
        var baseUri = BaseUri ?? throw new InvalidOperationException("La URL del bot no es válida.");
        // The deadline is fixed once from ExpiresInSeconds; a zero or negative value skips the
        // loop and returns false without polling.
        var deadline = DateTime.UtcNow.AddSeconds(code.ExpiresInSeconds);

        while (DateTime.UtcNow < deadline)
        {
            // The delay comes before the first poll, giving the owner time to confirm.
            // Cancellation throws out of this method rather than returning false.
            await Task.Delay(pollInterval, cancellation).ConfigureAwait(false);
            try
            {
                // A timeout of the 10-second client surfaces as TaskCanceledException, which is
                // not caught here and ends the wait.
                using var response = await http
                    .PostAsJsonAsync(new Uri(baseUri, "api/v1/link/poll"), new { pollId = code.PollId }, cancellation)
                    .ConfigureAwait(false);
                // A 404 ends polling at once, while any other non-success status keeps polling
                // until the deadline.
                if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                    return false; // expired or unknown
                if (!response.IsSuccessStatusCode)
                    continue;

                var poll = await response.Content.ReadFromJsonAsync<MeterLinkPoll>(cancellation).ConfigureAwait(false);
                // "linked" without a non-blank token is treated as still pending, so a token is
                // stored only when it can be used.
                if (poll?.Status == "linked" && !string.IsNullOrWhiteSpace(poll.Token))
                {
                    // Storing the token makes IsLinked true and enables both sharing options in
                    // the same step.
                    settings.FieldBossApiToken = poll.Token;
                    settings.ShareFieldBosses = true;
                    settings.ShareBossLists = true;
                    return true;
                }
            }
            catch (HttpRequestException)
            {
                // Transient network hiccup: keep polling until the deadline.
            }
        }

        return false;
    }
}

internal sealed record MeterLinkPoll([property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("token")] string? Token);
