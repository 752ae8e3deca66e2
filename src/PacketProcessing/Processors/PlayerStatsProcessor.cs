/*
 * Decodes the player stats packet into a table of stat values keyed by a 16-bit stat index and
 * passes the table to the session manager. Parse skips a header made of the opcode varint, a u16
 * and two single bytes. It then reads a count followed by that many {u16 index, u32 value} pairs.
 * Any exception during parsing or the update is logged with the packet length, and the packet is
 * dropped.
 */
namespace AionDpsMeter.Services.PacketProcessing.Processors
{
    using System;
    using System.Collections.Generic;
    using AionDpsMeter.Services.Models;
    using AionDpsMeter.Services.PacketProcessing.Routing;
    using AionDpsMeter.Services.PacketProcessing.Shared;
    using AionDpsMeter.Services.Services.Session;
    using Microsoft.Extensions.Logging;

    [PacketOpcode(0x3649)]
    public class PlayerStatsProcessor : IOpcodeProcessor
    {
        private readonly CombatSessionManager sessionManager;
        private readonly ILogger<PlayerStatsProcessor> logger;

        public PlayerStatsProcessor(ILogger<PlayerStatsProcessor> logger, CombatSessionManager sessionManager)
        {
            // Only the logger is checked for null; the session manager is stored as given.
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.sessionManager = sessionManager;
        }

        public void Process(Packet packet)
        {
            try
            {
                var stats = Parse(packet.Data);
                // DateTime.Now is local time, not UTC.
                this.sessionManager.ProcessPlayerStatsUpdate(stats, DateTime.Now);
            }
            catch (Exception ex)
            {
                this.logger.LogError(ex, "Failed to parse player stats packet ({Length} bytes)", packet.Data.Length);
            }
        }

        private static PlayerCharacterStats Parse(byte[] packet)
        {
            var reader = new PacketReader(packet);
            _ = reader.ReadVarInt();
            _ = reader.ReadU16();
            _ = reader.ReadU8();
            _ = reader.ReadU8();

            int n = (int)reader.ReadVarInt();
            var dict = new Dictionary<ushort, int>(n);
            for (int i = 0; i < n; i++)
            {
                ushort idx = reader.ReadU16();
                int val = (int)reader.ReadU32();
                // A repeated index keeps its last value; for example, index 0x0010 with value 500
                // stores dict[16] = 500.
                dict[idx] = val;
            }

            return new PlayerCharacterStats(dict);
        }
    }
}
