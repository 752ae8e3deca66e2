/*
 * Checks LEB128 reading: 0x96 0x01 gives 0x16 + 1 × 128 = 150 in two bytes, and a cut value
 * reports zero bytes used.
 */
using AionDpsMeter.Services.Extensions;

namespace AionDpsMeter.Services.Tests;

public class BinaryExtensionsTests
{
    [Fact]
    public void ReadVarInt_reads_leb128_and_reports_zero_bytes_when_cut()
    {
        Assert.Equal((150, 2), new byte[] { 0x96, 0x01 }.ReadVarInt(0));
        Assert.Equal(0, new byte[] { 0x96 }.ReadVarInt(0).BytesUsed);
    }
}
