/*
 * Decodes the pet collection packet into an active pet id and two maps keyed by pet id, one
 * holding levels and one holding soul amounts. Process calls TryRead, stamps the result with the
 * packet's receive time and passes everything to Replace in one call. A packet that fails any
 * layout check leaves the shared collection untouched and only has its size logged.
 */
namespace AionDpsMeter.Services.PacketProcessing.Processors
{
    using System;
    using System.Collections.Generic;
    using AionDpsMeter.Services.Aion2;
    using AionDpsMeter.Services.PacketProcessing.Routing;
    using AionDpsMeter.Services.PacketProcessing.Shared;
    using AionDpsMeter.Services.PacketProcessing.Shared.Exceptions;
    using Microsoft.Extensions.Logging;

    /// <summary>
    /// Opcode 0x9000 — <c>COLLECTION_PETS_INFO</c>. Only ids and counters are read here.
    /// </summary>
    [PacketOpcode(0x9000)]
    internal sealed class PetCollectionProcessor : IOpcodeProcessor
    {
        private readonly PetCollection collection;
        private readonly ILogger<PetCollectionProcessor> logger;

        public PetCollectionProcessor(PetCollection collection, ILogger<PetCollectionProcessor> logger)
        {
            this.collection = collection;
            this.logger = logger;
        }

        public void Process(Packet packet)
        {
            if (!TryRead(packet.Data, out var activePetId, out var levels, out var souls))
            {
                this.logger.LogInformation(
                    "Pet collection not decoded ({Bytes} bytes).", packet.Data.Length);
                return;
            }

            // ReceivedAt is read as Unix milliseconds; zero or negative means there is no capture
            // time, so the current UTC time is used instead.
            var at = packet.ReceivedAt > 0
                ? DateTimeOffset.FromUnixTimeMilliseconds(packet.ReceivedAt).UtcDateTime
                : DateTime.UtcNow;
            this.collection.Replace(activePetId, levels, souls, at);
            this.logger.LogInformation(
                "Pet collection: {Owned} pets, {Progress} with souls, active {Active}.",
                levels.Count,
                souls.Count,
                activePetId);
        }

        internal static bool TryRead(
            byte[] data, out int activePetId, out Dictionary<int, int> levels, out Dictionary<int, int> souls)
        {
            // The outputs are set before the try, so every false return still leaves them
            // assigned; entries read before a failure may remain, but Process discards them.
            activePetId = 0;
            levels = [];
            souls = [];
            try
            {
                var r = new PacketReader(data);
                _ = r.ReadVarInt(); // opcode varint
                _ = r.ReadU16();    // opcode u16

                activePetId = (int)r.ReadU32();

                var petCount = r.ReadVarInt();
                // A count above 2000 is treated as a misread length, not a real collection.
                if (petCount > 2000)
                {
                    return false;
                }

                for (var i = 0; i < petCount; i++)
                {
                    var petId = r.ReadU32();
                    var repeatedPetId = r.ReadU32();
                    var limitLevel = r.ReadU32();

                    // Layout: {u32 petId, u32 petId again, u32 level}. The repeated id must match
                    // and the level must be 1..3; anything else means the layout has shifted.
                    if (petId != repeatedPetId || limitLevel < 1 || limitLevel > PetState.MaxLevel || !IsPetId(petId))
                    {
                        return false;
                    }

                    // A pet id that appears twice keeps its last level; for example, pet 1234 with
                    // level 2 gives levels[1234] = 2.
                    levels[(int)petId] = (int)limitLevel;
                }

                var soulCount = r.ReadVarInt();
                if (soulCount > 2000)
                {
                    return false;
                }

                // Each soul entry is {u32 petId, u32 amount}; the id must pass IsPetId and the
                // amount must be at most 1000.
                for (var i = 0; i < soulCount; i++)
                {
                    var petId = r.ReadU32();
                    var amount = r.ReadU32();
                    if (!IsPetId(petId) || amount > 1000)
                    {
                        return false;
                    }

                    souls[(int)petId] = (int)amount;
                }

                // A packet whose two lists are both empty counts as not decoded.
                return levels.Count > 0 || souls.Count > 0;
            }
            catch (PacketParseException)
            {
                // A PacketParseException from the reader becomes a plain false.
                return false;
            }
        }

        /// <summary>
        /// Only four-digit ids, 1000 through 9999, count as pet ids.
        /// </summary>
        private static bool IsPetId(uint id) => id >= 1000 && id < 10000;
    }
}
