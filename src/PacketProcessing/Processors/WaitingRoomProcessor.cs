/*
 * Handles four waiting room opcodes that share one processor. TryRead skips the leading varint,
 * reads the client's own u16 opcode and returns the remaining bytes as the body. Process switches
 * on that opcode to set ready states, close the room or leave the party in the entity tracker, and
 * logs each handled case. A body that is too short for either ready case, or an unlisted opcode,
 * changes nothing.
 */
namespace AionDpsMeter.Services.PacketProcessing.Processors
{
    using System;
    using System.Runtime.CompilerServices;
    using AionDpsMeter.Services.PacketProcessing.Routing;
    using AionDpsMeter.Services.Services.Entity;
    using Microsoft.Extensions.Logging;
    using Microsoft.Extensions.Logging.Abstractions;

    /// <summary>
    /// Tracks dungeon party waiting room events: ready states, room closure, and party leaving.
    /// </summary>
    [PacketOpcode(0x9715)]
    [PacketOpcode(0x9716)]
    [PacketOpcode(0x971D)]
    [PacketOpcode(0x972A)]
    internal sealed class WaitingRoomProcessor : IOpcodeProcessor
    {
        private EntityTracker entityTracker;
        private ILogger<WaitingRoomProcessor> logger;

        public WaitingRoomProcessor(EntityTracker entityTracker, ILogger<WaitingRoomProcessor> logger)
        {
            this.entityTracker = entityTracker;
            this.logger = logger;
        }

        /// <summary>
        /// Without a logger, messages go to NullLogger and are discarded.
        /// </summary>
        public WaitingRoomProcessor(EntityTracker entityTracker)
            : this(entityTracker, NullLogger<WaitingRoomProcessor>.Instance)
        {
        }

        public void Process(Packet packet)
        {
            if (!TryRead(packet.Data, out var opcode, out var body))
            {
                return;
            }

            switch (opcode)
            {
                case 0x9715:
                    if (body.Length >= 1)
                    {
                        // The ready flag is the last byte of the body, whatever the body's length.
                        var ready = body[^1] != 0;
                        this.entityTracker.SetLocalReady(ready);
                        this.logger.LogInformation("Waiting room: you are {State}.", ready ? "ready" : "not ready");
                    }

                    break;
                case 0x9716:
                    if (body.Length >= 9)
                    {
                        // Member packets need at least 9 bytes: a u32 global id at offset 0 and
                        // the ready flag at offset 8; bytes 4 to 7 are not read.
                        var globalId = (int)BitConverter.ToUInt32(body, 0);
                        var ready = body[8] != 0;
                        this.entityTracker.SetMemberReady(globalId, ready);
                        this.logger.LogInformation(
                            "Waiting room: member {GlobalId} is {State}.",
                            globalId,
                            ready ? "ready" : "not ready");
                    }

                    break;
                case 0x971D:
                    this.entityTracker.CloseWaitingRoom();
                    this.logger.LogInformation("Waiting room closed.");
                    break;
                case 0x972A:
                    this.entityTracker.LeaveParty();
                    this.logger.LogInformation("Left the party.");
                    break;
            }
        }

        internal static bool TryRead(byte[] data, out ushort opcode, out byte[] body)
        {
            opcode = 0;
            body = Array.Empty<byte>();

            // Opcode varint first, then the client's own u16.
            int pos = 0;
            // Bytes are skipped while their high bit is set; for example, 0x8E 0x01 stops with pos
            // at 2, and empty data leaves pos at 0 and then fails the length check.
            while (pos < data.Length && (data[pos++] & 0x80) != 0)
            {
            }

            if (pos + 2 > data.Length)
            {
                return false;
            }

            // BitConverter reads in the machine's byte order.
            opcode = BitConverter.ToUInt16(data, pos);
            body = data[(pos + 2)..];
            return true;
        }
    }
}
