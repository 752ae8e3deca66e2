using AionDpsMeter.Services.Aion2;
using AionDpsMeter.Services.PacketProcessing.Routing;
using AionDpsMeter.Services.Services.Entity;
using Microsoft.Extensions.Logging;

namespace AionDpsMeter.Services.PacketProcessing;

// SKELETON: comes with the packet pipeline issue.
/// <summary>
/// Hands each whole frame on: decoded into packets, offered to the record appliers, the field
/// boss monitor and the opcode router.
/// </summary>
public sealed class PacketPipeline(
    PacketProcessor decoder, OpcodeProcessorManager router, EntityTracker entities,
    FieldBossMonitor bosses, ILogger<PacketPipeline> logger)
{
    public void HandleFrame(byte[] frame) { }
}
