namespace AionDpsMeter.Services.PacketProcessing.Processors;

// SKELETON: members compile; the name layout comes with the packet pipeline issue.
internal abstract class BasePlayerInfoProcessor
{
    protected (string Name, int EndOffset)? ReadPlayerName(byte[] data, int offset, int length) => null;
    protected static bool TryParseCombatPower(byte[] data, int length, out int combatPower) { combatPower = 0; return false; }
    public static bool IsValidStandalone(byte[] frame) => false;
}

internal readonly record struct PlayerInfoResult(int EntityId, string Name, int ServerId, int InstanceUid, int CombatPower);
