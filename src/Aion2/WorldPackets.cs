using System.Buffers.Binary;

namespace AionDpsMeter.Services.Aion2;

// Readers for the world-state stream: moves, cast ends, buffs and removals.
//
// Floats are accepted only inside a plausible range. The rest of the stream is noisy, so a read that
// finds the expected coordinates does not always mean a real field sits there — an in-range check is
// what stops a shifted parse from smuggling garbage in as a position.
public static class WorldPackets
{
    public const ushort MoveStop = 0x371A; // XYZ two bytes past the entity
    public const ushort MoveWalk = 0x371B; // XYZ one byte past the entity, one more when its flag bit is set
    public const ushort MoveRun = 0x371C;  // same layout as a walk
    public const ushort ActionPoseOpcode = 0x373C; // a cast's end
    public const ushort Despawn = 0x3642;

    /// <summary>
    /// Bound on each coordinate's magnitude. A float at or beyond ten million is treated as a
    /// misaligned read, not a position.
    /// </summary>
    private const float Limit = 10_000_000f;

    // A protocol var32 at b[p], advancing p past it. False when the bytes run out or the value
    // overflows -- enough to end a walk rather than misread one.
    public static bool Var(ReadOnlySpan<byte> b, ref int p, out int n)
    {
        n = 0;
        for (int i = 0; i < 5; i++)
        {
            if (p >= b.Length)
                return false;

            byte c = b[p++];
            // The fifth byte may carry only bits 28-30. Anything above would not fit an Int32 and
            // would vanish silently -- decline rather than misread.
            if (i == 4 && (c & 0xF8) != 0)
                return false;

            // Groups are little-endian: bytes 0x96 0x01 give 0x16 | (1 << 7) = 150.
            n |= (c & 0x7F) << (7 * i);
            if (c < 0x80)
                // Every encoder writes the shortest form, so reject a value that would have fit
                // in fewer groups.
                return n >= 0 && (i == 0 || n >= (1 << (7 * i)));
        }
        return false;
    }

    public static WorldPoint? Point(ReadOnlySpan<byte> b, int p)
    {
        // Needs twelve bytes, three little-endian floats. A negative offset also yields null.
        if (p < 0 || p + 12 > b.Length)
            return null;
        var x = BinaryPrimitives.ReadSingleLittleEndian(b[p..]);
        var y = BinaryPrimitives.ReadSingleLittleEndian(b[(p + 4)..]);
        var z = BinaryPrimitives.ReadSingleLittleEndian(b[(p + 8)..]);
        return float.IsFinite(x) && float.IsFinite(y) && float.IsFinite(z)
               && Math.Abs(x) < Limit && Math.Abs(y) < Limit && Math.Abs(z) < Limit
            ? new WorldPoint(x, y, z)
            : null;
    }

    // A move's movee and position.
    //
    // A stop places the position differently from a walk or a run (see the opcodes above), and a
    // parse at the wrong offset is caught as an out-of-range float. The optional unit field keys on
    // its flag bit.
    public static (int Actor, WorldPoint Point)? Movement(ushort opcode, ReadOnlySpan<byte> b)
    {
        if (opcode is not (MoveStop or MoveWalk or MoveRun))
            return null;

        int p = 0;
        // The check on p keeps the byte after the entity in bounds, since a walk or run reads it
        // as its flag.
        if (!Var(b, ref p, out var entity) || entity <= 0 || p >= b.Length)
            return null;

        int at;
        if (opcode == MoveStop)
        {
            at = p + 2;
        }
        else
        {
            // Only bit 0 counts; other bits of this byte leave the offset unchanged.
            int unit = (b[p] & 0x01) != 0 ? 1 : 0;
            at = p + 1 + unit;
        }

        var point = Point(b, at);
        return point is { } q ? (entity, q) : null;
    }

    // A cast ending: target(var), 03, XYZ, heading, 00 00 or 07 02, flag 01, u64, a trailing var.
    public static (int Actor, WorldPoint Point, float Direction)? ActionPose(ReadOnlySpan<byte> b)
    {
        int p = 0;
        // 29 covers the 03 marker, XYZ (12), heading (4), the three marker bytes, the eight-byte
        // field and a trailing var of at least one byte, so the fixed reads below need no further
        // bounds checks.
        if (!Var(b, ref p, out var target) || target <= 0 || p + 29 > b.Length || b[p++] != 0x03)
            return null;
        if (Point(b, p) is not { } pos)
            return null;
        p += 12;

        var heading = BinaryPrimitives.ReadSingleLittleEndian(b[p..]);
        p += 4;
        if (!float.IsFinite(heading) || heading is < -180 or > 360)
            return null;

        // Either marker pair passes, but the 01 after it is required in both cases.
        if ((b[p] != 0x00 || b[p + 1] != 0x00) && (b[p] != 0x07 || b[p + 1] != 0x02) || b[p + 2] != 0x01)
            return null;
        p += 3;
        var u64 = BinaryPrimitives.ReadUInt64LittleEndian(b[p..]);
        p += 8;
        if (u64 is < 11_000_000 or >= 20_000_000)
            return null;
        // The trailing var must end exactly at the buffer's end; any leftover byte rejects the
        // whole parse.
        if (!Var(b, ref p, out _) || p != b.Length)
            return null;

        return (target, pos, heading);
    }

    // An entity's buff arriving or being updated, and the position it carries. An add names the
    // caster slot, which must be 1; the marker before XYZ is 02 on an update and 00 on an add.
    public static (int Actor, WorldPoint Point)? SelfBuff(ReadOnlySpan<byte> b, bool update)
    {
        int p = 0;
        if (!Var(b, ref p, out var entity) || entity <= 0)
            return null;
        if (!update && (!Var(b, ref p, out var caster) || caster != 1))
            return null;
        if (p >= b.Length)
            return null;

        byte sub = b[p++];
        // The twenty bytes after this var are skipped without being checked.
        if (sub is not 0x11 and not 0x13 || !Var(b, ref p, out _) || p + 20 > b.Length)
            return null;
        p += 20;

        // The entity id repeats here and must match the first one, another guard against a shifted
        // parse.
        if (!Var(b, ref p, out var repeated) || repeated != entity || p >= b.Length)
            return null;
        p++;
        // Sub-type 0x13 carries four extra bytes before the marker.
        if (sub == 0x13)
            p += 4;

        // Exactly thirteen bytes must remain: the marker and twelve bytes of XYZ.
        return p + 13 == b.Length && b[p] == (update ? 0x02 : 0x00) && Point(b, p + 1) is { } at
            ? (entity, at) : null;
    }

    // A removal: entity(var), 00, one more byte.
    public static int? Removal(ReadOnlySpan<byte> b)
    {
        int p = 0;
        // The length test also keeps b[p] in bounds before it is read.
        return Var(b, ref p, out int entity) && entity > 0 && b.Length == p + 2 && b[p] == 0x00 ? entity : null;
    }

    // The payload after a block's leading var and its u16 opcode.
    public static ReadOnlySpan<byte> Body(byte[] data, out ushort opcode)
    {
        opcode = 0;
        int i = 0;
        // Skips the leading var by continuation bits alone, without capping it at five bytes.
        // Empty data or data too short for the opcode returns an empty span with opcode 0.
        while (i < data.Length && (data[i++] & 0b1000_0000) != 0)
        {
        }
        if (i + 2 > data.Length)
            return default;
        // Bytes 1C 37 give 0x371C, a run.
        opcode = (ushort)(data[i] | (data[i + 1] << 8));
        return data.AsSpan(i + 2);
    }
}
