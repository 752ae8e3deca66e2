using System.Buffers.Binary;
using System.Text.Json;
using AionDpsMeter.Services.Extensions;
using AionDpsMeter.Services.Services.Settings;

namespace AionDPS.Aion2;

/// <summary>
/// Pass counters per character, read from the account frames and kept in "tickets.json" under
/// UserDataPaths. Each frame is read from its two opcode bytes on, little-endian, and must end
/// exactly where its layout ends; a short or overlong frame or an implausible value reads false.
/// <code>
/// entry    u32 ticket id (1 up), i32 count (0 up), i32 bonus (0 up), i64 time ms (0..EpochMax)  20 bytes
/// list     varint count (1 up), then that many entries     0x610B, 0xE33B, 0xE324
/// reading  one entry                                       0x5683, 0x8D1C, 0x568E
/// update   one entry, then i32 delta and i32 source        0x610C
/// </code>
/// </summary>
public static class Aion2Tickets
{
    private const int EntrySize = 20;
    private const long EpochMax = 2_200_000_000_000L;

    private static readonly object gate = new();
    private static string? file;
    private static Saved? saved;

    public static bool TryParseList(ReadOnlySpan<byte> frame, out IReadOnlyList<TicketReading> readings) => TryReadList(frame, out readings);

    /// <summary>Besides the reading, the frame holds the change it applied and what caused it.</summary>
    public static bool TryParseUpdate(ReadOnlySpan<byte> frame, out TicketReading reading, out int delta, out int source)
    {
        delta = source = 0;
        if (frame.Length != 2 + EntrySize + 8 || !TryReadEntry(frame.Slice(2), out reading))
        {
            reading = default;
            return false;
        }
        delta = BinaryPrimitives.ReadInt32LittleEndian(frame.Slice(2 + EntrySize));
        source = BinaryPrimitives.ReadInt32LittleEndian(frame.Slice(2 + EntrySize + 4));
        return true;
    }

    public static bool TryParseMembershipFrame(ReadOnlySpan<byte> frame, out IReadOnlyList<TicketReading> readings) => TryReadList(frame, out readings);
    public static bool TryParsePass(ReadOnlySpan<byte> frame, out IReadOnlyList<TicketReading> readings) => TryReadList(frame, out readings);
    public static bool TryParseAchievements(ReadOnlySpan<byte> frame, out TicketReading reading) => TryReadOne(frame, out reading);
    public static bool TryParseMissions(ReadOnlySpan<byte> frame, out TicketReading reading) => TryReadOne(frame, out reading);
    public static bool TryParseShopCounters(ReadOnlySpan<byte> frame, out TicketReading reading) => TryReadOne(frame, out reading);

    /// <summary>Every character seen, by player info or the account's character list.</summary>
    public static IReadOnlyList<TicketCharacter> Characters { get { lock (gate) return [.. State.Characters]; } }

    /// <summary>The character of the last player info; null before any.</summary>
    public static TicketCharacter? Current
    {
        get { lock (gate) { int i = Index(State.CurrentName, State.CurrentServerId); return i < 0 ? null : State.Characters[i]; } }
    }

    /// <summary>The list replaces every ticket of the current character.</summary>
    public static void ReceiveList(IReadOnlyList<TicketReading> readings, DateTime at)
    {
        var tickets = new Dictionary<int, TicketValue>();
        foreach (var r in readings) tickets[r.Id] = r.Value;
        ChangeCurrent(c => c with { SavedAt = at, Tickets = tickets });
    }

    public static void ReceiveUpdate(TicketReading reading, DateTime at) =>
        ChangeCurrent(c => c with { SavedAt = at, Tickets = new Dictionary<int, TicketValue>(c.Tickets) { [reading.Id] = reading.Value } });

    /// <summary>Adds or refreshes each listed character, keeping the tickets already saved for it.</summary>
    public static void NoteListedCharacters(string? account, IReadOnlyList<AccountCharacter> characters)
    {
        lock (gate)
        {
            foreach (var c in characters)
            {
                int i = Index(c.Name, c.ServerId);
                var known = i >= 0 ? State.Characters[i] : new TicketCharacter(c.Name, c.ServerId, default, new Dictionary<int, TicketValue>());
                known = known with { Level = c.Level, Account = account ?? known.Account, ClassCode = c.ClassCode, ItemLevel = c.ItemLevel, LastOnlineMs = c.LastOnlineMs, Legion = c.Legion };
                if (i >= 0) State.Characters[i] = known;
                else State.Characters.Add(known);
            }
            Save();
        }
    }

    /// <summary>Makes the character current, adding it with no tickets when it is new.</summary>
    public static void NoteCharacter(string name, int serverId, DateTime at)
    {
        lock (gate)
        {
            if (Index(name, serverId) < 0)
                State.Characters.Add(new TicketCharacter(name, serverId, at, new Dictionary<int, TicketValue>()));
            State.CurrentName = name;
            State.CurrentServerId = serverId;
            Save();
        }
    }

    /// <summary>Points the store at another file, or with null at memory only (for tests).</summary>
    internal static void UseFile(string? path)
    {
        lock (gate) { file = path; saved = Load(path); }
    }

    private static bool TryReadList(ReadOnlySpan<byte> frame, out IReadOnlyList<TicketReading> readings)
    {
        readings = [];
        if (frame.Length < 3) return false;
        var (count, used) = frame.ReadVarInt(2);
        int at = 2 + used;
        if (used == 0 || count < 1 || frame.Length != at + (long)count * EntrySize) return false;
        var list = new List<TicketReading>(count);
        for (; at < frame.Length; at += EntrySize)
        {
            if (!TryReadEntry(frame.Slice(at), out var reading)) return false;
            list.Add(reading);
        }
        readings = list;
        return true;
    }

    private static bool TryReadOne(ReadOnlySpan<byte> frame, out TicketReading reading)
    {
        reading = default;
        return frame.Length == 2 + EntrySize && TryReadEntry(frame.Slice(2), out reading);
    }

    private static bool TryReadEntry(ReadOnlySpan<byte> entry, out TicketReading reading)
    {
        int id = BinaryPrimitives.ReadInt32LittleEndian(entry);
        var value = new TicketValue(
            BinaryPrimitives.ReadInt32LittleEndian(entry.Slice(4)),
            BinaryPrimitives.ReadInt32LittleEndian(entry.Slice(8)),
            BinaryPrimitives.ReadInt64LittleEndian(entry.Slice(12)));
        reading = new TicketReading(id, value);
        return id > 0 && value.Count >= 0 && value.Bonus >= 0 && value.TimeMs is >= 0 and <= EpochMax;
    }

    /// <summary>Readings before any player info belong to no character and are dropped.</summary>
    private static void ChangeCurrent(Func<TicketCharacter, TicketCharacter> change)
    {
        lock (gate)
        {
            int i = Index(State.CurrentName, State.CurrentServerId);
            if (i < 0) return;
            State.Characters[i] = change(State.Characters[i]);
            Save();
        }
    }

    private static int Index(string? name, int serverId) =>
        State.Characters.FindIndex(c => c.Name == name && c.ServerId == serverId);

    // The default file is opened on first use, so a test can point the store elsewhere first.
    private static Saved State => saved ??= Load(file = UserDataPaths.GetPath("tickets.json"));

    private static void Save()
    {
        if (file == null) return;
        // A failed write is dropped; memory stays current and the next change writes again.
        try { File.WriteAllText(file, JsonSerializer.Serialize(saved)); }
        catch (IOException) { }
    }

    private static Saved Load(string? path)
    {
        // A missing, unreadable or malformed file starts with no characters.
        try { return path != null && File.Exists(path)
            ? JsonSerializer.Deserialize<Saved>(File.ReadAllText(path)) ?? new()
            : new(); }
        catch (Exception e) when (e is IOException or JsonException) { return new(); }
    }

    private sealed class Saved
    {
        public List<TicketCharacter> Characters { get; set; } = [];
        public string? CurrentName { get; set; }
        public int CurrentServerId { get; set; }
    }
}
