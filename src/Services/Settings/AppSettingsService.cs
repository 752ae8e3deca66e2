namespace AionDpsMeter.Services.Services.Settings;

// SKELETON: storage comes with the settings issue.
/// <summary>The settings kept in <see cref="UserDataPaths.SettingsFilePath"/> as JSON.</summary>
public sealed class AppSettingsService : IAppSettingsService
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

    public event EventHandler? SettingsChanged;
}
