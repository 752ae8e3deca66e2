using System.Buffers.Binary;
using System.Text;
using AionDpsMeter.Services.Extensions;

namespace AionDpsMeter.Services.PacketProcessing.Processors;

/// <summary>
/// The 0x3633 layout, as the identity records lay it out: the length varint, 33 36, the entity id
/// varint, four bytes, a flag byte with bit 0 set, a length and a UTF-8 name of letters and digits;
/// then the server id (u16 LE), the instance uid (u8) and the combat power (u32 LE). A self record
/// rebuilt by IdentityDiscovery ends after the server id, so it has no combat power.
/// </summary>
internal abstract class BasePlayerInfoProcessor
{
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    protected (string Name, int EndOffset)? ReadPlayerName(byte[] data, int offset, int length) => ReadName(data, offset, length);

    protected static bool TryParseCombatPower(byte[] data, int length, out int combatPower)
    {
        combatPower = 0;
        if (NameEnd(data, length) is not { } end || end + 7 > length) return false;
        combatPower = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(end + 3, 4));
        return combatPower >= 0;
    }

    /// <summary>
    /// A whole 0x3633 frame by the length rule, with a name and, after it, a server id in
    /// 1000-2999 (the range a self identity record is admitted with).
    /// </summary>
    public static bool IsValidStandalone(byte[] frame)
    {
        var (declared, used) = frame.ReadVarInt(0);
        if (used < 1 || declared + used - 4 != frame.Length) return false;
        if (NameEnd(frame, frame.Length) is not { } end || end + 2 > frame.Length) return false;
        return (frame[end] | (frame[end + 1] << 8)) is >= 1000 and < 3000;
    }

    private static int? NameEnd(byte[] data, int length)
    {
        var offset = data.ReadVarInt(0).BytesUsed;
        if (offset < 1 || offset + 2 > length || data[offset] != 0x33 || data[offset + 1] != 0x36) return null;
        var (entityId, idBytes) = data.ReadVarInt(offset + 2);
        if (idBytes < 1 || entityId < 1) return null;
        return ReadName(data, offset + 2 + idBytes, length)?.EndOffset;
    }

    private static (string Name, int EndOffset)? ReadName(byte[] data, int offset, int length)
    {
        var at = offset + 4;
        // The flag byte must carry bit 0, as in the identity records.
        if (at + 1 >= length || (data[at] & 1) == 0) return null;
        int n = data[at + 1], start = at + 2, end = start + n;
        if (n < 1 || n > 48 || end > length) return null;
        string name;
        try { name = StrictUtf8.GetString(data, start, n); }
        catch (DecoderFallbackException) { return null; }
        return name.All(char.IsLetterOrDigit) && name.Any(char.IsLetter) ? (name, end) : null;
    }
}

internal readonly record struct PlayerInfoResult(int EntityId, string Name, int ServerId, int InstanceUid, int CombatPower);
