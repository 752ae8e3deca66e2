/*
 * Reads the local player's info packet (entity id, name, server id and combat power) and passes it
 * to the entity tracker, the character notes, the field boss monitor and the session manager.
 * TryParseInfo walks the bytes with a running offset. The base class's name reader reports where
 * the name ends, and the server and instance bytes are read straight after it. A failure at any
 * step drops the packet before any service is updated.
 */
namespace AionDpsMeter.Services.PacketProcessing.Processors
{
    using System;
    using AionDpsMeter.Core.Data;
    using AionDpsMeter.Services.Aion2;
    using AionDpsMeter.Services.Extensions;
    using AionDpsMeter.Services.PacketProcessing.Routing;
    using AionDpsMeter.Services.Services.Entity;
    using AionDpsMeter.Services.Services.Session;

    [PacketOpcode(0x3633)]
    internal class PlayerInfoProcessor : BasePlayerInfoProcessor, IOpcodeProcessor
    {
        private EntityTracker entityTracker;
        private FieldBossMonitor bossMonitor;
        private CombatSessionManager sessionManager;

        public PlayerInfoProcessor(
            EntityTracker entityTracker,
            FieldBossMonitor bossMonitor,
            CombatSessionManager sessionManager)
        {
            this.entityTracker = entityTracker;
            this.bossMonitor = bossMonitor;
            this.sessionManager = sessionManager;
        }

        public void Process(Packet packet)
        {
            if (!this.TryParseInfo(packet.Data, out var result))
            {
                return;
            }

            // Combat power is not recorded inside Abyss maps; the character is still named.
            var abyss = Aion2.AbyssMaps.Contains(this.sessionManager.CurrentMapId);
            var combatPower = abyss ? 0 : result.CombatPower;
            this.entityTracker.SetSessionPlayerName(
                result.EntityId, result.Name, combatPower, ServerMap.GetName(result.ServerId), true, result.ServerId);
            AionDPS.Aion2.Aion2Tickets.NoteCharacter(result.Name, result.ServerId, DateTime.UtcNow);
            this.bossMonitor.SetServerId(result.ServerId);
            // Marks this entity id as the local player's entity in the session manager.
            this.sessionManager.NoteLocalEntity(result.EntityId);
        }

        private bool TryParseInfo(byte[] data, out PlayerInfoResult result)
        {
            result = default;
            int length = data.Length;

            // Skip opcode varint, then EntityId varint
            int offset = BinaryExtensions.ReadVarInt(data, 0).BytesUsed
                         + 2; // skip opcode u16

            // Data that ends right after the header has no entity id to read.
            if (offset >= length)
            {
                return false;
            }

            var (entityId, entityIdBytes) = BinaryExtensions.ReadVarInt(data, offset);

            // Ids above int.MaxValue read as negative and are rejected here along with 0.
            if (entityId < 1)
            {
                return false;
            }

            offset += entityIdBytes;

            var nameResult = this.ReadPlayerName(data, offset, length);
            if (!nameResult.HasValue)
            {
                return false;
            }

            // The two server id bytes are little-endian, so the bytes 0x12 0x03 after the name
            // give 0x0312 = 786. When those bytes are missing the server id is -1, and the
            // instance uid is -1 in the same way.
            int nameEndOffset = nameResult.Value.EndOffset;

            // Server map ID: uint16 LE; InstanceUID: uint8
            int serverId = nameEndOffset + 2 <= length
                ? data[nameEndOffset] | (data[nameEndOffset + 1] << 8)
                : -1;
            int instanceUid = nameEndOffset + 3 <= length ? data[nameEndOffset + 2] : -1;
            // Combat power is looked up over the whole packet, not from the running offset. If it
            // cannot be found it is set to 0 and the packet is still accepted.
            int combatPower = TryParseCombatPower(data, length, out int cp) ? cp : 0;

            result = new PlayerInfoResult(entityId, nameResult.Value.Name, serverId, instanceUid, combatPower);
            return true;
        }
    }
}
