/*
 * Keeps values in arrival order and evicts the oldest to stay within a byte budget and an entry
 * count; Drain returns them oldest first and empties the backlog.
 */
namespace AionDpsMeter.Services.PacketCapture;

/// <summary>FIFO backlog bounded by entry count and byte budget; the oldest entries are dropped first.</summary>
public sealed class DetectionBacklog<T>
{
    private readonly int maxBytes;
    private readonly int maxCount;
    private readonly Queue<(T Value, int Bytes)> entries = new();
    public int Bytes { get; private set; }

    public DetectionBacklog(int maxBytes = 8 * 1024 * 1024, int maxCount = 4_096)
    {
        this.maxBytes = maxBytes;
        this.maxCount = maxCount;
    }

    public void Add(T value, int bytes)
    {
        // Sizes of zero or below, or above the whole budget, are ignored.
        if (bytes <= 0 || bytes > maxBytes) return;
        // With a 100-byte budget holding 40 and 40, adding 30 evicts the first 40, leaving 70.
        while (entries.Count > 0 && (Bytes + bytes > maxBytes || entries.Count >= maxCount))
            Bytes -= entries.Dequeue().Bytes;
        entries.Enqueue((value, bytes));
        Bytes += bytes;
    }

    public T[] Drain()
    {
        var result = entries.Select(static entry => entry.Value).ToArray();
        entries.Clear();
        Bytes = 0;
        return result;
    }
}
