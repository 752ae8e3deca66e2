using Microsoft.Extensions.Logging;

namespace AionDpsMeter.Services.Services.Entity;

/// <summary>
/// What the packets tell about the entities around the player: named players, the HP of tracked
/// targets, the startup scope and the dungeon party's waiting room. Safe to call from any thread.
/// </summary>
public sealed class EntityTracker(ILogger<EntityTracker> logger)
{
    public sealed class PlayerEntity
    {
        public string Name { get; set; } = string.Empty;
        public bool IsIdentified { get; set; }
        public string ServerName { get; set; } = string.Empty;
        public int ServerId { get; set; }
        public int CombatPower { get; set; }
    }

    public sealed class TargetMob
    {
        public int MobCode { get; set; }
        public long HpCurrent { get; set; }
        public long HpTotal { get; set; }
        public bool HpTotalConfirmed { get; set; }
        public DateTime? HpObservedAt { get; set; }
    }

    private readonly object gate = new();
    private readonly Dictionary<int, PlayerEntity> players = [];
    private readonly Dictionary<int, TargetMob> mobs = [];
    private readonly Dictionary<int, bool> membersReady = [];
    private int localEntityId;
    private bool dungeonNext;

    public string? LocalPlayerName { get { lock (gate) return players.GetValueOrDefault(localEntityId)?.Name; } }
    public int CurrentPartyDungeonId { get; private set; }
    /// <summary>The last pointer a startup scope record carried; 0 after a reset.</summary>
    public int StartupScope { get; private set; }
    public bool LocalReady { get; private set; }
    public IReadOnlyDictionary<int, bool> MembersReady { get { lock (gate) return new Dictionary<int, bool>(membersReady); } }

    /// <summary>
    /// Names a player and marks it identified. A combat power or server id of 0 keeps the known one.
    /// </summary>
    public void SetSessionPlayerName(int entityId, string name, int combatPower, string serverName, bool isLocal, int serverId = 0)
    {
        lock (gate)
        {
            if (!players.TryGetValue(entityId, out var player))
                players[entityId] = player = new PlayerEntity();
            player.Name = name;
            player.IsIdentified = true;
            player.ServerName = serverName;
            player.ServerId = serverId > 0 ? serverId : player.ServerId;
            player.CombatPower = combatPower > 0 ? combatPower : player.CombatPower;
            if (isLocal)
                localEntityId = entityId;
            logger.LogInformation("Player {EntityId} is {Name} ({Server}, power {CombatPower}){Local}.",
                entityId, name, serverName, player.CombatPower, isLocal ? ", you" : string.Empty);
        }
    }

    public void UpdateValidatedTargetHealth(int entityId, long current) => UpdateHealth(entityId, current, null);

    public void UpdateValidatedTargetHealth(int entityId, long current, long max) => UpdateHealth(entityId, current, max);

    private void UpdateHealth(int entityId, long current, long? max)
    {
        lock (gate)
        {
            if (!mobs.TryGetValue(entityId, out var mob))
                mobs[entityId] = mob = new TargetMob();
            mob.HpCurrent = current;
            mob.HpObservedAt = DateTime.Now;
            if (max is { } total)
            {
                mob.HpTotal = total;
                mob.HpTotalConfirmed = true;
            }
            logger.LogInformation("Target {EntityId} HP {Current}/{Total}.", entityId, current, mob.HpTotal);
        }
    }

    /// <summary>Updates only a target already tracked, and says whether it was.</summary>
    public bool UpdateTargetEntityHpCurrent(int entityId, long current)
    {
        lock (gate)
        {
            if (!mobs.ContainsKey(entityId))
                return false;
            UpdateHealth(entityId, current, null);
            return true;
        }
    }

    public void ResetStartupScope()
    {
        StartupScope = 0;
        logger.LogInformation("Startup scope reset.");
    }

    public void ObserveStartupScope(int pointer)
    {
        StartupScope = pointer;
        logger.LogInformation("Startup scope {Pointer}.", pointer);
    }

    // The waiting room's processor logs these changes itself.
    public void SetLocalReady(bool ready) => LocalReady = ready;

    public void SetMemberReady(int globalId, bool ready)
    {
        lock (gate) membersReady[globalId] = ready;
    }

    /// <summary>The room closes as the party enters its dungeon, so the next map entered is that dungeon.</summary>
    public void CloseWaitingRoom() => dungeonNext = true;

    public void LeaveParty()
    {
        lock (gate)
        {
            membersReady.Clear();
            LocalReady = false;
            dungeonNext = false;
            CurrentPartyDungeonId = 0;
        }
    }

    /// <summary>Forgets the last map's targets: entity ids are only valid within one map.</summary>
    public void EnterMap(int mapId)
    {
        lock (gate)
        {
            mobs.Clear();
            if (dungeonNext)
            {
                dungeonNext = false;
                CurrentPartyDungeonId = mapId;
            }
            logger.LogInformation("Map {MapId} entered; targets cleared{Dungeon}.", mapId,
                mapId == CurrentPartyDungeonId ? " (party dungeon)" : string.Empty);
        }
    }

    // Nothing reports summons.
    public bool IsSummon(int entityId) => false;

    public bool IsRecognizedPlayer(int entityId)
    {
        lock (gate) return players.GetValueOrDefault(entityId)?.IsIdentified == true;
    }

    public bool IsCurrentPlayer(int entityId)
    {
        lock (gate) return entityId != 0 && entityId == localEntityId;
    }

    public TargetMob? GetTargetMob(int entityId)
    {
        lock (gate) return mobs.GetValueOrDefault(entityId);
    }

    public PlayerEntity? GetPlayerEntity(int entityId)
    {
        lock (gate) return players.GetValueOrDefault(entityId);
    }
}
