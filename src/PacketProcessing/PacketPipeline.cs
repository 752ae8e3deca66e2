using AionDpsMeter.Services.Aion2;
using AionDpsMeter.Services.Extensions;
using AionDpsMeter.Services.PacketProcessing.Processors;
using AionDpsMeter.Services.PacketProcessing.Routing;
using AionDpsMeter.Services.Services.Entity;
using Microsoft.Extensions.Logging;

namespace AionDpsMeter.Services.PacketProcessing;

/// <summary>
/// Hands each whole frame on: decoded into packets, offered to the record appliers, the field
/// boss monitor and the opcode router.
/// </summary>
public sealed class PacketPipeline(
    PacketProcessor decoder, OpcodeProcessorManager router, EntityTracker entities,
    FieldBossMonitor bosses, ILogger<PacketPipeline> logger)
{
    public void HandleFrame(byte[] frame)
    {
        foreach (var packet in decoder.ProcessPacket(frame))
        {
            try
            {
                MaskedIdentityRecords.Apply(packet.Data, entities);
                StartupScopeRecords.Apply(packet.Data, entities);
                TargetHealthRecords.Apply(packet.Data, entities);
                // The monitor reads from the opcode bytes on.
                var opcodeAt = packet.Data.ReadVarInt(0).BytesUsed;
                bosses.ProcessFrame(packet.Data.AsSpan(opcodeAt),
                    DateTimeOffset.FromUnixTimeMilliseconds(packet.ReceivedAt).UtcDateTime);
            }
            catch (Exception ex)
            {
                // A failing applier or boss listener costs this packet's records, not the capture.
                logger.LogError(ex, "Frame of {Bytes} bytes not applied", packet.Data.Length);
            }
            router.Process(packet);
        }
    }
}
