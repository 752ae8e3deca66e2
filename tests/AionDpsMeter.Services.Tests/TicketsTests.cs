/*
 * Tests for ticket and character parsing on the account packet path. Small builders lay out the
 * binary records the parsers expect. The theory calls each static parser on a frame made of opcode
 * plus body. The two facts push whole frames through a pipeline or the processor, then read
 * results back through the static Aion2Tickets state, which UseFile points at a backing file or at
 * none.
 */
using System.Buffers.Binary;
using System.Text;
using AionDPS.Aion2;
using AionDpsMeter.Services.PacketProcessing.Processors;
using AionDpsMeter.Services.PacketProcessing.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace AionDpsMeter.Services.Tests;

public class TicketsTests
{
    /// <summary>
    /// A fixed millisecond timestamp for entry times and receipt times, so results never depend on
    /// the clock.
    /// </summary>
    const long Now = 1_750_000_000_000L;

    // Entry: u32 id, i32 count, i32 bonus, i64 time ms.
    static byte[] Entry(int id, int count, int bonus = 0, long timeMs = Now)
    {
        // Twenty bytes: id at 0, count at 4, bonus at 8 and the 64-bit time at 12, all
        // little-endian.
        var e = new byte[20];
        BinaryPrimitives.WriteInt32LittleEndian(e, id);
        BinaryPrimitives.WriteInt32LittleEndian(e.AsSpan(4), count);
        BinaryPrimitives.WriteInt32LittleEndian(e.AsSpan(8), bonus);
        BinaryPrimitives.WriteInt64LittleEndian(e.AsSpan(12), timeMs);
        return e;
    }

    /// <summary>
    /// Three opcodes expect a leading entry count, set to one here; 0x610C expects its entry
    /// followed by eight more bytes; the rest take a bare entry.
    /// </summary>
    static byte[] Body(ushort opcode, int id, int count) => opcode switch
    {
        0x610B or 0xE33B or 0xE324 => [1, .. Entry(id, count)],
        0x610C => [.. Entry(id, count), 0xFF, 0xFF, 0xFF, 0xFF, 7, 0, 0, 0],
        _ => Entry(id, count),
    };

    static byte[] Frame(ushort opcode, byte[] body) => TestPipeline.Frame(opcode, body);

    static bool Parse(ushort opcode, byte[] body)
    {
        // The opcode goes first, low byte then high byte, so each parser sees the same layout a
        // framed packet has.
        ReadOnlySpan<byte> f = [(byte)opcode, (byte)(opcode >> 8), .. body];
        return opcode switch
        {
            0x610B => Aion2Tickets.TryParseList(f, out _),
            0x610C => Aion2Tickets.TryParseUpdate(f, out _, out _, out _),
            0xE33B => Aion2Tickets.TryParseMembershipFrame(f, out _),
            0xE324 => Aion2Tickets.TryParsePass(f, out _),
            0x5683 => Aion2Tickets.TryParseAchievements(f, out _),
            0x8D1C => Aion2Tickets.TryParseMissions(f, out _),
            _ => Aion2Tickets.TryParseShopCounters(f, out _),
        };
    }

    [Theory]
    [InlineData(0x610B)]
    [InlineData(0x610C)]
    [InlineData(0xE33B)]
    [InlineData(0xE324)]
    [InlineData(0x5683)]
    [InlineData(0x8D1C)]
    [InlineData(0x568E)]
    public void Parsers_take_only_a_whole_frame_of_plausible_values(int opcode)
    {
        var body = Body((ushort)opcode, 3, 5);
        Assert.True(Parse((ushort)opcode, body));
        // A body one byte short or one byte long must fail, so every parser insists the frame is
        // used exactly; a negative count must fail too.
        Assert.False(Parse((ushort)opcode, body[..^1]));
        Assert.False(Parse((ushort)opcode, [.. body, 0]));
        Assert.False(Parse((ushort)opcode, Body((ushort)opcode, 3, -1)));
    }

    /// <summary>
    /// Logger that only counts warnings, so a test can check how many frames the processor
    /// complained about.
    /// </summary>
    sealed class Warnings : ILogger<Aion2AccountPacketProcessor>
    {
        public int Count;
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel level, EventId id, TState state, Exception? e, Func<TState, Exception?, string> f)
        {
            if (level == LogLevel.Warning) Count++;
        }
    }

    [Fact]
    public void Account_frames_give_the_current_characters_tickets_and_keep_them_in_the_file()
    {
        var log = new Warnings();
        // The counting logger is registered in the pipeline's services, so the processor built
        // there logs into it.
        var pipeline = new TestPipeline(s => s.AddSingleton<ILogger<Aion2AccountPacketProcessor>>(log));
        var file = Path.GetTempFileName();
        Aion2Tickets.UseFile(file);
        // A player info frame: entity, four bytes, flag 1, the name, the server id.
        pipeline.Feed(Frame(0x3633, [0x39, 0, 0, 0, 0, 1, 5, .. "Alice"u8, 0xD1, 0x07]));
        void Send(ushort opcode, byte[] body) => pipeline.Feed(Frame(opcode, body));

        // Two entries; the update that follows replaces id 2's count of 20 with 19.
        Send(0x610B, [2, .. Entry(1, 10), .. Entry(2, 20, 1)]);
        Send(0x610C, Body(0x610C, 2, 19));
        Send(0xE33B, Body(0xE33B, 3, 30));
        Send(0xE324, Body(0xE324, 4, 40));
        Send(0x5683, Body(0x5683, 5, 50));
        Send(0x8D1C, Body(0x8D1C, 6, 60));
        Send(0x568E, Body(0x568E, 7, 70));
        // Both frames claim two entries but carry one, so they are refused and id 1 keeps 10; the
        // assertion below expects a single warning for the pair.
        Send(0x610B, [2, .. Entry(1, 99)]);
        Send(0x610B, [2, .. Entry(1, 99)]);

        Assert.Equal(1, log.Count);
        var expected = new Dictionary<int, int> { [1] = 10, [2] = 19, [3] = 30, [4] = 40, [5] = 50, [6] = 60, [7] = 70 };
        // Calling UseFile again reads the state back from the file, so the checks cover what was
        // written, not only what is in memory.
        Aion2Tickets.UseFile(file);
        var current = Aion2Tickets.Current!;
        Assert.Equal(("Alice", 2001), (current.Name, current.ServerId));
        Assert.Equal(expected, current.Tickets.ToDictionary(t => t.Key, t => t.Value.Count));
        Assert.InRange(DateTime.UtcNow - current.SavedAt, TimeSpan.Zero, TimeSpan.FromMinutes(1)); // stamped at receipt
        File.Delete(file);
    }

    // A character-list record: the name, then the 60-byte header, legion, timestamps and server slot.
    static byte[] Listed(string name, int server)
    {
        // 93 bytes follow the name; the fields checked below sit at 0 (class code), 6 (level), 14
        // (item level), 38 (legion length and text) and 79 (server).
        var r = new byte[93];
        r[0] = 9; r[4] = 1; r[6] = 45;
        BinaryPrimitives.WriteInt32LittleEndian(r.AsSpan(14), 3100);
        r[38] = 2; r[39] = (byte)'L'; r[40] = (byte)'g';
        BinaryPrimitives.WriteInt64LittleEndian(r.AsSpan(41), Now);
        BinaryPrimitives.WriteInt64LittleEndian(r.AsSpan(65), Now - 1000);
        r[73] = 42;
        BinaryPrimitives.WriteUInt16LittleEndian(r.AsSpan(79), (ushort)server);
        BinaryPrimitives.WriteInt64LittleEndian(r.AsSpan(85), Now);
        // The record opens with the name's length byte and its UTF-8 bytes.
        return [(byte)name.Length, .. Encoding.UTF8.GetBytes(name), .. r];
    }

    [Fact]
    public void Character_list_frames_give_the_accounts_characters()
    {
        // UseFile(null) runs this test without a backing file.
        Aion2Tickets.UseFile(null);
        var processor = new Aion2AccountPacketProcessor(new Warnings());
        processor.Process(new Packet { Data = Frame(0x3626, Listed("Alice", 2001)), ReceivedAt = Now });
        // The 0x3615 frame is taken when 420 zero bytes follow the record, but not for the third
        // record sent alone, which the expected list leaves out.
        processor.Process(new Packet { Data = Frame(0x3615, [.. Listed("Bruno", 2002), .. new byte[420]]), ReceivedAt = Now });
        processor.Process(new Packet { Data = Frame(0x3615, Listed("Carla", 2003)), ReceivedAt = Now });

        // Characters keep the order they arrived in, each with the fields read from its record.
        Assert.Equal(
            new[] { ("Alice", 2001, 9, 45, 3100, (string?)"Lg", Now), ("Bruno", 2002, 9, 45, 3100, "Lg", Now) },
            Aion2Tickets.Characters.Select(c => (c.Name, c.ServerId, c.ClassCode, c.Level, c.ItemLevel, c.Legion, c.LastOnlineMs)));
    }
}
