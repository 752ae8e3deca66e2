/*
 * Scans a byte buffer for loot-owner records and rebuilds each one as an identity record shaped
 * like those that MaskedIdentityRecords.ReadRegion produces, which appends these results after its
 * own scan. Each candidate must pass range checks on both ids, the server id and the name, and any
 * failed check moves the scan forward by one byte. An accepted record makes the scan jump past its
 * name.
 */
using System.Text;
using AionDpsMeter.Services.Extensions;
namespace AionDpsMeter.Services.PacketProcessing.Processors;

internal static class LootOwnerIdentityRecords
{
    /// <summary>
    /// Throws on invalid byte sequences, which the decode step catches to reject the candidate.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    /// <summary>
    /// Reads loot-owner records
    /// ({0x04}{0x8D}[charId][4 bytes][playerId][serverId u16][len][UTF-8 name], server 1000-2999)
    /// and rebuilds each one as a 45 36 identity record.
    /// </summary>
    internal static IEnumerable<MaskedIdentityRecords.Identity> ReadRegion(byte[] data, int start)
    {
        for (int a = start; a + 12 < data.Length; a++)
        {
            if (data[a] != 4 || data[a + 1] != 0x8D) continue;
            var (charId, idLen) = data.ReadVarInt(a + 2);
            // charId only gates the match; the emitted record carries afterId, which must differ
            // from it.
            if (idLen < 1 || charId < 100 || charId > 9999999) continue;
            int t = a + 2 + idLen + 4;
            if (t >= data.Length || data[t] == 0) continue;
            var (afterId, afterLen) = data.ReadVarInt(t);
            int p = t + afterLen;
            if (afterLen < 1 || afterId < 100 || afterId > 99999 || afterId == charId || p + 3 > data.Length) continue;
            int serverId = data[p] | (data[p + 1] << 8);
            int n = data[p + 2], q = p + 3;
            int end = q + n;
            if (serverId < 1000 || serverId >= 3000 || n < 1 || n > 48 || end > data.Length) continue;
            string name;
            try { name = Utf8.GetString(data, q, n); } catch (DecoderFallbackException) { continue; }
            if (name.Length > 12 || !name.All(char.IsLetterOrDigit) || !name.Any(char.IsLetter)) continue;
            var buf = new List<byte> { 0x45, 0x36 };
            uint v = (uint)afterId;
            // Re-encodes the id as a little-endian base-128 varint, so 300 becomes 0xAC 0x02.
            for (; v >= 0x80; v >>= 7) buf.Add((byte)(v | 0x80));
            buf.Add((byte)v);
            buf.AddRange(new byte[4]);
            buf.Add(1);
            buf.Add((byte)n);
            buf.AddRange(data.AsSpan(q, n).ToArray());
            var record = new byte[buf.Count + 1];
            record[0] = (byte)(record.Length + 3);
            buf.CopyTo(record, 1);
            yield return new(afterId, name, serverId, false, record);
            a = end - 1;
        }
    }
}
