namespace AionDpsMeter.Services.PacketCapture
{
    using SharpPcap;

    /// <summary>
    /// Handle and state for a single capture adapter.
    /// </summary>
    internal sealed class AdapterContext
    {
        /// <summary>
        /// There is one instance per device. IsOpen and HandlerAttached start as false, and the
        /// caller sets them.
        /// </summary>
        public AdapterContext(ICaptureDevice device, AdapterKind kind)
        {
            this.Device = device;
            this.Kind = kind;
        }

        public ICaptureDevice Device { get; }

        public AdapterKind Kind { get; }

        /// <summary>Set once <c>ICaptureDevice.Open</c> succeeded.</summary>
        public bool IsOpen { get; set; }

        /// <summary>Set once <c>PacketArrival</c> was successfully subscribed.</summary>
        public bool HandlerAttached { get; set; }
    }
}
