namespace AionDpsMeter.Services.PacketCapture;

// How an adapter is classified for capture.
internal enum AdapterKind
{
    // Loop interface.
    Loopback,

    // Non-loopback connection with a normal Ethernet link-layer header.
    Physical,

    // Not captured.
    Skip
}
