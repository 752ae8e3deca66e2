/*
 * Parse finds character entries in a decrypted response body and turns each into an
 * AccountCharacter. The first pass checks every offset for a length-prefixed letters-and-digits
 * name. The name must be followed by a 60-byte header whose id, faction and level fall in range,
 * and each hit records the name's offset, the header's offset and the name. The second pass
 * decodes each hit, with reads bounded by the next hit's name offset or by the frame end. The
 * legion name, the two timestamps and the server slot are each optional; a value that fails its
 * checks is left null or 0.
 */
using System.Buffers.Binary;
using System.Text;
using System.Text.Unicode;

namespace AionDPS.Aion2;

/// <summary>
/// 복호된 응답 본문에서 <b>캐릭터 목록</b>을 해석한다.
/// 캐릭터마다 닉네임(길이 바이트 + UTF-8) 뒤에 고정 60바이트 레코드 헤더가 온다:
/// +0 u32 레코드 ID +4 u8 종족(1·2) +6 u8 Lv +14 u32 전투력(item_level) +38 u8 레기온 이름 길이.
/// 레기온 이름 뒤에 마지막 접속(UTC ms)과 생성(UTC ms, +24)이 따라온다.
/// 해석할 레코드가 없으면 빈 목록.
/// </summary>
public static class AccountCharacterList
{
    public static List<AccountCharacter> Parse(ReadOnlySpan<byte> frame)
    {
        var hits = new List<(int at, int rec, string name)>();
        // The loop starts at offset 2 and only runs while more than 60 bytes remain after i.
        for (int i = 2; i + 60 < frame.Length; i++)
        {
            if (!TryName(frame, i, out var name))
            {
                continue;
            }

            // The header starts right after the name bytes; for example, a length byte of 5 at i =
            // 10 puts the header at 16.
            int rec = i + 1 + frame[i];
            if (rec + 60 > frame.Length)
            {
                continue;
            }

            uint id = BinaryPrimitives.ReadUInt32LittleEndian(
                frame.Slice(rec));

            // 레코드 검증: (id-1)/4 는 1..9, 종족 1·2, Lv 1..200
            bool bad = id < 1
                       || (id - 1) / 4 < 1
                       || (id - 1) / 4 > 9
                       || frame[rec + 4] is not (1 or 2)
                       || frame[rec + 6] is < 1 or > 200;
            if (!bad)
            {
                hits.Add((i, rec, name));
                // After the loop's increment, scanning resumes one byte past the header start.
                i = rec; // 닉네임 안의 우연한 매칭 건너뛰기
            }
        }

        var roster = new List<AccountCharacter>();
        for (int k = 0; k < hits.Count; k++)
        {
            var (_, rec, name) = hits[k];
            // Bounding each entry by the next name keeps the legion and slot reads from running
            // into the following character.
            int end = k + 1 < hits.Count ? hits[k + 1].at : frame.Length;
            int classCode = (int)BinaryPrimitives.ReadUInt32LittleEndian(frame.Slice(rec));
            int faction = frame[rec + 4];
            int level = frame[rec + 6];
            // The unsigned value is clamped so it cannot go negative when cast to int.
            int itemLevel = (int)Math.Min(int.MaxValue, BinaryPrimitives.ReadUInt32LittleEndian(frame.Slice(rec + 14)));

            // 레기온 이름 길이 바이트(0이면 레기온 없음)
            int tail = rec + 38;
            int legionLength = frame[tail];
            string legion = null;
            if (legionLength is > 0 and <= 40 && tail + 1 + legionLength <= end
                                     && Utf8.IsValid(frame.Slice(tail + 1, legionLength)))
            {
                legion = Encoding.UTF8.GetString(frame.Slice(tail + 1, legionLength));
            }

            // If the length byte is nonzero but the legion was rejected, the timestamp offset
            // cannot be trusted, so both timestamps stay 0.
            bool tailOk = legionLength == 0 || legion != null;
            int stats = tail + 1 + (legion == null ? 0 : legionLength);

            long lastMs = 0, createdMs = 0;
            // 32 bytes cover the last-online value at stats and the 8-byte created value at stats
            // + 24.
            if (tailOk && stats + 32 <= end)
            {
                lastMs = Plausible(BinaryPrimitives.ReadUInt64LittleEndian(frame.Slice(stats)));
                createdMs = Plausible(BinaryPrimitives.ReadUInt64LittleEndian(frame.Slice(stats + 24)));
            }

            // 서버 슬롯 탐색: u32 ID, 0 0, u16 서버(1001..2999), u32 0, 타임스탬프
            int serverId = 0, characterId = 0;
            // Each candidate slot is 20 bytes; the first match wins, and if none is found both ids
            // stay 0.
            for (int q = stats + 32; q + 20 <= end; q++)
            {
                uint slotCharacterId = BinaryPrimitives.ReadUInt32LittleEndian(frame.Slice(q));
                ushort slotServerId = BinaryPrimitives.ReadUInt16LittleEndian(frame.Slice(q + 6));
                if (slotCharacterId > 0 && slotCharacterId < 100_000_000 && frame[q + 4] == 0 && frame[q + 5] == 0
                    && slotServerId is >= 1001 and <= 2999
                    && BinaryPrimitives.ReadUInt32LittleEndian(frame.Slice(q + 8)) == 0
                    && Plausible(BinaryPrimitives.ReadUInt64LittleEndian(frame.Slice(q + 12))) > 0)
                {
                    characterId = (int)slotCharacterId;
                    serverId = slotServerId;
                    break;
                }
            }

            roster.Add(new AccountCharacter(name, classCode, faction, level, itemLevel, legion, lastMs, createdMs, serverId, characterId));
        }
        return roster;
    }

    private const long EpochMin = 1_700_000_000_000L;
    private const long EpochMax = 2_200_000_000_000L;

    /// <summary>
    /// The range is inclusive and measured in UTC milliseconds; any value outside it becomes 0.
    /// </summary>
    private static long Plausible(ulong ms)
        => ms is >= (ulong)EpochMin and <= (ulong)EpochMax ? (long)ms : 0;

    /// <summary>
    /// A name must be 2 to 24 bytes of valid UTF-8 that fit in the frame; on failure, name is set
    /// to the empty string.
    /// </summary>
    private static bool TryName(ReadOnlySpan<byte> frame, int at, out string name)
    {
        name = "";
        int len = frame[at];
        if (len is < 2 or > 24 || at + 1 + len > frame.Length)
        {
            return false;
        }
        var b = frame.Slice(at + 1, len);
        if (!Utf8.IsValid(b))
        {
            return false;
        }
        string s = Encoding.UTF8.GetString(b);

        // 닉네임은 문자·숫자로만 이루어진다. 그 밖의 문자가 섞이면 우연한 일치로 보고 거른다.
        foreach (char ch in s)
        {
            if (!char.IsLetterOrDigit(ch))
            {
                return false;
            }
        }
        name = s;
        return true;
    }
}
