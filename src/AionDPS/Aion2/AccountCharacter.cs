namespace AionDPS.Aion2;

/// <summary>
/// 계정 캐릭터 목록의 1캐릭터 레코드.
/// </summary>
public sealed record AccountCharacter(
    string Name,
    int ClassCode,
    int Faction,
    int Level,
    int ItemLevel,
    string Legion,
    long LastOnlineMs,         // UTC ms
    long CreatedMs,            // UTC ms
    int ServerId,
    int CharacterId
);
