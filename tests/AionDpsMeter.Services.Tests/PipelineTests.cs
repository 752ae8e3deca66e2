using System.Text;
using System.Text.Json;
using AionDpsMeter.Services.Aion2;
using AionDpsMeter.Services.PacketCapture;
using AionDpsMeter.Services.PacketProcessing;
using AionDpsMeter.Services.PacketProcessing.Shared;
using AionDpsMeter.Services.PacketProcessing.Shared.Exceptions;
using Microsoft.Extensions.Logging.Abstractions;
using static AionDpsMeter.Services.Tests.TestPipeline;

namespace AionDpsMeter.Services.Tests;

public class PipelineTests
{
    [Theory]
    [InlineData("0700|AA01", "0700AA01")]          // split across two appends
    [InlineData("0700AA010600BB", "0700AA01 0600BB")] // two frames in one append
    [InlineData("02|0600BB", "0600BB")]            // impossible length, then the next frame
    [InlineData("FFFFFFFF0F0600BB", "0600BB")]      // a five-byte length that overflows
    public void Accumulator_cuts_the_stream_into_frames(string appends, string frames)
    {
        var accumulator = new PacketAccumulator(NullLogger.Instance);
        var got = new List<string>();
        foreach (var chunk in appends.Split('|'))
            accumulator.AppendAndProcess(Convert.FromHexString(chunk), frame => got.Add(Convert.ToHexString(frame)));
        Assert.Equal(frames.Split(' '), got);
    }

    [Fact]
    public void PacketReader_throws_on_a_read_past_the_end()
    {
        Assert.Throws<PacketParseException>(() => new PacketReader([1, 2, 3], 2).ReadU16());
        Assert.Throws<PacketParseException>(() => new PacketReader([0x80]).ReadVarInt());
    }

    [Fact]
    public void Router_skips_unknown_opcodes_and_goes_on_after_a_throwing_processor()
    {
        var pipeline = new TestPipeline();
        // 0x8D00 (RemainHpProcessor) with no body reads its u64 past the end and throws.
        pipeline.Feed(Concat(Frame(0x1234, 1, 2, 3), Frame(0x8D00), PetFrame(1001, 2)));
        Assert.Equal(2, pipeline.Get<PetCollection>().Get(1001).Level);
    }

    [Fact]
    public void Pet_collection_frame_replaces_the_collection_with_a_unix_ms_time()
    {
        var pipeline = new TestPipeline();
        // Eleven pets make the length varint two bytes; the frame arrives one byte at a time.
        foreach (var b in PetFrame(1001, 3, pets: 11)) pipeline.Feed(b);
        var pets = pipeline.Get<PetCollection>();
        Assert.Equal((3, 40, 1001), (pets.Get(1001).Level, pets.Get(1001).Souls, pets.ActivePetId));
        Assert.Equal(1, pets.Get(1010).Level);
        Assert.InRange(pets.UpdatedAtUtc!.Value, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1));
    }

    [Fact]
    public void Movement_frame_moves_a_tracked_mob()
    {
        var pipeline = new TestPipeline();
        var world = pipeline.Get<WorldTracker>();
        world.Spawned(5000, 77, 1, 1);
        // A run (0x371C): entity, a flag byte without bit 0, then X, Y, Z.
        pipeline.Feed(Frame(WorldPackets.MoveRun, [.. Var(5000), 0, .. Floats(120, -45, 3)]));
        var mob = Assert.Single(world.Mobs());
        Assert.Equal((120f, -45f), (mob.X, mob.Y));
    }

    // Needs assets/aion2/bosses/field_bosses.json (the pets data): without it the monitor knows no map.
    [Fact]
    public void Field_boss_list_frame_sets_the_boss_status()
    {
        using var json = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "assets", "aion2", "bosses", "field_bosses.json")));
        var map = json.RootElement.GetProperty("maps").EnumerateArray().First(m => m.GetProperty("id").GetInt32() > 0);
        var mapId = map.GetProperty("id").GetInt32();
        var npc = map.GetProperty("bosses")[0].GetProperty("npc").GetInt32();
        var respawn = DateTimeOffset.UtcNow.AddMinutes(30).ToUnixTimeMilliseconds();
        var pipeline = new TestPipeline();

        // 01 91 00 00, map, one slot: dead, field npc map*100+1, respawn time.
        pipeline.Feed(Frame(0x9101, [0, 0, .. BitConverter.GetBytes(mapId), 1, 0, .. Var(mapId * 100 + 1), .. BitConverter.GetBytes(respawn)]));

        var status = pipeline.Get<FieldBossMonitor>().GetStatus(npc);
        Assert.NotNull(status);
        Assert.False(status.IsAlive);
        Assert.Equal(DateTimeOffset.FromUnixTimeMilliseconds(respawn).LocalDateTime, status.RespawnAtLocal);
    }

    [Fact]
    public void Self_identity_record_is_rebuilt_as_a_player_info_frame_the_pipeline_takes()
    {
        // Inside another frame: a bare self record, then a length-framed 0x3633 sub-frame with
        // instance and combat power.
        var sub = Frame(0x3633, [.. Identity(4321, "Bravo", 2002), 7, .. BitConverter.GetBytes(123456)]);
        var stream = Frame(0x1111, [9, 0x33, 0x36, .. Identity(1234, "Alfa9", 1001), 0, .. sub, 5]);
        var emitted = new List<byte[]>();
        new IdentityDiscovery().Append(stream, emitted.Add);

        var rebuilt = Frame(0x3633, Identity(1234, "Alfa9", 1001));
        Assert.Contains(rebuilt, emitted);
        Assert.Contains(sub, emitted);
        var pipeline = new TestPipeline();
        pipeline.Feed(rebuilt);
        Assert.Equal(1001, pipeline.Get<FieldBossMonitor>().CurrentServerId);
    }

    // Entity id, four bytes, flag 1, length, name, server id u16.
    private static byte[] Identity(int id, string name, ushort server) =>
        [.. Var(id), 0, 0, 0, 0, 1, (byte)name.Length, .. Encoding.UTF8.GetBytes(name), (byte)server, (byte)(server >> 8)];

    // 0x9000: active pet, pets {id, id, level} from the first id on, souls {id, amount}.
    private static byte[] PetFrame(int active, int level, int pets = 1)
    {
        var body = new List<byte>(BitConverter.GetBytes(active)) { (byte)pets };
        for (var i = 0; i < pets; i++)
            body.AddRange([.. BitConverter.GetBytes(active + i), .. BitConverter.GetBytes(active + i), .. BitConverter.GetBytes(i == 0 ? level : 1)]);
        body.AddRange([1, .. BitConverter.GetBytes(active), .. BitConverter.GetBytes(40)]);
        return Frame(0x9000, [.. body]);
    }

    private static byte[] Floats(params float[] values) => [.. values.SelectMany(BitConverter.GetBytes)];
}
