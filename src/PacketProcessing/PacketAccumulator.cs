using Microsoft.Extensions.Logging;

namespace AionDpsMeter.Services.PacketProcessing;

// SKELETON: members compile; framing comes with the packet pipeline issue.
public sealed class PacketAccumulator(ILogger logger)
{
    public void AppendAndProcess(byte[] bytes, Action<byte[]> onFrame) { }
    public void Clear() { }
}
