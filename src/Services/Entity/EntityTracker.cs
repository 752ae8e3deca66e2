using Microsoft.Extensions.Logging;

namespace AionDpsMeter.Services.Services.Entity;

// SKELETON: members compile; behaviour comes with the EntityTracker issue.
public sealed class EntityTracker(ILogger<EntityTracker> logger)
{
    public sealed class PlayerEntity
    {
        public string Name { get; set; } = string.Empty;
        public bool IsIdentified { get; set; }
    }

    public sealed class TargetMob
    {
        public int MobCode { get; set; }
        public long HpCurrent { get; set; }
        public long HpTotal { get; set; }
        public bool HpTotalConfirmed { get; set; }
        public DateTime? HpObservedAt { get; set; }
    }

    public string? LocalPlayerName => null;
    public int CurrentPartyDungeonId => 0;

    public void SetSessionPlayerName(int entityId, string name, int combatPower, string serverName, bool isLocal, int serverId = 0) { }
    public void UpdateValidatedTargetHealth(int entityId, long current) { }
    public void UpdateValidatedTargetHealth(int entityId, long current, long max) { }
    public bool UpdateTargetEntityHpCurrent(int entityId, long current) => false;
    public void ResetStartupScope() { }
    public void ObserveStartupScope(int pointer) { }
    public void SetLocalReady(bool ready) { }
    public void SetMemberReady(int globalId, bool ready) { }
    public void CloseWaitingRoom() { }
    public void LeaveParty() { }
    public void EnterMap(int mapId) { }
    public bool IsSummon(int entityId) => false;
    public bool IsRecognizedPlayer(int entityId) => false;
    public bool IsCurrentPlayer(int entityId) => false;
    public TargetMob? GetTargetMob(int entityId) => null;
    public PlayerEntity? GetPlayerEntity(int entityId) => null;
}
