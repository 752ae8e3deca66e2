/*
 * Finds target HP records by scanning packet bytes for a marker and a fixed layout, then feeds
 * each reading to the entity tracker; Frame builds a packet holding one record.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using AionDpsMeter.Services.Extensions;
using AionDpsMeter.Services.Services.Entity;

namespace AionDpsMeter.Services.PacketProcessing.Processors;

/// <summary>Reads target HP records embedded in a length-framed packet.</summary>
public static class TargetHealthRecords
{
    public readonly record struct Reading(int Id, long Current);

    public static IEnumerable<Reading> Read(byte[] frame)
    {
        var (declared, declaredBytes) = frame.ReadVarInt(0);
        // The length check rejects any frame whose size disagrees with its prefix; for example, a
        // declared 20 in one prefix byte means exactly 17 bytes.
        if (declaredBytes < 1 || declared + declaredBytes - 4 != frame.Length) yield break;
        foreach (var reading in ReadRegion(frame, declaredBytes)) yield return reading;
    }

    internal static IEnumerable<Reading> ReadRegion(byte[] data, int start = 0)
    {
        for (var i = start; i + 12 < data.Length; i++)
        {
            if (data[i] != 141) continue;
            var (id, idBytes) = data.ReadVarInt(i + 1);
            var discriminator = i + 1 + idBytes;
            // A record is the marker, a varint id in 100..9,999,999, the bytes 2,1,0, a
            // little-endian 32-bit HP up to 100,000,000, then four zero bytes; any mismatch
            // advances the scan by one byte.
            if (idBytes < 1 || id < 100 || id > 9_999_999
                || discriminator + 11 > data.Length
                || data[discriminator] != 2 || data[discriminator + 1] != 1 || data[discriminator + 2] != 0
                || BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(discriminator + 7, 4)) != 0) continue;
            var current = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(discriminator + 3, 4));
            if (current > 100_000_000) continue;
            yield return new Reading(id, current);
            // After a hit, the loop increment lands just past the record's last zero byte.
            i = discriminator + 10;
        }
    }

    internal static byte[] Frame(Reading value)
    {
        var body = new List<byte> { 0, 141 };
        var id = (uint)value.Id;
        while (id >= 0x80) { body.Add((byte)(id | 0x80)); id >>= 7; }
        body.Add((byte)id);
        body.AddRange([2, 1, 0]);
        body.AddRange(BitConverter.GetBytes((uint)value.Current));
        body.AddRange([0, 0, 0, 0]);
        var result = new byte[body.Count + 1];
        // The prefix is the length plus 3, so a one-byte prefix satisfies Read's rule. For
        // example, id 500 takes two varint bytes, giving 16 bytes and a prefix of 19.
        result[0] = (byte)(result.Length + 3);
        body.CopyTo(result, 1);
        return result;
    }

    /// <summary>Applies every HP record found in the frame to the tracked entities.</summary>
    public static void Apply(byte[] frame, EntityTracker entities)
    {
        foreach (var reading in Read(frame))
            entities.UpdateValidatedTargetHealth(reading.Id, reading.Current);
    }
}
