using System.Buffers.Binary;
using System.Text;
using System.Text.Unicode;
using AionDpsMeter.Services.Extensions;

namespace AionDpsMeter.Services.Aion2;

/// <summary>
/// Decodes the legion info and legion roster packets.
/// </summary>
public static class LegionPackets
{
    private const long MinUnixMs = 1_600_000_000_000L;
    private const long MaxUnixMs = 2_200_000_000_000L;

    /// <summary>
    /// `02 09 &lt;name&gt; &lt;leader&gt;`, name non-empty.
    /// </summary>
    public static bool TryReadInfo(ReadOnlySpan<byte> body, out string name, out string leader)
    {
        name = leader = string.Empty;
        // Parsing starts after the two leading bytes; a body too short for a string fails in
        // TryReadString.
        var p = 2;
        return TryReadString(body, ref p, out name)
            && TryReadString(body, ref p, out leader)
            && name.Length > 0;
    }

    /// <summary>
    /// A member count at offset 2, then one member record after another.
    /// <paramref name="serverId" /> comes from the first member; a member on another server
    /// or a malformed body rejects the whole roster.
    /// </summary>
    public static bool TryReadRoster(ReadOnlySpan<byte> body, out int serverId, out List<LegionMember> members)
    {
        serverId = 0;
        // On false, members may still hold the records parsed before the failure, so it is only
        // usable when the method returns true.
        members = new List<LegionMember>();
        if (body.Length < 4)
        {
            return false;
        }

        var count = BinaryPrimitives.ReadUInt16LittleEndian(body[2..]);
        // Zero or more than 500 members means the body is not a roster.
        if (count > 500 || count == 0)
        {
            return false;
        }

        var p = 4;
        for (var i = 0; i < count; i++)
        {
            // Each member opens with a 20-byte fixed block; bytes 14 and 15 of it hold the server
            // id.
            if (p + 20 > body.Length)
            {
                return false;
            }

            var sid = BinaryPrimitives.ReadUInt16LittleEndian(body[(p + 14)..]);
            if (i == 0)
            {
                serverId = sid;
            }
            else if (sid != serverId)
            {
                return false;
            }

            p += 20;
            if (!TryReadString(body, ref p, out var memberName) || memberName.Length == 0)
            {
                return false;
            }

            if (p + 5 > body.Length)
            {
                return false;
            }

            // A level above int.MaxValue turns negative after the cast and fails the range check
            // below.
            var level = (int)BinaryPrimitives.ReadUInt32LittleEndian(body[p..]);
            var rank = body[p + 4];
            if (level is < 1 or > 100 || rank > 2)
            {
                return false;
            }

            p += 5;
            // The timestamp's offset varies, so the first plausible unix time within
            // 96 bytes is taken.
            var ts = -1;
            // The upper bound keeps the 8-byte read inside the body. The window covers p through p
            // + 96 inclusive, 97 candidate offsets, and both time limits are exclusive.
            for (var o = p; o <= Math.Min(p + 96, body.Length - 8); o++)
            {
                var ms = BinaryPrimitives.ReadInt64LittleEndian(body[o..]);
                if (ms is > MinUnixMs and < MaxUnixMs)
                {
                    ts = o;
                    break;
                }
            }

            // ts + 24 is the end of the last field read: item level at ts + 12 (4 bytes) and the
            // combat power at ts + 16 (8 bytes).
            if (ts < 0 || ts + 24 > body.Length)
            {
                return false;
            }

            var itemLevel = (int)BinaryPrimitives.ReadUInt32LittleEndian(body[(ts + 12)..]);
            var combatPower = BinaryPrimitives.ReadInt64LittleEndian(body[(ts + 16)..]);
            var onMs = BinaryPrimitives.ReadInt64LittleEndian(body[ts..]);
            members.Add(new LegionMember(memberName,
                level,
                (LegionRank)rank,
                itemLevel,
                combatPower,
                DateTimeOffset.FromUnixTimeMilliseconds(onMs).UtcDateTime));
            // The next member starts one byte past that block. The clamp keeps the next slice in
            // range, and a member still left then fails the 20-byte check.
            p = Math.Min(ts + 25, body.Length);
        }

        return true;
    }

    private static bool TryReadString(ReadOnlySpan<byte> body, ref int p, out string value)
    {
        value = string.Empty;
        var (len, used) = body.ReadVarInt(p);
        // Strings longer than 1024 bytes are rejected, so p + used + len cannot overflow here.
        if (used <= 0 || len < 0 || len > 1024 || p + used + len > body.Length)
        {
            return false;
        }

        var slice = body.Slice(p + used, len);
        if (!Utf8.IsValid(slice))
        {
            return false;
        }

        value = Encoding.UTF8.GetString(slice);
        p += used + len;
        return true;
    }
}

/// <summary>
/// Combines the legion info and the legion roster into one snapshot once both have
/// arrived, and raises <see cref="RosterChanged" /> on every update after that.
/// </summary>
public sealed class LegionTracker
{
    private readonly object gate = new();

    private (string Name, string Leader)? info;

    private (int ServerId, IReadOnlyList<LegionMember> Members)? roster;

    public LegionRoster Current { get; private set; }

    public event Action<LegionRoster>? RosterChanged;

    public void SetInfo(string name, string leader)
    {
        lock (gate)
        {
            info = (name, leader);
        }

        Publish();
    }

    public void SetRoster(int serverId, IReadOnlyList<LegionMember> members)
    {
        lock (gate)
        {
            roster = (serverId, members);
        }

        Publish();
    }

    private void Publish()
    {
        LegionRoster value;
        lock (gate)
        {
            // Nothing is published until both parts have arrived. After that, every SetInfo or
            // SetRoster publishes, even when nothing changed, and Current keeps its default until
            // then.
            if (info is not { } i || roster is not { } r)
            {
                return;
            }

            value = new LegionRoster(i.Name, i.Leader, r.ServerId, r.Members);
            Current = value;
        }

        // Handlers run with gate released, so a slow handler does not block the setters.
        RosterChanged?.Invoke(value);
    }
}
