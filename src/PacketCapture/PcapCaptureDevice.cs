/*
 * Captures TCP on the loopback and Ethernet adapters and rebuilds each direction of each
 * connection into an ordered byte stream. Segments from every adapter pass through HandleSegment
 * under one lock. There a per-direction reassembler hands in-order bytes to Receive. Receive holds
 * bytes back until the probe recognizes game traffic, passing on only identity frames meanwhile.
 * Once the stream is recognized, Receive releases the held bytes and then everything after them as
 * frames to the injected handler. It also records when recognized traffic was first and last seen.
 */
using System.Net;
using AionDpsMeter.Services.PacketProcessing;
using Microsoft.Extensions.Logging;
using PacketDotNet;
using SharpPcap;
using SharpPcap.LibPcap;

namespace AionDpsMeter.Services.PacketCapture;

/// <summary>
/// Captures TCP on the loopback and Ethernet adapters. Each direction of a connection is put in
/// order on its own; its bytes reach the pipeline once the probe has recognized game traffic on
/// it, and before that only the identity frames found in them do.
/// </summary>
public sealed class PcapCaptureDevice : IPacketCaptureDevice
{
    /// <summary>
    /// Bit values of the TCP header flags field: FIN 0x01, SYN 0x02, RST 0x04.
    /// </summary>
    private const ushort Fin = 0x01, Syn = 0x02, Rst = 0x04;

    /// <summary>
    /// Receives each complete frame. The public constructor binds it to the pipeline, and the
    /// internal one lets a caller collect frames directly.
    /// </summary>
    private readonly Action<byte[]> handleFrame;
    private readonly ILogger logger;
    private readonly List<AdapterContext> adapters = [];
    /// <summary>
    /// Keyed by source and destination endpoint text, so the two directions of one connection are
    /// separate streams.
    /// </summary>
    private readonly Dictionary<(string From, string To), TcpStream> streams = [];

    public PcapCaptureDevice(PacketPipeline pipeline, ILogger<PcapCaptureDevice> logger) : this(pipeline.HandleFrame, logger) { }

    internal PcapCaptureDevice(Action<byte[]> handleFrame, ILogger logger)
    {
        this.handleFrame = handleFrame;
        this.logger = logger;
    }

    /// <summary>
    /// True while at least one adapter still has the packet handler attached.
    /// </summary>
    public bool IsCapturing => adapters.Any(a => a.HandlerAttached);

    public string DeviceName => string.Join(", ", adapters.Where(a => a.HandlerAttached).Select(a => a.Device.Name));

    public DateTimeOffset? FirstGameHeartbeatAtUtc { get; private set; }

    public DateTimeOffset? LastGameHeartbeatAtUtc { get; private set; }

    public void DiscoverAdapters()
    {
        // Stops and closes any open adapters first, so rerunning discovery never leaves a device
        // from the old list open.
        StopCapture();
        adapters.Clear();
        foreach (var device in CaptureDeviceList.New())
        {
            var kind = AdapterKind.Skip;
            // The link layer is only known once the adapter is open.
            try
            {
                device.Open();
                kind = Classify(device is LibPcapLiveDevice { Loopback: true }, device.LinkType);
            }
            catch (PcapException ex)
            {
                logger.LogDebug("Adapter {Name} could not be opened: {Reason}", device.Name, ex.Message);
            }
            finally
            {
                device.Close();
            }
            // Adapters that failed to open or were classified Skip are still listed, and
            // StartCapture passes over them.
            adapters.Add(new AdapterContext(device, kind));
            logger.LogInformation("Adapter {Name}: {Kind}", device.Name, kind);
        }
    }

    /// <summary>
    /// Loopback wins over the link type. Otherwise only Ethernet is captured, so Linux SLL or
    /// 802.11 give Skip.
    /// </summary>
    internal static AdapterKind Classify(bool loopback, LinkLayers link) =>
        loopback ? AdapterKind.Loopback : link == LinkLayers.Ethernet ? AdapterKind.Physical : AdapterKind.Skip;

    public void StartCapture()
    {
        foreach (var adapter in adapters.Where(a => a.Kind != AdapterKind.Skip && !a.IsOpen))
        {
            try
            {
                // Opens with no special mode and a 100 ms read timeout.
                adapter.Device.Open(DeviceModes.None, 100);
                // Marked open right after Open, so StopCapture closes the device even if a later
                // step throws.
                adapter.IsOpen = true;
                adapter.Device.Filter = "tcp";
                adapter.Device.OnPacketArrival += OnPacketArrival;
                // Set before StartCapture, so a failure there still leaves StopCapture to detach
                // the handler.
                adapter.HandlerAttached = true;
                adapter.Device.StartCapture();
                logger.LogInformation("Capturing on {Name}", adapter.Device.Name);
            }
            catch (PcapException ex)
            {
                logger.LogWarning("Capture on {Name} failed: {Reason}", adapter.Device.Name, ex.Message);
            }
        }
    }

    public void StopCapture()
    {
        foreach (var adapter in adapters.Where(a => a.IsOpen))
        {
            if (adapter.HandlerAttached)
            {
                if (adapter.Device.Started) adapter.Device.StopCapture();
                adapter.Device.OnPacketArrival -= OnPacketArrival;
                adapter.HandlerAttached = false;
            }
            adapter.Device.Close();
            adapter.IsOpen = false;
        }
    }

    public void Dispose() => StopCapture();

    private void OnPacketArrival(object sender, SharpPcap.PacketCapture e)
    {
        try
        {
            var raw = e.GetPacket();
            // Packets without TCP carried in IP are dropped silently.
            if (raw.GetPacket().Extract<TcpPacket>() is not { ParentPacket: IPPacket ip } tcp) return;
            // A segment with no payload is handed on as an empty array, and the capture timestamp
            // becomes Unix milliseconds.
            HandleSegment(new IPEndPoint(ip.SourceAddress, tcp.SourcePort), new IPEndPoint(ip.DestinationAddress, tcp.DestinationPort),
                tcp.SequenceNumber, tcp.Flags, tcp.PayloadData ?? [], new DateTimeOffset(raw.Timeval.Date).ToUnixTimeMilliseconds());
        }
        catch (Exception ex)
        {
            // Any failure is logged and swallowed, so one bad packet does not end the adapter's
            // capture callbacks.
            logger.LogWarning(ex, "A captured packet could not be handled");
        }
    }

    /// <summary>One TCP segment of one direction, at a Unix millisecond time.</summary>
    internal void HandleSegment(IPEndPoint source, IPEndPoint destination, uint sequence, ushort flags, byte[] payload, long atMs)
    {
        // Callbacks from several adapters can arrive at once, and they share the streams
        // dictionary and each stream's state.
        lock (streams)
        {
            var key = (source.ToString(), destination.ToString());
            // A new connection on the same endpoints starts its direction over.
            if ((flags & Syn) != 0) streams.Remove(key);
            if (!streams.TryGetValue(key, out var stream)) streams[key] = stream = new TcpStream(logger);
            // In-order bytes go to Receive. When the reassembler calls its second callback, the
            // partially built frame in Frames is cleared.
            stream.Reassembler.Append(sequence, payload, atMs, atMs, (bytes, at) => Receive(stream, bytes, at), stream.Frames.Clear);
            // Removed after the payload is handled, so bytes carried on a FIN or RST segment still
            // reach Receive.
            if ((flags & (Fin | Rst)) != 0) streams.Remove(key);
        }
    }

    private void Receive(TcpStream stream, byte[] bytes, long atMs)
    {
        // Once IsRecognized is true, the probe is skipped. The chunk that makes recognition
        // succeed takes the second path below.
        if (!stream.Probe.IsRecognized && !stream.Probe.AppendAndRecognize(bytes, atMs))
        {
            // While unrecognized, bytes are both held and scanned for identity frames. Identity
            // frames therefore reach the handler before recognition, and their bytes reach it
            // again when the backlog drains.
            stream.Backlog.Add(bytes, bytes.Length);
            stream.Identities.Append(bytes, handleFrame);
            return;
        }
        // Held bytes are released before the current chunk, so the frame accumulator sees the
        // stream in its original order.
        foreach (var held in stream.Backlog.Drain()) stream.Frames.AppendAndProcess(held, handleFrame);
        var at = DateTimeOffset.FromUnixTimeMilliseconds(atMs);
        // Set only once, for the first recognized chunk. LastGameHeartbeatAtUtc moves on with
        // every chunk after it.
        FirstGameHeartbeatAtUtc ??= at;
        LastGameHeartbeatAtUtc = at;
        stream.Frames.AppendAndProcess(bytes, handleFrame);
    }

    /// <summary>
    /// Per-direction state, created on first use and discarded on SYN, FIN or RST.
    /// </summary>
    private sealed class TcpStream(ILogger logger)
    {
        public TcpSegmentReassembler Reassembler { get; } = new();
        public GameTrafficProbe Probe { get; } = new();
        public DetectionBacklog<byte[]> Backlog { get; } = new();
        public IdentityDiscovery Identities { get; } = new();
        public PacketAccumulator Frames { get; } = new(logger);
    }
}
