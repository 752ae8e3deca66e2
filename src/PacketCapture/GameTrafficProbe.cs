/*
 * Counts payloads that contain a three-byte signature and reports recognition once enough of them
 * arrive within a time window; after that, every call returns true until Reset.
 */
namespace AionDpsMeter.Services.PacketCapture;

/// <summary>Recognizes game traffic by a recurring byte signature without retaining application payloads.</summary>
public sealed class GameTrafficProbe
{
    private const int Threshold = 12;
    private const long WindowMs = 3_000;

    private int hits;
    private int tailLength;
    private readonly byte[] tail = new byte[2];
    private long windowStart;

    public bool IsRecognized { get; private set; }
    public int SignaturePackets => hits;

    public void Reset()
    {
        hits = tailLength = 0;
        windowStart = 0;
        IsRecognized = false;
    }

    /// <summary>Inspects only the in-place sliding tail; payload bytes are never stored or emitted.</summary>
    public bool AppendAndRecognize(ReadOnlySpan<byte> payload, long? receivedAtMs = null)
    {
        if (IsRecognized) return true;
        if (payload.IsEmpty) return false;
        var now = receivedAtMs ?? Environment.TickCount64;
        // Payloads of five or more bytes that start with this header pattern are skipped and drop
        // the carried tail.
        if (payload.Length >= 5 && payload[0] is >= 20 and <= 23 && payload[1] == 3 && payload[2] <= 4)
        {
            tailLength = 0;
            return false;
        }

        var matched = false;
        // Negative offsets read from the carried tail, so a signature split across two payloads is
        // still found: offset -2 checks tail[0], tail[1], payload[0].
        for (var offset = -tailLength; offset + 2 < payload.Length; offset++)
        {
            var first = offset < 0 ? tail[tailLength + offset] : payload[offset];
            var second = offset + 1 < 0 ? tail[tailLength + offset + 1] : payload[offset + 1];
            var third = payload[offset + 2];
            if (first is 0x06 or 0x0E && second == 0x00 && third == 0x36)
            {
                matched = true;
                break;
            }
        }
        if (payload.Length >= 2)
        {
            tail[0] = payload[^2];
            tail[1] = payload[^1];
            tailLength = 2;
        }
        else if (tailLength > 0)
        {
            // A one-byte payload keeps the previous last byte.
            tail[0] = tail[tailLength - 1];
            tail[1] = payload[0];
            tailLength = 2;
        }
        else
        {
            tail[0] = payload[0];
            tailLength = 1;
        }
        if (!matched) return false;
        // The window starts at the first counted hit and does not slide. Each payload counts at
        // most once, so twelve matching payloads must arrive within 3000 ms of that start or the
        // count restarts.
        if (hits == 0 || now < windowStart || now - windowStart > WindowMs)
        {
            hits = 0;
            windowStart = now;
        }
        hits++;
        IsRecognized = hits >= Threshold;
        return IsRecognized;
    }
}
