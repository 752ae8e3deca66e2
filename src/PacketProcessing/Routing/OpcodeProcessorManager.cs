using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace AionDpsMeter.Services.PacketProcessing.Routing;

// SKELETON: registration and dispatch come with the packet pipeline issue.
/// <summary>
/// Creates every class that carries [PacketOpcode] through the given services and hands each
/// packet to the processor registered for its opcode.
/// </summary>
public sealed class OpcodeProcessorManager(IServiceProvider services, ILogger<OpcodeProcessorManager> logger)
{
    public void Process(Packet packet) { }
}

public interface IOpcodeProcessor
{
    void Process(Packet packet);
}

public struct Packet
{
    /// <summary>
    /// Copying a Packet copies the array reference, not the bytes, so every copy shares one Data.
    /// </summary>
    public byte[] Data;

    // Receive time, in Unix milliseconds.
    public long ReceivedAt;
}
