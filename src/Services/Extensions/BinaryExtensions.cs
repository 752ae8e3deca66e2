using System.Buffers.Binary;

namespace AionDpsMeter.Services.Extensions;

/// <summary>
/// Little-endian base-128 varints (LEB128, as WorldPackets.Var and the frame builders write them)
/// and the fixed-width reads the packet parsers need. A varint that runs past the end of the data
/// reads as 0 bytes used.
/// </summary>
public static class BinaryExtensions
{
    public static (int Value, int BytesUsed) ReadVarInt(this byte[] data, int offset) =>
        ((ReadOnlySpan<byte>)data).ReadVarInt(offset);

    public static (int Value, int Offset) ReadVarInt(this byte[] data) => data.ReadVarInt(0);

    public static (int Value, int BytesUsed) ReadVarInt(this ReadOnlySpan<byte> data, int offset)
    {
        var (value, used) = ReadVarInt64(data, offset, 5);
        return ((int)value, used);
    }

    public static (long Value, int BytesUsed) ReadVarInt64(this byte[] data, int offset) =>
        ReadVarInt64(data, offset, 10);

    public static ulong ReadUInt64Le(byte[] data, int offset) =>
        BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(offset, 8));

    private static (long Value, int BytesUsed) ReadVarInt64(ReadOnlySpan<byte> data, int offset, int maxBytes)
    {
        long value = 0;
        for (int i = 0; i < maxBytes; i++)
        {
            if (offset < 0 || offset + i >= data.Length)
                return (0, 0);
            byte b = data[offset + i];
            value |= (long)(b & 0x7F) << (7 * i);
            if (b < 0x80)
                return (value, i + 1);
        }
        return (0, 0);
    }
}
