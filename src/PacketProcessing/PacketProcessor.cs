using AionDpsMeter.Services.PacketProcessing.Routing;
using Microsoft.Extensions.Logging;

namespace AionDpsMeter.Services.PacketProcessing;

// SKELETON: members compile; decoding comes with the packet pipeline issue.
public sealed class PacketProcessor(ILogger<PacketProcessor> logger)
{
    public IEnumerable<Packet> ProcessPacket(byte[] frame) => [];
    public static IEnumerable<byte[]> EmbeddedIdentities(byte[] frame) => [];
}
