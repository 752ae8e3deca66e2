using System.Text;
using AionDpsMeter.Core.Data;
using AionDpsMeter.Services.Extensions;
using AionDpsMeter.Services.Services.Entity;

namespace AionDpsMeter.Services.PacketProcessing.Processors;

public static class MaskedIdentityRecords
{
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    /// <summary>
    /// An identity record: a marker byte (33 for self, 44 or 45 for observed
    /// players) followed by 36, a varint id, four bytes, a flag byte with the
    /// serverId bit set, a length and a UTF-8 name. Self records are followed
    /// by their serverId.
    /// </summary>
    public readonly record struct Identity(int Id, string Name, int ServerId, bool IsSelf, byte[] Frame);

    /// <summary>
    /// The leading varint length must satisfy length + split - 4 == frame.Length, or nothing is
    /// read. A one-byte length of 20 needs a 17-byte frame.
    /// </summary>
    public static IEnumerable<Identity> Read(byte[] frame)
    {
        var (length, split) = frame.ReadVarInt(0);
        if (split > 0)
        {
            if (length + split - 4 != frame.Length) yield break;
            foreach (var identity in ReadRegion(frame, Math.Max(1, split))) yield return identity;
        }
    }

    internal static IEnumerable<Identity> ReadRegion(byte[] frame, int startOffset = 0)
    {
        for (int i = startOffset; i + 9 < frame.Length; i++)
        {
            bool isSelf = frame[i] == 0x33;
            if (frame[i + 1] != 0x36) continue;
            if (!(isSelf || frame[i] == 0x44 || frame[i] == 0x45)) continue;
            var (idValue, idLen) = frame.ReadVarInt(i + 2);
            if (idLen <= 0 || idValue < 1 || idValue > 9999999) continue;
            int at = i + 2 + idLen + 4;
            // Only records whose flag byte carries the serverId bit hold a name.
            if (at + 1 >= frame.Length || (frame[at] & 1) == 0) continue;
            int n = frame[at + 1], off = at + 2, end = off + n;
            if (n < 1 || n > 48 || end > frame.Length) continue;
            string name;
            try { name = StrictUtf8.GetString(frame, off, n); }
            catch (DecoderFallbackException) { continue; }
            if (!name.All(char.IsLetterOrDigit) || !name.Any(char.IsLetter)) continue;
            // Little-endian, or 0 when the frame ends first. It is validated only for self
            // records.
            int serverId = end + 2 <= frame.Length ? frame[end] | (frame[end + 1] << 8) : 0;
            // A self record is admitted only with a valid serverId after the name.
            if (isSelf && (serverId is < 1000 or >= 3000 || end + 2 > frame.Length)) continue;
            // Self copies include the two serverId bytes.
            int recordEnd = isSelf ? end + 2 : end;
            var copy = new byte[recordEnd - i + 1];
            // Same prefix convention as the loot records: copy length plus 3.
            copy[0] = (byte)(copy.Length + 3);
            Array.Copy(frame, i, copy, 1, recordEnd - i);
            yield return new(idValue, name, serverId, isSelf, copy);
            // The loop's increment lands on recordEnd, so the name bytes are not rescanned.
            i = recordEnd - 1;
        }
        // The loot scan covers the whole region again, so its records follow all the native ones.
        foreach (var identity in LootOwnerIdentityRecords.ReadRegion(frame, startOffset)) yield return identity;
    }

    public static void Apply(byte[] frame, EntityTracker entities)
    {
        // The server id is passed as a name, with 0 as the third argument.
        foreach (var (id, name, serverId, isSelf, _) in Read(frame))
            entities.SetSessionPlayerName(id, name, 0, ServerMap.GetName(serverId), isSelf);
    }
}
