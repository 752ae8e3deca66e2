using AionDpsMeter.Services.Extensions;
using AionDpsMeter.Services.PacketProcessing.Routing;
using AionDpsMeter.Services.Services.Entity;
using Microsoft.Extensions.Logging;

namespace AionDpsMeter.Services.PacketProcessing.Processors;

/// <summary>
/// Handles the target HP-update packet (opcode 0x921B / <c>37403</c>), which carries the remaining HP of
/// a mob. Payload shape after the length varint:
/// <c>1B 92 | T | R | C</c>
/// where <c>T</c> is the mob id, <c>R</c> the remaining HP and <c>C</c> the max HP.
/// <para>The packet is accepted only when its declared length matches, the id is in range,
/// <c>C</c> lies between 1 and 50,000,000 and <c>0 ≤ R ≤ C</c>.</para>
/// </summary>
[PacketOpcode(0x921B)]
internal sealed class TargetHpUpdateProcessor(EntityTracker entities) : IOpcodeProcessor
{
    public void Process(Packet packet)
    {
        var buffer = packet.Data;
        var (declared, declaredBytes) = buffer.ReadVarInt(0);
        // The declared length must equal the buffer length minus the varint bytes, plus 4.
        if (declaredBytes < 1 || declared + declaredBytes - 4 != buffer.Length) return;
        // 27 and 146 are the opcode 0x921B in little-endian byte order.
        if (buffer.Length < declaredBytes + 2 || buffer[declaredBytes] != 27 || buffer[declaredBytes + 1] != 146) return;
        var offset = declaredBytes + 2;
        var (targetId, targetBytes) = buffer.ReadVarInt(offset);
        if (targetBytes < 1 || targetId < 100 || targetId > 9_999_999) return;
        offset += targetBytes;
        // HP values are read as 64-bit varints; the id is read as a 32-bit varint.
        var (remaining, remainingBytes) = buffer.ReadVarInt64(offset);
        if (remainingBytes < 1) return;
        offset += remainingBytes;
        var (maxHp, maxBytes) = buffer.ReadVarInt64(offset);
        // Remaining HP is range-checked only here, once the max is known, so a dead target (0)
        // still counts.
        if (maxBytes < 1 || maxHp is < 1 or > 50_000_000 || remaining < 0 || remaining > maxHp) return;

        entities.UpdateValidatedTargetHealth(targetId, remaining, maxHp);
    }
}
