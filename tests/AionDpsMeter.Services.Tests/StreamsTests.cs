/*
 * Unit tests for the packet-capture helpers: the TCP segment reassembler, the game-traffic probe
 * and the detection backlog. Each test drives one object directly through its public calls. It
 * then checks the bytes delivered or the counters exposed. Times are passed in as plain
 * millisecond values, so no clock is involved.
 */
using AionDpsMeter.Services.PacketCapture;

namespace AionDpsMeter.Services.Tests;

public class StreamsTests
{
    [Fact]
    public void Reassembler_reorders_trims_overlaps_and_crosses_the_wrap()
    {
        var r = new TcpSegmentReassembler();
        var output = new List<byte>();
        // Both time arguments get the same value; the data callback collects delivered bytes in
        // order and the gap callback does nothing.
        void add(uint seq, byte[] data, long now) => r.Append(seq, data, now, now, (b, _) => output.AddRange(b), () => { });
        // start + 2 overflows to 0, so the later segments sit past the 32-bit wrap and sequence
        // numbers must be compared modulo 2^32.
        uint start = 0xFFFFFFFE; // the next segments wrap past 2^32
        add(start, [1, 2], 0);
        add(start + 4, [5, 6], 1); // ahead: buffered
        Assert.Equal(1, r.BufferedSegments);
        // Seq 0xFFFFFFFF repeats byte 2, so only 3 and 4 are new, at seq 0; they close the hole up
        // to seq 2, which releases the buffered 5 and 6.
        add(start + 1, [2, 3, 4], 2); // overlaps one delivered byte, then fills the hole
        add(start, [1, 2], 3); // stale: dropped
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6 }, output);
        Assert.Equal(0, r.BufferedBytes);
    }

    [Fact]
    public void Reassembler_resyncs_after_a_gap_older_than_750_ms()
    {
        var r = new TcpSegmentReassembler();
        var output = new List<byte>();
        var gaps = 0;
        void Add(uint seq, byte[] data, long now) => r.Append(seq, data, now, now, (b, _) => output.AddRange(b), () => gaps++);
        Add(100, [1], 0);
        Add(110, [9], 10);
        Add(120, [8], 500);
        Assert.Equal(0, gaps);
        // Segment 110 was buffered at time 10, so at 760 it has waited exactly 750 ms: 101-109 are
        // skipped, 9 is delivered and the gap callback runs once, while 120 and 130 stay buffered
        // because 111-119 are still missing.
        Add(130, [7], 760); // the first buffered segment waited 750 ms: jump to it
        Assert.Equal(1, gaps);
        Assert.Equal(1, r.Resynchronizations);
        Assert.Equal(new byte[] { 1, 9 }, output);
        Assert.Equal(2, r.BufferedSegments);
    }

    [Fact]
    public void Reassembler_resyncs_when_the_segment_cap_is_passed()
    {
        var r = new TcpSegmentReassembler(maxSegments: 2);
        var output = new List<byte>();
        var gaps = 0;
        void Add(uint seq, byte[] data) => r.Append(seq, data, 0, 0, (b, _) => output.AddRange(b), () => gaps++);
        Add(0, [1]);
        Add(10, [2]);
        Add(20, [3]);
        Assert.Equal(0, gaps);
        // Segments 10 and 20 already fill the cap of two, so a third buffered segment forces a
        // jump to 10, delivering its byte and reporting one gap.
        Add(30, [4]);
        Assert.Equal(1, gaps);
        Assert.Equal(new byte[] { 1, 2 }, output);
    }

    /// <summary>
    /// Three bytes that the probe counts as one signature packet.
    /// </summary>
    private static readonly byte[] Heartbeat = [0x06, 0x00, 0x36];

    [Fact]
    public void Probe_recognizes_twelve_heartbeats_within_three_seconds()
    {
        var probe = new GameTrafficProbe();
        for (var i = 0; i < 11; i++)
            Assert.False(probe.AppendAndRecognize(Heartbeat, 1000 + i * 200));
        // The twelfth signature lands 2000 ms after the first, inside the three-second window.
        Assert.True(probe.AppendAndRecognize(Heartbeat, 3000));
        Assert.True(probe.AppendAndRecognize([0xAA], 999_999)); // sticky until Reset
        probe.Reset();
        Assert.False(probe.IsRecognized);
    }

    [Fact]
    public void Probe_restarts_its_window_after_three_seconds()
    {
        var probe = new GameTrafficProbe();
        for (var i = 0; i < 11; i++)
            probe.AppendAndRecognize(Heartbeat, i * 100);
        // The window began at 0, so 3001 ms is past it; counting restarts and this packet is the
        // first of a new window.
        Assert.False(probe.AppendAndRecognize(Heartbeat, 3_001));
        Assert.Equal(1, probe.SignaturePackets);
    }

    [Fact]
    public void Probe_finds_a_split_signature_but_not_across_a_tls_record()
    {
        var probe = new GameTrafficProbe();
        // The signature begins in this chunk and ends in the next, so the probe must keep the tail
        // of each chunk to match across appends.
        probe.AppendAndRecognize([0x11, 0x0E], 0);
        probe.AppendAndRecognize([0x00, 0x36, 0x22], 1);
        Assert.Equal(1, probe.SignaturePackets);

        probe.AppendAndRecognize([0x33, 0x06], 2);
        probe.AppendAndRecognize([0x17, 0x03, 0x03, 0x00, 0x36], 3); // a TLS header clears the tail
        // Had the tail not been cleared, this chunk would complete a signature with the 0x06 sent
        // before the record header, so the count stays at one.
        probe.AppendAndRecognize([0x00, 0x36], 4);
        Assert.Equal(1, probe.SignaturePackets);
    }

    [Fact]
    public void Backlog_drops_the_oldest_first_and_refuses_oversized_entries()
    {
        var backlog = new DetectionBacklog<string>(maxBytes: 10, maxCount: 3);
        backlog.Add("a", 4);
        backlog.Add("b", 4);
        // 4 + 4 + 4 = 12 passes the 10-byte budget, so the oldest entry is dropped, leaving 8.
        backlog.Add("c", 4); // over 10 bytes: a goes
        backlog.Add("big", 11); // larger than the budget: ignored
        // A zero-size entry is not kept either; if it were, it would count toward the three-entry
        // limit and show up in the drained list.
        backlog.Add("empty", 0);
        Assert.Equal(8, backlog.Bytes);
        backlog.Add("d", 1);
        backlog.Add("e", 1); // the fourth entry: b goes
        // Drain returns the entries oldest first and empties the backlog, so its byte total goes
        // back to zero.
        Assert.Equal(new[] { "c", "d", "e" }, backlog.Drain());
        Assert.Equal(0, backlog.Bytes);
    }
}
