namespace AionDpsMeter.Services.Models;

/// <summary>
/// Абстракция для сервиса захвата пакетов
/// </summary>
public interface IPacketService
{
    void Start();

    void Stop();

    void Reset();
}

/// <summary>
/// Типы пакетов
/// </summary>
internal enum PacketTypeEnum
{
    /// <summary>
    /// Values come from declaration order, DAMAGE = 0. Inserting a member shifts every later value.
    /// </summary>
    DAMAGE,
    COMPRESSED_STREAM,
    UNKNOWN,
    BROKEN,
    CURRENT_TIME,
    REMAIN_HP,
    MOB_SUMMON,
    DOT_DAMAGE,
    BUFF_EFFECT,
    PLAYER_INFO,
    OTHER_PLAYERS_INFO,
    PARTY_INFO,
    GLOBAL_SESSID_LINKING,
    PLAYER_STATS,
    ENTITY_DEATH
}
