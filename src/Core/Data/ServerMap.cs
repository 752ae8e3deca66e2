namespace AionDpsMeter.Core.Data;

// SKELETON: the server table comes with the game data issue.
public static class ServerMap
{
    public static string GetName(int serverId) => serverId.ToString();
}
