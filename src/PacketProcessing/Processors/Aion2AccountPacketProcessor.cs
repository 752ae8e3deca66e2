/*
 * Handles account-level packets. It reads a little-endian two-byte opcode that follows a varint
 * prefix, cuts the payload from the opcode onward, and passes it to the matching Aion2Tickets or
 * AccountCharacterList parser. Each successful parse goes to Aion2Tickets, stamped with a UTC time
 * taken from the packet timestamp. Only the two ticket-list opcodes log a warning when parsing
 * fails, and that warning is throttled; failures for every other opcode are dropped silently.
 */
using System;
using AionDpsMeter.Services.Extensions;
using AionDpsMeter.Services.PacketProcessing.Routing;
using AionDPS.Aion2;
using Microsoft.Extensions.Logging;

namespace AionDpsMeter.Services.PacketProcessing.Processors
{
    /// <summary>
    /// These are the switch cases below, so a new opcode needs both.
    /// </summary>
    [PacketOpcode(0x610B)]
    [PacketOpcode(0x610C)]
    [PacketOpcode(0x3626)]
    [PacketOpcode(0x3615)]
    [PacketOpcode(0xE33B)]
    [PacketOpcode(0xE324)]
    [PacketOpcode(0x5683)]
    [PacketOpcode(0x8D1C)]
    [PacketOpcode(0x568E)]
    internal sealed class Aion2AccountPacketProcessor : IOpcodeProcessor
    {
        private readonly ILogger<Aion2AccountPacketProcessor> logger;
        /// <summary>
        /// Holds the time of the last parse warning, shared by both ticket opcodes. It starts at
        /// MinValue so the first failure always logs.
        /// </summary>
        private DateTime lastTicketParseWarningAtUtc;

        public Aion2AccountPacketProcessor(ILogger<Aion2AccountPacketProcessor> logger)
        {
            this.logger = logger;
            lastTicketParseWarningAtUtc = DateTime.MinValue;
        }

        public void Process(Packet packet)
        {
            // Packets too short to hold a prefix and an opcode are dropped without any log entry.
            if (!TryReadOpcode(packet.Data, out ushort opcode))
                return;
            // Falls back to the current time when the packet timestamp is non-positive or out of
            // range.
            DateTime observedAt = ToUtc(packet.ReceivedAt);
            // Reads the varint again so the frame starts at the opcode bytes themselves. The
            // bounds check keeps the span non-empty.
            int opcodeOffset = packet.Data.ReadVarInt().Offset;
            if (opcodeOffset <= 0 || opcodeOffset >= packet.Data.Length)
                return;
            ReadOnlySpan<byte> frame = new ReadOnlySpan<byte>(packet.Data, opcodeOffset, packet.Data.Length - opcodeOffset);

            switch (opcode)
            {
                case 0x610B:
                    if (Aion2Tickets.TryParseList(frame, out var readings)) {
                        // Aion2Tickets only receives the readings after a successful parse.
                        Aion2Tickets.ReceiveList(readings, observedAt);
                        logger.LogInformation("AION2 ticket list captured ({Count} counters).", readings.Count);
                    }
                    else {
                        LogTicketParseFailure(opcode, frame);
                    }
                    break;
                case 0x610C:
                    // The two extra out values from the update parser are discarded.
                    if (Aion2Tickets.TryParseUpdate(frame, out var reading, out _, out _))
                        Aion2Tickets.ReceiveUpdate(reading, observedAt);
                    else
                        LogTicketParseFailure(opcode, frame);
                    break;
                case 0x3626:
                    RecordCharacterList(frame);
                    break;
                case 0x3615:
                    // Frames of 500 bytes or fewer under this opcode are ignored; only larger ones
                    // are parsed as a character list.
                    if (frame.Length > 500)
                        RecordCharacterList(frame);
                    break;
                // From this opcode onward, a parse failure logs nothing.
                case 0xE33B:
                    if (Aion2Tickets.TryParseMembershipFrame(frame, out var membershipReadings)) {
                        // Each reading is delivered separately, in the order returned, and all
                        // share one observation time.
                        foreach (var membershipReading in membershipReadings)
                            Aion2Tickets.ReceiveUpdate(membershipReading, observedAt);
                    }
                    break;
                case 0xE324:
                    if (Aion2Tickets.TryParsePass(frame, out var passReadings)) {
                        foreach (var passReading in passReadings)
                            Aion2Tickets.ReceiveUpdate(passReading, observedAt);
                    }
                    break;
                case 0x5683:
                    if (Aion2Tickets.TryParseAchievements(frame, out var achievementReading))
                        Aion2Tickets.ReceiveUpdate(achievementReading, observedAt);
                    break;
                case 0x8D1C:
                    if (Aion2Tickets.TryParseMissions(frame, out var missionReading))
                        Aion2Tickets.ReceiveUpdate(missionReading, observedAt);
                    break;
                case 0x568E:
                    if (Aion2Tickets.TryParseShopCounters(frame, out var shopReading))
                        Aion2Tickets.ReceiveUpdate(shopReading, observedAt);
                    break;
            }
        }

        private void LogTicketParseFailure(ushort opcode, ReadOnlySpan<byte> frame) {
            // Allows at most one warning every 15 seconds; failures inside that window are
            // dropped, not queued.
            if ((DateTime.UtcNow - lastTicketParseWarningAtUtc).TotalSeconds < 15)
                return;
            lastTicketParseWarningAtUtc = DateTime.UtcNow;
            // Only the first 48 bytes are hex-dumped, so a 200-byte frame logs 96 hex characters.
            logger.LogWarning("Could not parse AION2 ticket frame {Opcode:X4} ({FrameLength} bytes): {Hex}.", opcode, frame.Length, Convert.ToHexString(frame[..Math.Min(frame.Length, 48)]));
        }

        private static void RecordCharacterList(ReadOnlySpan<byte> frame)
        {
            var characters = AccountCharacterList.Parse(frame);
            // An empty character list is not forwarded.
            if (characters.Count > 0)
                Aion2Tickets.NoteListedCharacters(null, characters);
        }

        private static DateTime ToUtc(long unixMilliseconds)
        {
            try
            {
                return unixMilliseconds > 0
                    ? DateTimeOffset.FromUnixTimeMilliseconds(unixMilliseconds).UtcDateTime
                    : DateTime.UtcNow;
            }
            catch (ArgumentOutOfRangeException)
            {
                return DateTime.UtcNow;
            }
        }

        private static bool TryReadOpcode(byte[] data, out ushort opcode)
        {
            opcode = 0;
            if (data.Length < 3)
                return false;
            int offset = data.ReadVarInt().Offset;
            // Two bytes must follow the prefix, so an offset of 1 needs a length of at least 3.
            if (offset <= 0 || data.Length < offset + 2)
                return false;
            // The opcode is little-endian: the bytes 0x0B, 0x61 give 0x610B.
            opcode = (ushort)(data[offset] | (data[offset + 1] << 8));
            return true;
        }
    }
}
