namespace AionDpsMeter.Services.Services.Settings;

/// <summary>
/// The user's settings that the site clients read, kept in <see cref="UserDataPaths.SettingsFilePath"/>.
/// Setting a value saves the file and raises <see cref="SettingsChanged"/>.
/// </summary>
public interface IAppSettingsService
{
    string FieldBossApiUrl { get; set; }
    string FieldBossApiToken { get; set; }
    bool ShareFieldBosses { get; set; }
    bool ShareBossLists { get; set; }
    bool SharePetSpawns { get; set; }
    string FieldBossDeviceKey { get; set; }
    /// <summary>The tracked field boss ids, comma separated.</summary>
    string TrackedFieldBossIds { get; set; }
    string FavoriteBossSyncState { get; set; }
    string LastCharacterName { get; set; }

    event EventHandler? SettingsChanged;
}
