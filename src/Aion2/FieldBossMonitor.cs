/*
 * Tracks whether each field boss is alive, and its respawn timer, by parsing binary frames into
 * numbered slots and mapping each slot to a boss from a JSON list loaded once when the object is
 * built. ProcessFrame parses a frame and finds the map by its id. If no map has that id, it tries
 * to bind one by matching alive slot positions against maps still at id 0. It then updates the
 * shared per-NPC state dictionary. Every read and write of maps, states and serverId happens under
 * one lock. The Changed, FrameParsed and ServerIdKnown events are raised only after that lock is
 * released. GetStatus and GetSnapshot turn the stored states into display records, with a
 * staleness flag.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Buffers.Binary;
using System.Text;

namespace AionDpsMeter.Services.Aion2;

public sealed class FieldBossMonitor
{
    /// <summary>
    /// A state whose SeenAtUtc is more than 15 minutes older than now gets the last FieldBossStatus
    /// argument set to true.
    /// </summary>
    private static readonly TimeSpan Freshness = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Guards states, serverId and the maps list, including the Id values that LearnMap assigns.
    /// </summary>
    private readonly object gate = new();
    private readonly List<BossMap> maps = LoadMaps();
    private readonly Dictionary<int, BossState> states = [];
    private int serverId;

    public event Action? Changed;
    public event Action<FieldBossFrame>? FrameParsed;
    public event Action<int>? ServerIdKnown;
    public int CurrentServerId { get { lock (gate) return serverId; } }

    public void SetServerId(int value)
    {
        // Zero, negative values and values above 65535 are ignored and leave the current id
        // unchanged.
        if (value is <= 0 or > ushort.MaxValue) return;
        var cleared = false;
        var changed = false;
        lock (gate)
        {
            changed = serverId != value;
            // States are cleared only when an already known id is replaced. Going from 0 to 5
            // keeps seeded states, while going from 5 to 7 wipes them.
            cleared = serverId != 0 && changed;
            if (cleared) states.Clear();
            serverId = value;
        }
        if (cleared) Changed?.Invoke();
        if (changed) ServerIdKnown?.Invoke(value);
    }

    public bool ProcessFrame(ReadOnlySpan<byte> frame, DateTime receivedAtUtc)
    {
        if (!TryParse(frame, out var mapId, out var slots)) return false;
        bool changed = false;
        var readings = new List<FieldBossReading>(slots.Count);
        int server;
        lock (gate)
        {
            server = serverId;
            // A frame whose map cannot be resolved or learned returns false even though its bytes
            // parsed.
            var map = maps.FirstOrDefault(candidate => candidate.Id == mapId) ?? LearnMap(mapId, slots);
            if (map == null) return false;
            var updatedNpcIds = new HashSet<int>();
            // Slot numbers are 1-based positions in the map's boss list, and slots outside that
            // range are skipped.
            foreach (var slot in slots.Where(slot => slot.Number >= 1 && slot.Number <= map.Bosses.Count))
            {
                var npcId = map.Bosses[slot.Number - 1].NpcId;
                updatedNpcIds.Add(npcId);
                readings.Add(new FieldBossReading(npcId, slot.Alive, slot.TimeMs));
                var next = new BossState(slot.Alive, slot.TimeMs, receivedAtUtc);
                // Record equality also compares SeenAtUtc, so a frame with a new receive time
                // counts as a change even when alive and timer are the same.
                if (!states.TryGetValue(npcId, out var current) || current != next) changed = true;
                states[npcId] = next;
            }
            // Bosses of this map that are absent from the frame lose their state. Changed fires
            // only if something was actually removed.
            foreach (var npcId in map.Bosses.Select(boss => boss.NpcId).Where(id => !updatedNpcIds.Contains(id)))
                changed |= states.Remove(npcId);
        }
        if (changed) Changed?.Invoke();
        // FrameParsed fires only when at least one slot matched a boss.
        if (readings.Count > 0) FrameParsed?.Invoke(new FieldBossFrame(mapId, server, receivedAtUtc, readings));
        return true;
    }

    public void Seed(int npcId, bool alive, long timeMs, DateTime seenAtUtc)
    {
        // Overwrites the state whether or not the NPC belongs to a known map, and always raises
        // Changed.
        lock (gate) states[npcId] = new(alive, timeMs, seenAtUtc);
        Changed?.Invoke();
    }

    public bool RecordKill(int npcId, DateTime atUtc)
    {
        int map;
        int server;
        lock (gate)
        {
            // Only maps with a known positive id qualify. The kill is stored as dead with TimeMs
            // 0, meaning no timer.
            var definition = maps.FirstOrDefault(candidate => candidate.Id > 0 && candidate.Bosses.Any(boss => boss.NpcId == npcId));
            if (definition == null) return false;
            map = definition.Id;
            server = serverId;
            states[npcId] = new(false, 0, atUtc);
        }
        Changed?.Invoke();
        FrameParsed?.Invoke(new FieldBossFrame(map, server, atUtc, [new FieldBossReading(npcId, false, 0)]));
        return true;
    }

    public FieldBossStatus? GetStatus(int npcId, DateTime? nowUtc = null)
    {
        (BossMap Map, BossDefinition? Boss) found;
        BossState state;
        DateTime now;
        DateTime seen;
        DateTime? timer;
        lock (gate)
        {
            // The cast to a nullable boss makes FirstOrDefault return a tuple with a null Boss
            // when nothing matches.
            found = maps.SelectMany(map => map.Bosses.Select(boss => (Map: map, Boss: (BossDefinition?)boss)))
                .FirstOrDefault(item => item.Boss!.NpcId == npcId);
            if (found.Boss == null || !states.TryGetValue(npcId, out state)) return null;
            now = nowUtc ?? DateTime.UtcNow;
            // SpecifyKind only relabels the value as UTC; it does not convert it.
            seen = DateTime.SpecifyKind(state.SeenAtUtc, DateTimeKind.Utc);
            // TimeMs holds Unix milliseconds, and 0 yields no timer. The timer is converted to
            // local time.
            timer = state.TimeMs > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(state.TimeMs).LocalDateTime : null;
            return new FieldBossStatus(npcId, found.Boss.NameEs, found.Map.NameEs, serverId, state.Alive, timer, seen.ToLocalTime(), now - seen > Freshness);
        }
    }

    public IReadOnlyList<FieldBossStatus> GetSnapshot(DateTime? nowUtc = null)
    {
        int[] npcIds;
        // Keys are copied under the lock and each GetStatus takes the lock again. A state removed
        // in between comes back null and is filtered out.
        lock (gate) npcIds = [.. states.Keys];
        var now = nowUtc ?? DateTime.UtcNow;
        // Bosses with no timer sort after all timed bosses, using DateTime.MaxValue.
        return npcIds.Select(id => GetStatus(id, now)).Where(status => status != null).Cast<FieldBossStatus>().OrderBy(status => status.RespawnAtLocal ?? DateTime.MaxValue)
            .ThenBy(status => status.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();
    }

    public string? MapName(int mapId)
    {
        // Ids of zero or less return null, so maps still at id 0 are never named here.
        lock (gate) return mapId > 0 ? maps.FirstOrDefault(map => map.Id == mapId)?.NameEs : null;
    }

    public IReadOnlyList<FieldBossDefinition> GetKnownBosses()
    {
        lock (gate) return maps.SelectMany(map => map.Bosses.Select(boss => new FieldBossDefinition(boss.NpcId, boss.NameEs, map.NameEs)))
            .OrderBy(boss => boss.MapName, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(boss => boss.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();
    }

    private BossMap? LearnMap(int mapId, IReadOnlyList<Slot> slots)
    {
        // With no living bosses in the frame there is no position to derive the layout from.
        // Leave the map unknown and relearn on a later frame.
        var alive = slots.Where(slot => slot.Alive).ToList();
        if (alive.Count == 0) return null;
        // A candidate map must still have id 0, have as many bosses as the frame has slots, and
        // place every alive slot within 500 units of its boss on both axes. For example, slot 2 at
        // (1200, 340) matches a boss at (1000, 300).
        var matches = maps.Where(map => map.Id == 0 && map.Bosses.Count == slots.Count &&
            alive.All(slot => slot.Number <= map.Bosses.Count && Math.Abs(map.Bosses[slot.Number - 1].X - slot.X) < 500 &&
                Math.Abs(map.Bosses[slot.Number - 1].Y - slot.Y) < 500)).ToList();
        // With zero or several candidates nothing is bound. A single match is bound for good by
        // setting its Id, so later frames find it directly.
        if (matches.Count != 1) return null;
        matches[0].Id = mapId;
        return matches[0];
    }

    private static List<BossMap> LoadMaps()
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "assets", "aion2", "bosses", "field_bosses.json");
            // Runs from the field initializer. If the file is missing or its JSON is malformed in
            // one of the caught ways, the list is empty and every frame with an unknown map is
            // rejected.
            using var data = JsonDocument.Parse(File.ReadAllText(path));
            return data.RootElement.GetProperty("maps").EnumerateArray().Select(map =>
            {
                var names = ReadName(map.GetProperty("names"));
                var bosses = map.GetProperty("bosses").EnumerateArray().Select(boss => new BossDefinition(boss.GetProperty("npc").GetInt32(),
                    boss.GetProperty("x").GetDouble(), boss.GetProperty("y").GetDouble(), ReadName(boss.GetProperty("names")))).ToList();
                return new BossMap(map.GetProperty("key").GetString() ?? string.Empty, map.GetProperty("id").GetInt32(), names, bosses);
            }).ToList();
        }
        catch (Exception ex) when (ex is IOException or JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return [];
        }
    }

    private static string ReadName(JsonElement names)
    {
        // Prefers the "es" name, falls back to "en", and otherwise returns an empty string.
        if (names.TryGetProperty("es", out var spanish)) return spanish.GetString() ?? string.Empty;
        return names.TryGetProperty("en", out var english) ? english.GetString() ?? string.Empty : string.Empty;
    }

    private static bool TryParse(ReadOnlySpan<byte> frame, out int map, out List<Slot> slots)
    {
        slots = [];
        map = 0;
        // Layout: a fixed 4-byte prefix, then a little-endian uint32 map id at offset 4, a slot
        // count byte at offset 8, and slots starting at offset 9.
        if (frame.Length < 9 || frame[0] != 1 || frame[1] != 145 || frame[2] != 0 || frame[3] != 0) return false;
        map = (int)BinaryPrimitives.ReadUInt32LittleEndian(frame.Slice(4, 4));
        var count = frame[8];
        // The map id must be between 1 and 99999, and the count between 1 and 64.
        if (map is < 1 or > 99999 || count is > 64 or 0) return false;
        var offset = 9;
        for (var i = 0; i < count; i++)
        {
            if (!ReadHeader(frame, offset, map, out var alive, out var number, out var next)) return false;
            double x = 0, y = 0;
            // Alive slots carry 12 extra bytes: x and y as floats, then 4 bytes that are skipped.
            if (alive)
            {
                if (next + 12 > frame.Length) return false;
                x = BitConverter.ToSingle(frame.Slice(next, 4));
                y = BitConverter.ToSingle(frame.Slice(next + 4, 4));
                next += 12;
            }
            var parsed = false;
            // The 8-byte timestamp may start at next or one byte later. A variant is kept only if
            // the value is 0 or in range, and it is followed by a valid header, or, for the last
            // slot, by at most 8 zero bytes.
            for (var variant = 0; variant <= 1 && !parsed; variant++)
            {
                var tick = next + variant;
                if (tick + 8 > frame.Length) break;
                var ms = BinaryPrimitives.ReadInt64LittleEndian(frame.Slice(tick));
                if (ms != 0 && ms is < 1600000000000 or > 2600000000000) continue;
                var nextHeader = tick + 8;
                if (i == count - 1 ? nextHeader > frame.Length || !IsZeroPadding(frame[nextHeader..])
                    : !ReadHeader(frame, nextHeader, map, out _, out _, out _)) continue;
                slots.Add(new Slot(number, alive, x, y, ms));
                offset = nextHeader;
                parsed = true;
            }
            // If neither alignment works, the whole frame is rejected and no slots are returned.
            if (!parsed) return false;
        }
        return true;
    }

    private static bool ReadHeader(ReadOnlySpan<byte> frame, int offset, int map, out bool alive, out int number, out int next)
    {
        alive = false;
        number = 0;
        next = offset;
        // The status byte is 0 for dead and 1 for alive. The uint cast also rejects negative
        // offsets.
        if ((uint)offset >= (uint)frame.Length || frame[offset] > 1) return false;
        alive = frame[offset] == 1;
        var cursor = offset + 1;
        // The field NPC ID is a protobuf varint; decode it fully rather than assuming
        // every ID fits in seven bits.
        long value = 0;
        // Reads at most five varint bytes.
        for (var shift = 0; shift < 35; shift += 7)
        {
            if (cursor >= frame.Length) return false;
            var b = frame[cursor++];
            value |= (long)(b & 0x7f) << shift;
            if ((b & 0x80) != 0) continue;
            // The id encodes map times 100 plus the slot number. For map 123, id 12305 gives slot
            // 5; id 12400 gives 100 and fails.
            var localIndex = value - (map * 100L);
            if (localIndex is < 1 or > 99) return false;
            number = (int)localIndex;
            next = cursor;
            return true;
        }
        return false;
    }

    /// <summary>
    /// An empty tail counts as padding; longer than 8 bytes or any nonzero byte does not.
    /// </summary>
    private static bool IsZeroPadding(ReadOnlySpan<byte> tail) => tail.Length <= 8 && tail.IndexOfAnyExcept((byte)0) < 0;

    private sealed class BossMap(string key, int id, string nameEs, IReadOnlyList<BossDefinition> bosses)
    {
        public string Key { get; } = key;
        /// <summary>
        /// Settable so LearnMap can bind a map that was loaded with id 0.
        /// </summary>
        public int Id { get; set; } = id;
        public string NameEs { get; } = nameEs;
        public IReadOnlyList<BossDefinition> Bosses { get; } = bosses;
    }
    private sealed record BossDefinition(int NpcId, double X, double Y, string NameEs);
    private readonly record struct BossState(bool Alive, long TimeMs, DateTime SeenAtUtc);
    private readonly record struct Slot(int Number, bool Alive, double X, double Y, long TimeMs);
}
