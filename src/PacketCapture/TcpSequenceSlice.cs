namespace AionDpsMeter.Services.PacketCapture;

/// <summary>Half-open TCP sequence geometry: return the bytes at or after the target.</summary>
public static class TcpSequenceSlice
{
    /// <summary>
    /// Wrapping signed subtraction keeps ordering across the 2^32 wrap. For example, sequence 5
    /// against expected 0xFFFFFFFB gives 10.
    /// </summary>
    public static int Distance(uint sequence, uint expected) => unchecked((int)(sequence - expected));
    public static int Skip(uint sequence, int length, uint expected)
    {
        var before = Distance(sequence, expected);
        // Negating as long avoids overflow when the distance is int.MinValue.
        return before < 0 ? (int)Math.Min(length, -(long)before) : 0;
    }
}
