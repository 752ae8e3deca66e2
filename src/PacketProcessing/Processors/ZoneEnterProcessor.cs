/*
 * Reads the map id from a zone enter packet, always reports it to the session manager, and also
 * updates the entity tracker when needed.
 */
namespace AionDpsMeter.Services.PacketProcessing.Processors
{
    using System;
    using AionDpsMeter.Services.PacketProcessing.Routing;
    using AionDpsMeter.Services.Services.Entity;
    using AionDpsMeter.Services.Services.Session;

    [PacketOpcode(0x3621)]
    public sealed class ZoneEnterProcessor : IOpcodeProcessor
    {
        private readonly CombatSessionManager sessionManager;
        private readonly EntityTracker entityTracker;

        public ZoneEnterProcessor(CombatSessionManager sessionManager, EntityTracker entityTracker)
        {
            this.sessionManager = sessionManager;
            this.entityTracker = entityTracker;
        }

        public void Process(Packet packet)
        {
            if (!TryReadMap(packet.Data, out var mapId))
            {
                return;
            }

            // Because of the short-circuit, EnterMap runs for every decoded map id; the party
            // dungeon check runs only when the manager reports no change.
            if (this.sessionManager.EnterMap(mapId) || (mapId > 0 && mapId == this.entityTracker.CurrentPartyDungeonId))
            {
                // The tracker follows the manager's map change, or a re-entry into the party dungeon.
                this.entityTracker.EnterMap(mapId);
            }
        }

        public static bool TryReadMap(byte[] data, out int mapId)
        {
            mapId = 0;

            var offset = 0;
            while (offset < data.Length && (data[offset++] & 0x80) != 0)
            {
                // opcode varint
            }

            // After the varint, six bytes are skipped and the map id is a 32-bit int; with a
            // one-byte varint it occupies bytes 7 to 10.
            offset += 6;
            if (offset + 4 > data.Length)
            {
                return false;
            }

            mapId = BitConverter.ToInt32(data, offset);
            // A zero or negative id counts as unreadable.
            return mapId > 0;
        }
    }
}
