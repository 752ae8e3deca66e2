/*
 * Reads an HP update and gives the remaining HP to the entity tracker. Only when the tracker
 * reports that the entity is the target does it tell the session manager about a death or an HP
 * change.
 */
namespace AionDpsMeter.Services.PacketProcessing.Processors
{
    using AionDpsMeter.Services.Extensions;
    using AionDpsMeter.Services.PacketProcessing.Routing;
    using AionDpsMeter.Services.Services.Entity;
    using AionDpsMeter.Services.Services.Session;

    [PacketOpcode(0x8D00)]
    internal class RemainHpProcessor : IOpcodeProcessor
    {
        private EntityTracker entityTracker;
        private CombatSessionManager sessionManager;

        public RemainHpProcessor(
            EntityTracker entityTracker,
            CombatSessionManager sessionManager)
        {
            this.entityTracker = entityTracker;
            this.sessionManager = sessionManager;
        }

        public void Process(Packet packet)
        {
            byte[] data = packet.Data;
            // The header is skipped as a fixed three bytes, without decoding the opcode varint.
            int offset = 3;

            var (entityId, entityIdUsed) = BinaryExtensions.ReadVarInt(data, offset);
            offset += entityIdUsed;
            offset += BinaryExtensions.ReadVarInt(data, offset).BytesUsed; // maxRemainHp
            offset += BinaryExtensions.ReadVarInt(data, offset).BytesUsed; // nextBossSpawnMs
            offset += BinaryExtensions.ReadVarInt(data, offset).BytesUsed; // bossSpawnUnixMs

            // After the three skipped varints, the remaining HP follows as an unsigned 64-bit
            // little-endian value.
            ulong remainHp = BinaryExtensions.ReadUInt64Le(data, offset);

            bool isTargetEntity = this.entityTracker.UpdateTargetEntityHpCurrent(entityId, (long)remainHp);

            // Zero HP on the target counts as a death, and any other value only notes the HP; a
            // non-target entity changes nothing here.
            if (isTargetEntity && remainHp == 0)
            {
                this.sessionManager.RegisterTargetDeath(entityId);
            }
            else if (isTargetEntity)
            {
                this.sessionManager.NoteTargetHp(entityId);
            }
        }
    }
}
