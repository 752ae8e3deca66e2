/*
 * Contract for a capture device that discovers adapters, starts and stops capture, and reports
 * first and last game heartbeat times.
 */
namespace AionDpsMeter.Services.PacketCapture;

/// <summary>
/// Устройство захвата пакетов
/// </summary>
public interface IPacketCaptureDevice : IDisposable
{
    bool IsCapturing { get; }

    string DeviceName { get; }

    DateTimeOffset? FirstGameHeartbeatAtUtc { get; }

    DateTimeOffset? LastGameHeartbeatAtUtc { get; }

    void StartCapture();

    void StopCapture();

    void DiscoverAdapters();
}
