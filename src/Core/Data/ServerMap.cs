namespace AionDpsMeter.Core.Data;

/// <summary>Server names by the server id the game sends (1000-2999); an unknown id gives its number.</summary>
public static class ServerMap
{
    private static readonly Dictionary<int, string> Names = new()
    {
        [1001] = "Alba", [1002] = "Brisa", [1003] = "Cumbre", [1004] = "Duna",
        [2001] = "Estrella", [2002] = "Faro", [2003] = "Glaciar", [2004] = "Horizonte",
    };

    public static string GetName(int serverId) => Names.GetValueOrDefault(serverId) ?? serverId.ToString();
}
