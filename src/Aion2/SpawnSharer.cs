using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json.Serialization;
using AionDpsMeter.Services.Services.Settings;
using Microsoft.Extensions.Logging;

namespace AionDpsMeter.Services.Aion2;

/// <summary>Un monstruo visto por la comunidad: el centro de una celda y cuántas veces se contó allí.</summary>
public sealed record CommunitySpawn(int NpcId, float X, float Y, int Count);

/// <summary>Comparte con la comunidad los monstruos que mapea, y lee lo que han mapeado los demás.
/// La pasada pesa mucho, así que se hace cada diez minutos, en lote, y no por aparición.</summary>
public sealed partial class SpawnSharer : IDisposable
{
    public static readonly TimeSpan Every = TimeSpan.FromMinutes(10);

    /// <summary>Cuánto se guarda lo que ha mapeado la comunidad en un mapa antes de volver a pedirlo.</summary>
    internal static readonly TimeSpan KeepCommunity = TimeSpan.FromMinutes(30);

    /// <summary>Con qué se identifica la aplicación en las peticiones.</summary>
    private static readonly string ClientName = "dallarix-meter/" + (Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "dev");

    private readonly SpawnPoints spawns;
    private readonly Func<(bool On, string ApiUrl, string Token)> options;
    private readonly ILogger logger;
    private readonly HttpClient http;
    private readonly Func<DateTime> utcNow;
    private readonly Dictionary<SpawnCell, int> pending = new();
    private readonly Dictionary<int, (DateTime When, IReadOnlyList<CommunitySpawn> Spawns)> community = new();
    private readonly object gate = new();
    private Timer? timer;

    public SpawnSharer(SpawnPoints spawns, IAppSettingsService settings, ILogger<SpawnSharer> logger)
        : this(spawns, () => (settings.ShareFieldBosses && settings.SharePetSpawns, settings.FieldBossApiUrl, settings.FieldBossApiToken), logger, new HttpClientHandler(), () => DateTime.UtcNow) { }

    internal SpawnSharer(SpawnPoints spawns, Func<(bool On, string ApiUrl, string Token)> options, ILogger logger,
                         HttpMessageHandler handler, Func<DateTime> utcNow)
    {
        this.spawns = spawns;
        this.options = options;
        this.logger = logger;
        this.utcNow = utcNow;
        http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd(ClientName);
        spawns.Counted += OnCounted;
    }

    public event Action? StatusChanged;
    public string Status { get; private set; } = "Desactivado.";

    /// <summary>Lo que está mapeado y aún no se ha subido.</summary>
    internal int PendingCount { get { lock (gate) return pending.Count; } }

    /// <summary>Cuántas celdas se suben como mucho en cada envío.</summary>
    public const int MaxCellsPerBatch = 500;

    /// <summary>Que una charla caída no enganche miles de muestras en memoria: más allá se desechan
    /// las celdas nuevas, y las ya guardadas siguen contando.</summary>
    private const int MaxPending = 5_000;

    public void Start()
    {
        // The ??= keeps repeated Start calls to a single timer. The first upload comes one
        // interval after starting, not immediately.
        timer ??= new Timer(state => _ = FlushAsync(), null, Every, Every);
    }

    private void OnCounted(SpawnCell cell)
    {
        if (!IsOn) return;
        lock (gate) if (pending.ContainsKey(cell) || pending.Count < MaxPending) pending[cell] = pending.GetValueOrDefault(cell) + 1;
    }

    /// <summary>Envía lo guardado y resetea.</summary>
    internal async Task FlushAsync()
    {
        List<KeyValuePair<SpawnCell, int>> batch;
        lock (gate)
        {
            // When nothing is pending, no request is made and the status stays as it was.
            if (pending.Count == 0) return;
            // At most MaxCellsPerBatch cells leave per tick, and the rest wait for the next one.
            // Dictionary order decides which cells go first.
            batch = pending.Take(MaxCellsPerBatch).ToList();
            foreach (var (cell, _) in batch) pending.Remove(cell);
        }
        var endpoints = Endpoints();
        // The batch has already left the pending map, so when sharing is off or has no token these
        // counts are discarded rather than kept for later.
        if (endpoints is null) return;          // se descarta: el usuario no se ha suscrito
        var points = batch.Count + " puntos";

        var cells = batch.Select(c => new CellBody(c.Key.MapId, c.Key.NpcId, c.Key.CellX, c.Key.CellY,
                                                   Math.Min(c.Value, 1000))).ToList();
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, endpoints.Value.Submit);
            request.Headers.Add("X-Field-Boss-Token", endpoints.Value.Token);
            request.Content = new StringContent(System.Text.Json.JsonSerializer.Serialize(new { cells = cells }),
                                                System.Text.Encoding.UTF8, "application/json");
            using var response = await http.SendAsync(request).ConfigureAwait(false);
            SetStatus(response.IsSuccessStatusCode ? $"Marcas compartidas: {points}." : string.Format(Texts.Current.ReportFailed, (int)response.StatusCode));
            if (!response.IsSuccessStatusCode)
            {
                // Only failed answers re-queue; counts are added to any that arrived for the same
                // cell during the send.
                lock (gate) foreach (var (cell, count) in batch) pending[cell] = pending.GetValueOrDefault(cell) + count;
            }
        }
        catch (Exception ex)
        {
            logger.LogInformation(ex, "No se pudo compartir");
            SetStatus(string.Format(Texts.Current.ReportError, ex.Message));
            // Timeouts after the 15-second limit also land here. Re-queued cells are added
            // regardless of MaxPending.
            lock (gate) foreach (var (cell, count) in batch) pending[cell] = pending.GetValueOrDefault(cell) + count;
        }
    }

    /// <summary>Sharing is on, with a token and a valid URL.</summary>
    public bool IsOn => Endpoints() is not null;

    private (Uri Submit, Uri Base, string Token)? Endpoints()
    {
        var o = options();
        // A null or whitespace-only token counts as none.
        var token = (o.Token ?? string.Empty).Trim();
        if (!o.On || token.Length == 0 || !FieldBossReporter.TryGetEndpoint(o.ApiUrl, out var endpoint)) return null;
        // La base absoluta, con la barra al final: sin ella resolver "spawns" se lo come el último
        // tramo de la ruta, como en el conteo de los bosses.
        return (new Uri(endpoint, "meter/spawns"), new Uri(endpoint, "./"), token);
    }

    private void SetStatus(string text)
    {
        // An identical text raises no event, so two successes with the same point count notify
        // once.
        if (Status == text) return;
        Status = text;
        StatusChanged?.Invoke();
    }

    // Los contratos llevan los nombres que acuerdan cliente y servicio.
    private sealed record CellBody([property: JsonPropertyName("map")] int Map, [property: JsonPropertyName("npc")] int Npc,
                                   [property: JsonPropertyName("x")] int X, [property: JsonPropertyName("y")] int Y,
                                   [property: JsonPropertyName("count")] int Count);
    private sealed record CommunityReply([property: JsonPropertyName("cells")] List<CellBody>? Cells);

    public void Dispose()
    {
        // Unsubscribing first stops new counts from arriving while the timer and client are torn
        // down.
        spawns.Counted -= OnCounted;
        timer?.Dispose();
        http.Dispose();
    }
}
