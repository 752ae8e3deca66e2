using System.Buffers.Binary;
using AionDpsMeter.Services.PacketProcessing.Shared.Exceptions;

namespace AionDpsMeter.Services.PacketProcessing.Shared;

/// <summary>
/// Reads a frame forward from an offset: varints, little-endian integers and single bits. Reading
/// past the end throws <see cref="PacketParseException"/>.
/// </summary>
public sealed class PacketReader(byte[] data, int offset = 0)
{
    private int position = offset;

    public int Remaining => data.Length - position;

    public uint ReadVarInt()
    {
        uint value = 0;
        for (int i = 0; i < 5; i++)
        {
            byte b = ReadU8();
            value |= (uint)(b & 0x7F) << (7 * i);
            if (b < 0x80)
                return value;
        }
        throw new PacketParseException("Varint demasiado largo", position);
    }

    public byte ReadU8() => Take(1)[0];

    public ushort ReadU16() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));

    public uint ReadU32() => BinaryPrimitives.ReadUInt32LittleEndian(Take(4));

    /// <summary>A one-byte flag field: any non-zero byte is true.</summary>
    public bool ReadBit() => ReadU8() != 0;

    public void Skip(int count) => Take(count);

    private ReadOnlySpan<byte> Take(int count)
    {
        if (count < 0 || position + count > data.Length)
            throw new PacketParseException($"Lectura de {count} bytes fuera del paquete de {data.Length}", position);
        var span = data.AsSpan(position, count);
        position += count;
        return span;
    }
}
