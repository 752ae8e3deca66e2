using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace AionDpsMeter.Services.PacketProcessing.Routing;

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
