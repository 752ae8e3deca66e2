using AionDpsMeter.Services.Extensions;
using AionDpsMeter.Services.Services.Entity;

namespace AionDpsMeter.Services.PacketProcessing.Processors;

public static class StartupScopeRecords
{
    /// <summary>
    /// Observe startup scopes without rebuilding a session entity table.
    /// A 23 36 00 record resets the startup scope; a 06 38 record carries
    /// a varint pointer that is observed as the new scope.
    /// </summary>
    public static void Apply(byte[] frame, EntityTracker entities)
    {
        var (length, splitIndex) = frame.ReadVarInt(0);
        // Same frame-length check as the identity records, plus three bytes to read the tag.
        if (splitIndex <= 0 || length + splitIndex - 4 != frame.Length || frame.Length < splitIndex + 3) return;
        // The reset is checked first and ends processing.
        if (frame[splitIndex] == 0x23 && frame[splitIndex + 1] == 0x36 && frame[splitIndex + 2] == 0)
        {
            entities.ResetStartupScope();
            return;
        }
        if (frame[splitIndex] != 0x06 || frame[splitIndex + 1] != 0x38) return;
        var (pointer, pointerLength) = frame.ReadVarInt(splitIndex + 2);
        // Six bytes past the pointer are required even though they are not read. Shorter records
        // are ignored.
        if (pointerLength <= 0 || splitIndex + 2 + pointerLength + 6 > frame.Length) return;
        entities.ObserveStartupScope(pointer);
    }
}
