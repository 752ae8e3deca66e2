/*
 * Resolves per-user file locations under one folder in local application data, falling back to the
 * application's base directory when that path is blank.
 */
namespace AionDpsMeter.Services.Services.Settings;

public static class UserDataPaths
{
    private const string ApplicationFolderName = "AION2 DPS Meter";

    public static string RootDirectory
    {
        get
        {
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(string.IsNullOrWhiteSpace(localAppData) ? AppContext.BaseDirectory : localAppData, ApplicationFolderName);
        }
    }

    public static string SettingsFilePath => GetPath("appsettings.user.json");

    public static string CombatHistoryDatabasePath => GetPath("combat-history.db");

    public static string GetPath(string fileName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
        // The folder is created on each lookup so callers can write to the returned path directly;
        // this has no effect if the folder already exists.
        Directory.CreateDirectory(RootDirectory);
        return Path.Combine(RootDirectory, fileName);
    }
}
