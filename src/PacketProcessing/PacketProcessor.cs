using AionDpsMeter.Services.Extensions;
using AionDpsMeter.Services.PacketProcessing.Processors;
using AionDpsMeter.Services.PacketProcessing.Routing;
using Microsoft.Extensions.Logging;

namespace AionDpsMeter.Services.PacketProcessing;

/// <summary>Turns a whole frame into the packets the router and the record appliers read.</summary>
public sealed class PacketProcessor(ILogger<PacketProcessor> logger)
{
    /// <summary>The frame itself, stamped with its receive time in Unix milliseconds.</summary>
    public IEnumerable<Packet> ProcessPacket(byte[] frame)
    {
        yield return new Packet { Data = frame, ReceivedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
    }

    /// <summary>
    /// Copies of the length-framed 0x3633 sub-frames inside a frame (after its own length varint)
    /// that <see cref="BasePlayerInfoProcessor.IsValidStandalone"/> accepts.
    /// </summary>
    public static IEnumerable<byte[]> EmbeddedIdentities(byte[] frame)
    {
        for (var i = Math.Max(1, frame.ReadVarInt(0).BytesUsed); i + 2 < frame.Length; i++)
        {
            var (declared, used) = frame.ReadVarInt(i);
            var size = declared + used - 4;
            if (used < 1 || size < used + 2 || size > frame.Length - i || frame[i + used] != 0x33 || frame[i + used + 1] != 0x36)
                continue;
            var sub = frame.AsSpan(i, size).ToArray();
            if (!BasePlayerInfoProcessor.IsValidStandalone(sub)) continue;
            yield return sub;
            i += size - 1;
        }
    }
}
