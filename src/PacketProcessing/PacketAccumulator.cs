using AionDpsMeter.Services.Extensions;
using Microsoft.Extensions.Logging;

namespace AionDpsMeter.Services.PacketProcessing;

/// <summary>
/// Splits the bytes of one TCP stream into frames. A frame starts with a varint length L and is
/// L + varint bytes - 4 bytes long (the rule every reader checks). A partial frame waits for the
/// next append; an impossible length is dropped and the next bytes are read as a new frame.
/// </summary>
public sealed class PacketAccumulator(ILogger logger)
{
    // A length beyond this is taken as a lost position in the stream, not a frame to wait for.
    private const int MaxFrame = 64 * 1024;

    private byte[] buffer = new byte[4096];
    private int count;

    public void AppendAndProcess(byte[] bytes, Action<byte[]> onFrame)
    {
        if (count + bytes.Length > buffer.Length)
            Array.Resize(ref buffer, Math.Max(buffer.Length * 2, count + bytes.Length));
        bytes.CopyTo(buffer, count);
        count += bytes.Length;

        var start = 0;
        while (start < count)
        {
            var (declared, used) = new ReadOnlySpan<byte>(buffer, start, count - start).ReadVarInt(0);
            // A varint cut by the end of the data waits; five bytes that never end it are garbage.
            if (used == 0 && count - start < 5) break;
            var size = declared + used - 4;
            if (used == 0 || size < used + 2 || size > MaxFrame)
            {
                logger.LogDebug("Impossible frame length {Declared}; resyncing", declared);
                start += Math.Max(used, 1);
                continue;
            }
            if (size > count - start) break;
            onFrame(buffer.AsSpan(start, size).ToArray());
            start += size;
        }
        Buffer.BlockCopy(buffer, start, buffer, 0, count - start);
        count -= start;
    }

    public void Clear() => count = 0;
}
