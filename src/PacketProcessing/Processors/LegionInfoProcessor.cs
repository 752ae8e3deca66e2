using AionDpsMeter.Services.Aion2;
using AionDpsMeter.Services.Extensions;
using AionDpsMeter.Services.PacketProcessing.Routing;

namespace AionDpsMeter.Services.PacketProcessing.Processors;

/// <summary>Hands the legion info (`02 09 &lt;name&gt; &lt;leader&gt;`) to <see cref="LegionTracker"/>.</summary>
[PacketOpcode(0x0902)]
internal sealed class LegionInfoProcessor(LegionTracker tracker) : IOpcodeProcessor
{
    public void Process(Packet packet)
    {
        // LegionPackets reads the body from its opcode on.
        if (LegionPackets.TryReadInfo(packet.Data.AsSpan(packet.Data.ReadVarInt().Offset), out var name, out var leader))
            tracker.SetInfo(name, leader);
    }
}
