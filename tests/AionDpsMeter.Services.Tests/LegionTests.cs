/*
 * Builds legion info and roster packets by hand and parses them with LegionPackets. It then
 * follows them into LegionTracker, which publishes a roster only once both halves are set, and
 * into LegionReporter, which turns a roster into JSON and maps link answers to flags.
 */
using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using AionDpsMeter.Services.Aion2;

namespace AionDpsMeter.Services.Tests;

public class LegionTests
{
    /// <summary>
    /// A one-byte length prefix counts UTF-8 bytes, not characters, so a name with a letter such as
    /// í gets a prefix one higher than its letter count.
    /// </summary>
    private static byte[] Str(string s) => [(byte)Encoding.UTF8.GetByteCount(s), .. Encoding.UTF8.GetBytes(s)];

    private static readonly DateTime Online = new(2026, 5, 1, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// One roster record: a 20-byte block with the server id as a little-endian UInt16 at offset
    /// 14, then the prefixed name, then a 33-byte fixed part. The fixed part holds the level as
    /// Int32 at 0 and the rank at 4. The Int64 power at 24 ends at 32, leaving one spare byte.
    /// </summary>
    private static byte[] Member(string name, ushort server, int level, byte rank, int itemLevel, long power)
    {
        var block = new byte[20];
        BinaryPrimitives.WriteUInt16LittleEndian(block.AsSpan(14), server);
        var fixedPart = new byte[5 + 3 + 24 + 1];
        BinaryPrimitives.WriteInt32LittleEndian(fixedPart, level);
        fixedPart[4] = rank;
        // three filler bytes, then the time, item level at +12 and combat power at +16
        BinaryPrimitives.WriteInt64LittleEndian(fixedPart.AsSpan(8), new DateTimeOffset(Online).ToUnixTimeMilliseconds());
        BinaryPrimitives.WriteInt32LittleEndian(fixedPart.AsSpan(8 + 12), itemLevel);
        BinaryPrimitives.WriteInt64LittleEndian(fixedPart.AsSpan(8 + 16), power);
        return [.. block, .. Str(name), .. fixedPart];
    }

    /// <summary>
    /// A four-byte header whose third byte is the member count, then the records back to back;
    /// called with no members it yields a header with count zero.
    /// </summary>
    private static byte[] Roster(params byte[][] members) =>
        [0, 0, (byte)members.Length, 0, .. members.SelectMany(m => m)];

    [Fact]
    public void Roster_and_info_reach_the_tracker_as_one_snapshot()
    {
        // The info body is two leading bytes followed by two prefixed strings: the legion name,
        // then the leader.
        Assert.True(LegionPackets.TryReadInfo([2, 9, .. Str("Alba"), .. Str("Jefa")], out var name, out var leader));
        Assert.True(LegionPackets.TryReadRoster(Roster(Member("Jefa", 1001, 45, 0, 3100, 90_000), Member("Pío", 1001, 30, 2, 2000, 50_000)),
            out var server, out var members));
        Assert.Equal(1001, server);
        Assert.Equal(new LegionMember("Pío", 30, LegionRank.Member, 2000, 50_000, Online), members[1]);

        var tracker = new LegionTracker();
        LegionRoster? published = null;
        tracker.RosterChanged += r => published = r;
        tracker.SetRoster(server, members);
        Assert.Null(published); // the info has not arrived yet
        // Setting the info after the roster completes the snapshot, so RosterChanged fires here
        // and the same object becomes Current.
        tracker.SetInfo(name, leader);
        Assert.Equal(("Alba", "Jefa", 1001, 2), (published!.Name, published.Leader, published.ServerId, published.Members.Count));
        Assert.Same(published, tracker.Current);
    }

    [Fact]
    public void Roster_rejects_mixed_servers_bad_levels_and_counts()
    {
        var good = Member("Uno", 1001, 10, 1, 1, 1);
        // Each case fails on its own: a second member on another server, level 101, rank 3, zero
        // members, a body cut five bytes into the power field, and an info whose name has length
        // zero.
        Assert.False(LegionPackets.TryReadRoster(Roster(good, Member("Dos", 1002, 10, 1, 1, 1)), out _, out _));
        Assert.False(LegionPackets.TryReadRoster(Roster(Member("Uno", 1001, 101, 1, 1, 1)), out _, out _));
        Assert.False(LegionPackets.TryReadRoster(Roster(Member("Uno", 1001, 10, 3, 1, 1)), out _, out _));
        Assert.False(LegionPackets.TryReadRoster(Roster(), out _, out _));
        Assert.False(LegionPackets.TryReadRoster(Roster(good)[..^5], out _, out _));
        Assert.False(LegionPackets.TryReadInfo([2, 9, 0, .. Str("Jefa")], out _, out _));
    }

    [Fact]
    public void Reporter_builds_the_roster_report_and_reads_link_outcomes()
    {
        var roster = new LegionRoster("Alba", "Jefa", 1001, [
            new LegionMember("Jefa", 45, LegionRank.Leader, 3100, 90_000, Online),
            new LegionMember("Pío", 30, LegionRank.Member, 2000, 50_000, new DateTime(2019, 1, 1))]);
        // The report states ranks as text and the online time as Unix seconds.
        using var doc = JsonDocument.Parse(LegionReporter.BuildReport(roster, Online));
        var m = doc.RootElement.GetProperty("members");
        Assert.Equal(1001, doc.RootElement.GetProperty("server").GetInt32());
        Assert.Equal("lider", m[0].GetProperty("rank").GetString());
        Assert.Equal(new DateTimeOffset(Online).ToUnixTimeSeconds(), m[0].GetProperty("lastOnline").GetInt64());
        Assert.Equal(JsonValueKind.Null, m[1].GetProperty("lastOnline").ValueKind); // before 2020
        Assert.Equal("miembro", m[1].GetProperty("rank").GetString());

        // LinkOutcome gives a text with a (Problem, Retry) pair: a link is neither, a taken name
        // is a problem, an unavailable service asks for a retry, and an unknown answer has no
        // text.
        Assert.Equal((false, false), Flags("linked"));
        Assert.Equal((true, false), Flags("name_taken"));
        Assert.Equal((false, true), Flags("unavailable"));
        Assert.Null(LegionReporter.LinkOutcome("otro").Text);
        static (bool, bool) Flags(string v) { var o = LegionReporter.LinkOutcome(v); Assert.NotNull(o.Text); return (o.Problem, o.Retry); }
    }
}
