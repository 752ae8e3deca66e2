/*
 * Feeds raw stream bytes through frame accumulation and packet decoding, then passes the identity
 * frames found in each packet to the caller, suppressing repeats by exact content.
 */
using AionDpsMeter.Services.Extensions;
using AionDpsMeter.Services.PacketProcessing;
using AionDpsMeter.Services.PacketProcessing.Processors;
using AionDpsMeter.Services.PacketProcessing.Routing;
using Microsoft.Extensions.Logging.Abstractions;

namespace AionDpsMeter.Services.PacketCapture;

/// <summary>Collects identity frames from raw stream bytes and emits each distinct frame once.</summary>
public sealed class IdentityDiscovery
{
    private readonly PacketAccumulator frames = new(NullLogger.Instance);
    private readonly HashSet<string> seen = [];
    private readonly PacketProcessor decoder = new(NullLogger<PacketProcessor>.Instance);

    public void Append(byte[] bytes, Action<byte[]> emit) => frames.AppendAndProcess(bytes, frame =>
    {
        foreach (var packet in decoder.ProcessPacket(frame))
        {
            foreach (var identity in PacketProcessor.EmbeddedIdentities(packet.Data))
                Emit(identity, emit);
            // A masked record flagged as self stops the packet itself from being emitted below.
            var masked = false;
            foreach (var identity in MaskedIdentityRecords.Read(packet.Data))
            {
                masked |= identity.IsSelf;
                Emit(identity.Frame, emit);
            }
            var buffer = packet.Data;
            var (declared, offset) = buffer.ReadVarInt(0);
            // The whole packet is emitted only when three checks pass: its length prefix matches
            // (a one-byte prefix of 20 requires 17 bytes), the two bytes after the prefix match,
            // and standalone validation succeeds.
            if (!masked && offset > 0 && buffer.Length >= offset + 2 && declared + offset - 4 == buffer.Length &&
                buffer[offset] == 51 && buffer[offset + 1] == 54 && PlayerInfoProcessor.IsValidStandalone(buffer))
                Emit(buffer, emit);
        }
    });

    private void Emit(byte[] frame, Action<byte[]> emit)
    {
        var key = Convert.ToHexString(frame);
        if (seen.Contains(key)) return;
        // The seen set is cleared wholesale at 128 keys, so frames emitted before that point can
        // be emitted again.
        if (seen.Count >= 128) seen.Clear();
        seen.Add(key);
        emit(frame);
    }
    public void Reset() { frames.Clear(); seen.Clear(); }
}
