/*
 * Tests adapter classification and the capture path from TCP segments to frames. It calls
 * HandleSegment directly with consecutive sequence numbers and collects every frame the device
 * hands on. A heartbeat count shows when a stream is recognized, what is held before that, and how
 * a sequence gap drops a partial frame. One test feeds a legion frame through a test pipeline.
 */
using System.Net;
using AionDpsMeter.Services.Aion2;
using AionDpsMeter.Services.PacketCapture;
using Microsoft.Extensions.Logging.Abstractions;
using PacketDotNet;

namespace AionDpsMeter.Services.Tests;

public class CaptureTests
{
    private static readonly IPEndPoint Server = new(IPAddress.Loopback, 7777), Client = new(IPAddress.Loopback, 50000);
    private static readonly byte[] Heartbeat = [0x06, 0x00, 0x36];
    // A zone-enter frame (length 14 + 1 - 4 = 11 bytes) and an observed player's identity record.
    private static readonly byte[] Zone = Convert.FromHexString("0E2136000000000A000000");
    private static readonly byte[] Identity = Convert.FromHexString("1144360500000000010454657374");

    private readonly List<byte[]> frames = [];
    private readonly PcapCaptureDevice device;
    /// <summary>
    /// Sequence numbers advance by each payload's length, and the clock moves 50 ms per segment.
    /// </summary>
    private uint sequence = 1000;
    private long now = 1_000_000;

    public CaptureTests() => device = new PcapCaptureDevice(frames.Add, NullLogger.Instance);

    /// <summary>
    /// Flags 0x18 are PSH and ACK only, so no segment resets or ends the stream. A skip leaves a
    /// hole of that many bytes.
    /// </summary>
    private void Send(byte[] payload, int skip = 0)
    {
        sequence += (uint)skip;
        device.HandleSegment(Server, Client, sequence, 0x18, payload, now += 50);
        sequence += (uint)payload.Length;
    }

    private void Heartbeats(int count)
    {
        for (var i = 0; i < count; i++) Send(Heartbeat);
    }

    [Theory]
    [InlineData(true, LinkLayers.Ethernet, AdapterKind.Loopback)]
    [InlineData(true, LinkLayers.Null, AdapterKind.Loopback)]
    [InlineData(false, LinkLayers.Ethernet, AdapterKind.Physical)]
    [InlineData(false, LinkLayers.LinuxSll, AdapterKind.Skip)]
    [InlineData(false, LinkLayers.Ieee80211, AdapterKind.Skip)]
    internal void Adapters_are_classified_by_loopback_flag_and_link_layer(bool loopback, LinkLayers link, AdapterKind kind) =>
        Assert.Equal(kind, PcapCaptureDevice.Classify(loopback, link));

    [Fact]
    public void A_recognized_stream_reaches_the_pipeline_backlog_first()
    {
        // Twelve heartbeats get the stream recognized, so all twelve held frames reach the
        // pipeline before the zone frame.
        Heartbeats(12);
        Send(Zone);

        Assert.Equal(13, frames.Count);
        Assert.Equal(Zone, frames[^1]);
        Assert.NotNull(device.FirstGameHeartbeatAtUtc);
    }

    [Fact]
    public void Without_heartbeats_only_identity_frames_reach_the_pipeline()
    {
        // Eleven heartbeats are not enough. The zone frame stays held, and only the identity
        // record gets through.
        Heartbeats(11);
        Send(Zone);
        Send(Identity);

        Assert.Equal([Identity], frames);
        Assert.Null(device.LastGameHeartbeatAtUtc);
    }

    [Fact]
    public void A_gap_drops_the_partial_frame()
    {
        Heartbeats(12);
        frames.Clear();
        // Only the first four bytes of a frame arrive.
        Send(Zone[..4]);
        // The rest of that frame is lost; the next two frames come after the hole.
        Send(Zone, skip: Zone.Length - 4);
        now += 1000;
        Send(Zone);

        Assert.Equal([Zone, Zone], frames);
    }

    [Fact]
    public void The_legion_info_frame_reaches_the_tracker()
    {
        var pipeline = new TestPipeline();
        var tracker = pipeline.Get<LegionTracker>();
        tracker.SetRoster(1001, []);
        // Frame 0x0902 carries two length-prefixed UTF-8 strings, read as the legion name and its
        // leader.
        pipeline.Feed(TestPipeline.Frame(0x0902, [4, .. "Alba"u8, 4, .. "Jefa"u8]));

        Assert.Equal(("Alba", "Jefa"), (tracker.Current.Name, tracker.Current.Leader));
    }
}
