/*
 * Keeps the app settings in one JSON file, loaded once when the service is built and held in
 * memory. Each property reads the in-memory values. Each setter goes through Set, which applies
 * the change and rewrites the whole file under a lock. Set then raises SettingsChanged. A file
 * that is missing, unreadable or invalid JSON leaves every value at its default.
 */
using System.Text.Json;

namespace AionDpsMeter.Services.Services.Settings;

/// <summary>The settings kept in <see cref="UserDataPaths.SettingsFilePath"/> as JSON.</summary>
public sealed class AppSettingsService : IAppSettingsService
{
    /// <summary>
    /// Writes indented JSON, so the file stays readable by hand.
    /// </summary>
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    private readonly string path;
    /// <summary>
    /// Serializes the change-and-write sequence, so two setters never write the file at the same
    /// time.
    /// </summary>
    private readonly object gate = new();
    private readonly Values values;

    public AppSettingsService() : this(UserDataPaths.SettingsFilePath) { }

    /// <summary>Loads the file at <paramref name="path"/>; a missing or unreadable one gives the defaults.</summary>
    internal AppSettingsService(string path)
    {
        this.path = path;
        try
        {
            // A file holding the JSON literal null deserializes to null, which also falls back to
            // defaults.
            values = File.Exists(path) ? JsonSerializer.Deserialize<Values>(File.ReadAllText(path)) ?? new() : new();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            values = new();
        }
    }

    /// <summary>
    /// Every setter rewrites the file and raises SettingsChanged, even when the new value equals
    /// the old one.
    /// </summary>
    public string FieldBossApiUrl { get => values.FieldBossApiUrl; set => Set(() => values.FieldBossApiUrl = value); }
    public string FieldBossApiToken { get => values.FieldBossApiToken; set => Set(() => values.FieldBossApiToken = value); }
    public bool ShareFieldBosses { get => values.ShareFieldBosses; set => Set(() => values.ShareFieldBosses = value); }
    public bool ShareBossLists { get => values.ShareBossLists; set => Set(() => values.ShareBossLists = value); }
    public bool SharePetSpawns { get => values.SharePetSpawns; set => Set(() => values.SharePetSpawns = value); }
    public string FieldBossDeviceKey { get => values.FieldBossDeviceKey; set => Set(() => values.FieldBossDeviceKey = value); }
    public string TrackedFieldBossIds { get => values.TrackedFieldBossIds; set => Set(() => values.TrackedFieldBossIds = value); }
    public string FavoriteBossSyncState { get => values.FavoriteBossSyncState; set => Set(() => values.FavoriteBossSyncState = value); }
    public string LastCharacterName { get => values.LastCharacterName; set => Set(() => values.LastCharacterName = value); }

    public event EventHandler? SettingsChanged;

    /// <summary>Every set saves the whole file, then tells the listeners.</summary>
    private void Set(Action change)
    {
        lock (gate)
        {
            change();
            try
            {
                // GetFullPath gives a bare file name a directory, so GetDirectoryName does not
                // return an empty path here.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
                File.WriteAllText(path, JsonSerializer.Serialize(values, Indented));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The value still holds for this run.
            }
        }
        // Raised after the lock is released and even when the write failed, so listeners run
        // without holding the gate.
        SettingsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Property names are the JSON keys. Keys missing from the file keep these defaults.
    /// </summary>
    private sealed class Values
    {
        public string FieldBossApiUrl { get; set; } = string.Empty;
        public string FieldBossApiToken { get; set; } = string.Empty;
        public bool ShareFieldBosses { get; set; }
        public bool ShareBossLists { get; set; }
        public bool SharePetSpawns { get; set; }
        public string FieldBossDeviceKey { get; set; } = string.Empty;
        public string TrackedFieldBossIds { get; set; } = string.Empty;
        public string FavoriteBossSyncState { get; set; } = string.Empty;
        public string LastCharacterName { get; set; } = string.Empty;
    }
}
