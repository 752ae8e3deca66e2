/*
 * Delivers one TCP stream's bytes in sequence order. The first segment fixes the expected
 * sequence, in-order data is emitted at once and drains any buffered segments that now fit, and
 * bytes already delivered are trimmed. When buffering exceeds its limits or a gap stays open for
 * 750 ms, it reports the gap and jumps ahead.
 */
namespace AionDpsMeter.Services.PacketCapture;

/// <summary>Reorders one TCP stream by sequence number and resynchronizes after unrecoverable gaps.</summary>
public sealed class TcpSegmentReassembler(int maxSegments = 128, int maxBytes = 2 * 1024 * 1024)
{
    private sealed record Segment(uint Sequence, byte[] Data, long CapturedAt);
    private readonly List<Segment> pending = [];
    private readonly int MaxSegments = Math.Clamp(maxSegments, 1, 128);
    private readonly int MaxBytes = Math.Clamp(maxBytes, 1024, 2 * 1024 * 1024);
    private const long GapWaitMs = 750;
    private uint? expected;
    private int pendingBytes;
    private long? gapSince;

    public int BufferedBytes => pendingBytes;
    public int BufferedSegments => pending.Count;
    public int Resynchronizations { get; private set; }

    public void Append(uint sequence, byte[] data, long capturedAt, long nowMs,
        Action<byte[], long> emit, Action gap)
    {
        if (data.Length == 0) return;
        var start = expected ?? (expected = sequence).Value;
        var skip = TcpSequenceSlice.Skip(sequence, data.Length, start);
        if (skip == data.Length) return; // Already delivered.
        // Trimming leaves the sequence at or after expected, so buffered segments always lie ahead
        // of it.
        if (skip > 0) { sequence += (uint)skip; data = data[skip..]; }
        if (TcpSequenceSlice.Distance(sequence, expected.Value) == 0) { Deliver(sequence, data, capturedAt, emit); Drain(emit); }
        else if (!pending.Any(p => p.Sequence == sequence && p.Data.Length >= data.Length))
        {
            // The copy keeps the buffer independent of the caller's array; gapSince records when
            // this gap opened.
            pending.Add(new Segment(sequence, [.. data], capturedAt));
            pendingBytes += data.Length;
            gapSince ??= nowMs;
        }
        if (pending.Count == 0) { gapSince = null; return; }
        if (pending.Count > MaxSegments || pendingBytes > MaxBytes || nowMs - gapSince >= GapWaitMs)
        {
            // Resume at the earliest already-buffered segment. This discards the unseen byte
            // range instead of permanently wedging a low-priority stream behind a lost packet.
            var jump = pending.MinBy(p => Math.Max(0, TcpSequenceSlice.Distance(p.Sequence, expected.Value)))!;
            // Every buffered segment is ahead of expected here, so MinBy picks the nearest one;
            // the skipped range is never delivered.
            gap();
            Resynchronizations++;
            expected = jump.Sequence;
            Drain(emit);
            gapSince = pending.Count > 0 ? nowMs : null;
        }
    }

    private void Deliver(uint sequence, byte[] data, long time, Action<byte[], long> emit)
    {
        expected = sequence + (uint)data.Length;
        emit(data, time);
    }

    private void Drain(Action<byte[], long> emit)
    {
        while (pending.Count > 0)
        {
            // Any segment starting at or before expected is taken, its overlap is trimmed, and
            // fully covered segments are dropped. For example, expected 1000 with buffered
            // (1000,100) and (1050,100) delivers 100 bytes, then the last 50 at 1100.
            var index = pending.FindIndex(p => TcpSequenceSlice.Distance(p.Sequence, expected!.Value) <= 0);
            if (index < 0) break;
            var segment = pending[index];
            pending.RemoveAt(index);
            pendingBytes -= segment.Data.Length;
            var skip = TcpSequenceSlice.Skip(segment.Sequence, segment.Data.Length, expected!.Value);
            if (skip < segment.Data.Length)
                Deliver(unchecked((uint)(segment.Sequence + skip)),
                    skip == 0 ? segment.Data : segment.Data[skip..], segment.CapturedAt, emit);
        }
    }
}
