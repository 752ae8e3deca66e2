/*
 * Polls a remote JSON manifest on a timer and keeps the latest result in properties, raising
 * Changed whenever the state or progress moves. InstallAsync uses the manifest from the last
 * successful check. It streams the package into a scratch folder under the app directory with a
 * size cap, verifies it, unpacks it to a staging folder and launches a PowerShell script that
 * carries out the swap. One CancellationTokenSource, cancelled by Dispose, ends the loop, pending
 * checks and downloads. Release notes of the installed build are read lazily from a JSON file
 * beside the executable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AionDpsMeter.Core.Services;
using Microsoft.Extensions.Logging;

namespace AionDpsMeter.Services.Services.Update;

/// <summary>Busca actualizaciones del meter, las descarga y arranca el cambio de versión.</summary>
public sealed class UpdateCheckerService : IDisposable
{
    public const string ExeName = "PridetixMeter.exe";
    public const string LegacyExeName = "AionDpsMeter.UI.exe";
    public const string WorkFolder = "_update";

    public static readonly Uri ManifestUri = new("https://cdn.pridetix.example/meter/latest.json");

    private static readonly TimeSpan Interval = TimeSpan.FromHours(6);
    /// <summary>
    /// The HttpClient has no timeout of its own, so this limit, applied through a token, is the
    /// only bound on a manifest request.
    /// </summary>
    private static readonly TimeSpan CheckTimeout = TimeSpan.FromSeconds(15);

    private readonly HttpClient http;
    private readonly ILogger? logger;
    private readonly string appDir;
    private readonly Uri manifestUri;

    public UpdateCheckerService(ILogger<UpdateCheckerService> logger)
        : this(logger, new HttpClientHandler(), AppContext.BaseDirectory, System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version)
    {
    }

    /// <summary>
    /// The version, handler, directory and manifest address can all be injected here. A missing
    /// version becomes 0.0.0 before normalization.
    /// </summary>
    internal UpdateCheckerService(ILogger? logger, HttpMessageHandler handler, string appDir, Version? currentVersion, Uri? manifestUri = null)
    {
        this.manifestUri = manifestUri ?? ManifestUri;
        this.logger = logger;
        this.appDir = Path.TrimEndingDirectorySeparator(appDir);
        CurrentVersion = UpdateManifest.Normalize(currentVersion ?? new Version(0, 0, 0));
        // The timeout is infinite so that long downloads are never cut off. Checks get their own
        // deadline from CheckTimeout, while downloads stop only when the lifetime token is
        // cancelled.
        http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"dallarix-meter/{CurrentVersion}");
    }

    public Version CurrentVersion { get; }
    public UpdateManifest? Available { get; private set; }
    public UpdateStage Stage { get; private set; }
    public int Progress { get; private set; }
    public string? Error { get; private set; }

    public event Action? Changed;

    private IReadOnlyList<ReleaseNote>? installedNotes;
    private readonly CancellationTokenSource lifetime = new();

    public IReadOnlyList<ReleaseNote> InstalledNotes =>
        installedNotes ??= LoadInstalledNotes();

    /// <summary>Comprueba al arrancar y luego cada <see cref="Interval"/> mientras el meter siga abierto.</summary>
    public void Start() => _ = LoopAsync();

    /// <summary>
    /// Checks once immediately, then again after each tick. Cancelling the lifetime token makes
    /// WaitForNextTickAsync throw, and the catch below ends the loop quietly.
    /// </summary>
    private async Task LoopAsync()
    {
        using var timer = new PeriodicTimer(Interval);
        try
        {
            while (true)
            {
                await CheckAsync().ConfigureAwait(false);
                if (!await timer.WaitForNextTickAsync(lifetime.Token).ConfigureAwait(false))
                    return;
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>Consulta el manifiesto. Nunca lanza: un fallo devuelve null y la app sigue igual.</summary>
    public async Task<UpdateManifest?> CheckAsync()
    {
        // The linked token cancels on either Dispose or the timeout. Either way the request
        // throws, and the catch turns that into a null result.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        timeout.CancelAfter(CheckTimeout);
        try
        {
            var json = await http.GetStringAsync(manifestUri, timeout.Token).ConfigureAwait(false);
            // Available is replaced only after a successful parse, so a failed check leaves the
            // previous manifest available to InstallAsync.
            Available = UpdateManifest.Parse(json, manifestUri);
            Error = null;
            Changed?.Invoke();
            return Available;
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            logger?.LogInformation(e, "Update check failed");
            return null;
        }
    }

    public async Task<UpdateCheckOutcome> CheckNowAsync()
    {
        var update = await CheckAsync().ConfigureAwait(false);
        // Any failure inside CheckAsync maps to Failed. Otherwise the result depends only on
        // whether the manifest is newer than CurrentVersion.
        return update is null ? UpdateCheckOutcome.Failed
            : update.IsNewerThan(CurrentVersion) ? UpdateCheckOutcome.Newer
            : UpdateCheckOutcome.UpToDate;
    }

    /// <summary>
    /// Descarga y lanza el cambio de versión. No cierra la app: de eso se encarga el script,
    /// cuando ya no se puede reemplazar nada. Devuelve false si no hay ninguna versión disponible.
    /// </summary>
    public async Task<bool> InstallAsync()
    {
        // Taking a local copy keeps a check that finishes during the install from changing which
        // package is used.
        var update = Available;
        if (update is null)
            return false;
        // The folder is wiped first because ExtractToDirectory throws when a file already exists,
        // and a leftover zip or staging folder from an earlier attempt would break the next
        // install.
        var work = Path.Combine(appDir, WorkFolder);
        if (Directory.Exists(work))
            Directory.Delete(work, true);
        Directory.CreateDirectory(work);

        var zip = Path.Combine(work, "meter.zip");
        // Unlike CheckAsync, download, verification and extraction errors propagate to the caller.
        await DownloadAsync(update, zip).ConfigureAwait(false);

        SetStage(UpdateStage.Checking);
        // The file is checked against the published hash and size before anything is unpacked.
        if (!UpdateManifest.FileMatches(zip, update.Sha256, update.Size))
            throw new InvalidDataException("El archivo descargado no coincide con la versión publicada. Prueba de nuevo más tarde.");
        var staging = Path.Combine(work, "staging");
        // Si llega a medias o una pieza está dañada no hay ningún cambio.
        ZipFile.ExtractToDirectory(zip, staging);
        var exe = Path.Combine(staging, ExeName);
        if (!File.Exists(exe))
            // El cambio anterior se llamaba AionDpsMeter.UI.exe: sus paquetes no traen el nuevo nombre.
            throw new InvalidDataException(
                $"El archivo descargado no es del meter (falta {ExeName}). Prueba de nuevo más tarde.");

        // This is reached only after the package has been verified and the executable has been
        // found in staging.
        StartUpdater(work, staging);
        return true;
    }

    private async Task DownloadAsync(UpdateManifest update, string path)
    {
        // ResponseHeadersRead streams the body instead of buffering it in memory.
        using var response = await http.GetAsync(update.Url, HttpCompletionOption.ResponseHeadersRead, lifetime.Token).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        await using var source = await response.Content.ReadAsStreamAsync(lifetime.Token).ConfigureAwait(false);
        await using var target = File.Create(path);
        var buffer = new byte[81920];
        long done = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, lifetime.Token).ConfigureAwait(false)) > 0)
        {
            done += read;
            if (done > update.Size)
                // Más grande de la cuenta: fuera antes de verificar nada.
                throw new InvalidDataException("El archivo descargado es más grande que la versión publicada. Prueba de nuevo más tarde.");
            await target.WriteAsync(buffer.AsMemory(0, read), lifetime.Token).ConfigureAwait(false);
            // The arithmetic is done in long so done * 100 cannot overflow. With Size 2,000,000
            // and done 500,000 the result is 25. Changed fires only when the whole percentage
            // changes, so a download raises it about 100 times at most.
            var pct = (int)(done * 100 / update.Size);
            if (pct != Progress)
            {
                Progress = pct;
                Changed?.Invoke();
            }
        }
    }

    private void StartUpdater(string work, string staging)
    {
        // El script de la versión nueva; si el paquete no lo trae, el de la versión instalada.
        var fromPackage = Path.Combine(staging, "Updater", "actualizar.ps1");
        var source = File.Exists(fromPackage) ? fromPackage : Path.Combine(appDir, "Updater", "actualizar.ps1");
        // The script runs from a copy in the work folder, not from the app or staging directory it
        // is given to operate on.
        var script = Path.Combine(work, "actualizar.ps1");
        File.Copy(source, script, true);

        // The full path under the system directory avoids depending on PATH to find Windows
        // PowerShell.
        var shell = Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe");
        var psi = new ProcessStartInfo(shell)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = work,
        };
        // Each ArgumentList entry is quoted separately, so paths with spaces reach the script
        // intact. This process's id and the executable name go with them.
        foreach (var argument in new[]
        {
            "-NoProfile", "-ExecutionPolicy", "Bypass", "-File", script,
            "-AppDir", appDir, "-StagingDir", staging,
            "-ProcessId", Environment.ProcessId.ToString(), "-ExeName", ExeName,
        })
            psi.ArgumentList.Add(argument);

        // The process is not awaited. This method returns while the script runs.
        Process.Start(psi);
        logger?.LogInformation("Updater started for {Version}; the meter closes now.", Available?.Version);
    }

    /// <summary>
    /// FileNotFoundException and DirectoryNotFoundException derive from IOException, so a missing
    /// file also yields an empty list. Bad JSON is handled inside ParseList.
    /// </summary>
    private IReadOnlyList<ReleaseNote> LoadInstalledNotes()
    {
        try
        {
            return ReleaseNote.ParseList(File.ReadAllText(Path.Combine(appDir, "novedades.json")));
        }
        catch (IOException)
        {
            // No existe (notas vacías) o está bloqueado; no merece fallar al arrancar.
            return [];
        }
    }

    /// <summary>
    /// Changed is always raised, and Progress changes only when a value is passed in.
    /// </summary>
    private void SetStage(UpdateStage stage, int? progress = null)
    {
        Stage = stage;
        if (progress is { } p)
            Progress = p;
        Changed?.Invoke();
    }

    public void Dispose()
    {
        // The token is cancelled before the client is disposed, which stops the loop and any
        // in-flight check or download.
        lifetime.Cancel();
        http.Dispose();
    }
}
/// <summary>
/// Entries whose version UpdateManifest.TryParseVersion rejects are dropped. A missing date becomes
/// empty, and the result is sorted newest first by Version, comparing components numerically.
/// </summary>
public sealed record ReleaseNote(Version Version, string Date, IReadOnlyList<string> Notes)
{
    /// <summary>Lee novedades.json y descarta las ignoradas. JSON roto o ausente no es error: no hay nada que mostrar.</summary>
    public static IReadOnlyList<ReleaseNote> ParseList(string json)
    {
        List<RawNote>? raw;
        try
        {
            raw = JsonSerializer.Deserialize<List<RawNote>>(json);
        }
        catch (JsonException)
        {
            return [];
        }

        // A JSON null yields a null list, and null array elements reach n?.Version. Both cases end
        // up as no notes rather than an exception.
        return (raw ?? [])
            .Select(n => UpdateManifest.TryParseVersion(n?.Version, out var v)
                ? new ReleaseNote(v, n!.Date ?? string.Empty, Clean(n.Notes))
                : null)
            .OfType<ReleaseNote>()
            .OrderByDescending(n => n.Version)
            .ToArray();
    }

    /// <summary>
    /// Drops null and blank lines and trims the rest, so [" a ", "", null] becomes ["a"].
    /// </summary>
    internal static string[] Clean(List<string>? notes) =>
        (notes ?? [])
        .Where(n => !string.IsNullOrWhiteSpace(n))
        .Select(n => n.Trim())
        .ToArray();

    /// <summary>
    /// Every property is nullable because any key can be missing. The attributes map the lowercase
    /// JSON keys.
    /// </summary>
    private sealed record RawNote(
        [property: System.Text.Json.Serialization.JsonPropertyName("version")] string? Version,
        [property: System.Text.Json.Serialization.JsonPropertyName("date")] string? Date,
        [property: System.Text.Json.Serialization.JsonPropertyName("notes")] List<string>? Notes);
}
