using System.Collections.Concurrent;
using System.Reflection;
using AionDpsMeter.Services.Extensions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace AionDpsMeter.Services.PacketProcessing.Routing;

/// <summary>
/// Creates every class that carries [PacketOpcode] through the given services and hands each
/// packet to the processors registered for its opcode (two classes may claim the same one).
/// </summary>
public sealed class OpcodeProcessorManager
{
    private readonly ILogger<OpcodeProcessorManager> logger;
    private readonly Dictionary<ushort, List<IOpcodeProcessor>> processors = [];

    public OpcodeProcessorManager(IServiceProvider services, ILogger<OpcodeProcessorManager> logger)
    {
        this.logger = logger;
        foreach (var type in typeof(OpcodeProcessorManager).Assembly.GetTypes().Where(type => !type.IsAbstract))
        {
            var opcodes = type.GetCustomAttributes<PacketOpcodeAttribute>().ToList();
            if (opcodes.Count == 0) continue;
            // One instance per class, shared by all the opcodes it claims.
            var processor = (IOpcodeProcessor)ActivatorUtilities.CreateInstance(services, type);
            foreach (var attribute in opcodes)
            {
                if (!processors.TryGetValue(attribute.Opcode, out var list)) processors[attribute.Opcode] = list = [];
                list.Add(processor);
            }
        }
    }

    /// <summary>
    /// Dispatches by the little-endian u16 after the leading varint. An opcode without a processor
    /// is skipped; a processor that throws is logged and the others still get the packet.
    /// </summary>
    public void Process(Packet packet)
    {
        var data = packet.Data;
        var used = data.ReadVarInt(0).BytesUsed;
        if (used < 1 || used + 2 > data.Length) return;
        var opcode = (ushort)(data[used] | (data[used + 1] << 8));
        if (!processors.TryGetValue(opcode, out var list)) return;
        foreach (var processor in list)
        {
            try
            {
                processor.Process(packet);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Processor {Processor} failed on opcode 0x{Opcode:X4} ({Bytes} bytes)",
                    processor.GetType().Name, opcode, data.Length);
            }
        }
    }
}

public interface IOpcodeProcessor
{
    void Process(Packet packet);
}

public struct Packet
{
    /// <summary>
    /// Copying a Packet copies the array reference, not the bytes, so every copy shares one Data.
    /// </summary>
    public byte[] Data;

    // Receive time, in Unix milliseconds.
    public long ReceivedAt;
}
