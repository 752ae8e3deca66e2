/*
 * Counts soul-stone pickups per item id at two levels: an in-memory tally for this session, and
 * totals plus last pickup time that are saved to disk, all under one lock. The soul catalog loaded
 * at construction decides which item ids count at all. Record bumps both tallies, rewrites the
 * whole file and then raises Changed. Snapshot joins the totals with catalog names and session
 * counts. With a null file path nothing is read or written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Linq;
using AionDpsMeter.Services.Services.Settings;

namespace AionDpsMeter.Services.Aion2
{
    /// <summary>
    /// 영혼석 획득을 세션별·누적으로 센다. 누적과 마지막 시각은 파일에 남는다.
    /// </summary>
    public sealed class SoulTracker
    {
        /// <summary>
        /// Catalog keyed by item id; ToDictionary throws on a duplicate id, so the catalog must
        /// list each id once.
        /// </summary>
        private readonly Dictionary<int, SoulInfo> souls;
        /// <summary>
        /// Session counts are never saved, so every new instance starts them at zero.
        /// </summary>
        private readonly Dictionary<int, int> session = new();
        private readonly Saved saved;
        private readonly string? file;
        private readonly object gate = new();

        /// <summary>총량·마지막 시각이 바뀌었음.</summary>
        public event Action? Changed;

        public SoulTracker() : this(LoadCatalog(), UserDataPaths.GetPath("soul-tracker.json")) { }

        internal SoulTracker(IEnumerable<(int Id, string Name, string Grade)> catalog, string? file)
        {
            souls = catalog.ToDictionary(s => s.Id, s => new SoulInfo(s.Id, s.Name, s.Grade));
            this.file = file;
            // A null path, missing file or unreadable JSON all give empty totals rather than an
            // exception.
            saved = Load(file);
        }

        /// <summary>디스크에 기록하지 않는 모양 — 단위 테스트용.</summary>
        public static SoulTracker InMemory() => new(LoadCatalog(), null);

        public bool IsSoul(int itemId) => souls.ContainsKey(itemId);

        /// <summary>하나가 닿았다.</summary>
        public bool Record(int itemId, DateTime atUtc)
        {
            // Checked outside the lock because the catalog is only built in the constructor.
            if (!souls.ContainsKey(itemId)) return false;
            lock (gate)
            {
                session[itemId] = session.GetValueOrDefault(itemId) + 1;
                saved.Totals[itemId] = saved.Totals.GetValueOrDefault(itemId) + 1;
                saved.Last[itemId] = atUtc;
                // Each counted pickup rewrites the full JSON file synchronously while holding the
                // lock.
                Save();
            }
            // Raised after the lock is released, so handlers never run while holding gate.
            Changed?.Invoke();
            return true;
        }

        public IReadOnlyList<SoulCount> Snapshot()
        {
            // Totals for ids missing from the current catalog are skipped; an id with no stored
            // time gets DateTime.MinValue and sorts last.
            lock (gate)
                return saved.Totals.Keys.Where(souls.ContainsKey)
                    .Select(id => new SoulCount(id, souls[id].Name, souls[id].Grade, session.GetValueOrDefault(id), saved.Totals[id],
                                                saved.Last.GetValueOrDefault(id)))
                    .OrderByDescending(s => s.LastAtUtc).ToList();
        }

        public int SessionTotal { get { lock (gate) return session.Values.Sum(); } }

        /// <summary>
        /// Clears session counts too, so the session and saved views stay consistent after a reset.
        /// </summary>
        public void ResetTotals()
        {
            lock (gate)
            {
                saved.Totals.Clear();
                saved.Last.Clear();
                session.Clear();
                Save();
            }
            Changed?.Invoke();
        }

        private void Save()
        {
            if (file is null) return;
            // IO failures are ignored; the counts stay in memory and go out with the next
            // successful save.
            try { File.WriteAllText(file, JsonSerializer.Serialize(saved)); }
            catch (IOException) { }
        }

        private static Saved Load(string? file)
        {
            try
            {
                return file is not null && File.Exists(file)
                    ? JsonSerializer.Deserialize<Saved>(File.ReadAllText(file)) ?? new() : new();
            }
            catch (Exception e) when (e is IOException or JsonException) { return new(); }
        }

        private static IEnumerable<(int Id, string Name, string Grade)> LoadCatalog()
        {
            var path = Path.Combine(AppContext.BaseDirectory, "assets", "aion2", "souls", "souls.json");
            // Without the catalog file no id is a soul, so Record always returns false.
            if (!File.Exists(path)) return Array.Empty<(int, string, string)>();
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            return doc.RootElement.GetProperty("souls").EnumerateArray()
                .Select(s => (s.GetProperty("id").GetInt32(), s.GetProperty("name").GetString() ?? "", s.GetProperty("grade").GetString() ?? "common"))
                .ToList();
        }

        private sealed record SoulInfo(int Id, string Name, string Grade);

        /// <summary>
        /// Serialized as-is to the file, so renaming these properties changes the stored JSON keys.
        /// </summary>
        private sealed class Saved
        {
            public Dictionary<int, int> Totals { get; set; } = new();
            public Dictionary<int, DateTime> Last { get; set; } = new();
        }
    }
}
