namespace AionDPS.Aion2;

// SKELETON: members compile; parsing and storage come with the tickets issue.
public static class Aion2Tickets
{
    public static bool TryParseList(ReadOnlySpan<byte> frame, out IReadOnlyList<TicketReading> readings) { readings = []; return false; }
    public static bool TryParseUpdate(ReadOnlySpan<byte> frame, out TicketReading reading, out int extra1, out int extra2) { reading = default; extra1 = 0; extra2 = 0; return false; }
    public static bool TryParseMembershipFrame(ReadOnlySpan<byte> frame, out IReadOnlyList<TicketReading> readings) { readings = []; return false; }
    public static bool TryParsePass(ReadOnlySpan<byte> frame, out IReadOnlyList<TicketReading> readings) { readings = []; return false; }
    public static bool TryParseAchievements(ReadOnlySpan<byte> frame, out TicketReading reading) { reading = default; return false; }
    public static bool TryParseMissions(ReadOnlySpan<byte> frame, out TicketReading reading) { reading = default; return false; }
    public static bool TryParseShopCounters(ReadOnlySpan<byte> frame, out TicketReading reading) { reading = default; return false; }
    public static void ReceiveList(IReadOnlyList<TicketReading> readings, DateTime at) { }
    public static void ReceiveUpdate(TicketReading reading, DateTime at) { }
    public static void NoteListedCharacters(string? account, IReadOnlyList<AccountCharacter> characters) { }
    public static void NoteCharacter(string name, int serverId, DateTime at) { }
}
