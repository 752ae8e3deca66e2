using AionDpsMeter.Services.Aion2;
using AionDpsMeter.Services.PacketProcessing;
using AionDpsMeter.Services.PacketProcessing.Routing;
using AionDpsMeter.Services.Services.Entity;
using AionDpsMeter.Services.Services.Session;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

// The trackers behind the processors are shared statics in places (Aion2Tickets): one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AionDpsMeter.Services.Tests;

/// <summary>
/// The program's packet graph (real trackers as singletons, null loggers), fed stream bytes the
/// way the capture device feeds it: PacketAccumulator -> PacketPipeline.HandleFrame.
/// </summary>
internal sealed class TestPipeline
{
    private readonly PacketAccumulator accumulator = new(NullLogger.Instance);

    public TestPipeline(Action<IServiceCollection>? configure = null)
    {
        var services = new ServiceCollection()
            .AddSingleton(typeof(ILogger<>), typeof(NullLogger<>))
            .AddSingleton<EntityTracker>()
            .AddSingleton<CombatSessionManager>()
            .AddSingleton<FieldBossMonitor>()
            .AddSingleton(PetCollection.InMemory())
            .AddSingleton<WorldTracker>()
            .AddSingleton<LegionTracker>()
            .AddSingleton<PacketProcessor>()
            .AddSingleton<OpcodeProcessorManager>()
            .AddSingleton<PacketPipeline>();
        configure?.Invoke(services);
        Services = services.BuildServiceProvider();
        // Player info frames note the character in the tickets store: keep it off the user's file.
        AionDPS.Aion2.Aion2Tickets.UseFile(null);
    }

    public ServiceProvider Services { get; }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>Stream bytes in, in any cut; whole frames go on to the pipeline.</summary>
    public void Feed(params byte[] streamBytes) => accumulator.AppendAndProcess(streamBytes, Get<PacketPipeline>().HandleFrame);

    /// <summary>A frame: varint L, the opcode (u16 LE), the body; L = body + 6, so L + varint bytes - 4 is the frame length.</summary>
    public static byte[] Frame(ushort opcode, params byte[] body) =>
        [.. Var(body.Length + 6), (byte)opcode, (byte)(opcode >> 8), .. body];

    /// <summary>A LEB128 varint, as the frames carry ids and lengths.</summary>
    public static byte[] Var(long value)
    {
        var bytes = new List<byte>();
        for (; value >= 0x80; value >>= 7) bytes.Add((byte)(value | 0x80));
        bytes.Add((byte)value);
        return [.. bytes];
    }

    public static byte[] Concat(params byte[][] parts) => [.. parts.SelectMany(part => part)];
}
