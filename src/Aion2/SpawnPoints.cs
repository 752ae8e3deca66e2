/*
 * Aggregates monster spawn sightings into square cells per map and npc, counting hits per cell and
 * capping the number of cells at MaxCells. Record keeps only sightings with a positive map id,
 * finite coordinates and an npc that drops something. It then increments the count under the lock.
 * It saves right away when a cell is new, or once SaveEvery has passed since the last save;
 * otherwise the change stays dirty until a later save or Flush. Queries turn cells back into
 * centre points, a ranked map list and npc sets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Linq;
using AionDpsMeter.Services.Services.Settings;

namespace AionDpsMeter.Services.Aion2
{
    public sealed record SpawnPoint(int MapId, int NpcId, float X, float Y, int Count);

    public readonly record struct SpawnCell(int MapId, int NpcId, int CellX, int CellY);

    /// <summary>
    /// 맵별 몬스터 스폰 캡처를 셀에 모아 센다. 저장 모양은 (mapId,npcId,cellX,cellY,count)다.
    /// </summary>
    public sealed class SpawnPoints
    {
        /// <summary>
        /// Cells use Floor, so x = 2500 falls in cell 2 and x = -1 in cell -1, not 0.
        /// </summary>
        public const float CellSize = 1000;

        /// <summary>셀 수의 상한.</summary>
        public const int MaxCells = 20_000;

        /// <summary>
        /// Throttles writes for sightings in existing cells.
        /// </summary>
        private static readonly TimeSpan SaveEvery = TimeSpan.FromSeconds(30);

        private readonly PetCatalog catalog;
        private readonly SoulDrops? drops;
        private readonly Dictionary<SpawnCell, int> cells = new();
        private readonly string? file;
        private readonly object gate = new();
        private DateTime lastSave = DateTime.MinValue;
        /// <summary>
        /// Set by each count and cleared by Save; a failed write sets it again so Flush can retry.
        /// </summary>
        private bool dirty;

        /// <summary>셀이 새로 생기면 한 번.</summary>
        public event Action? Changed;

        /// <summary>셀 한 개가 셌다 — <see cref="Changed"/>은 새 셀일 때만, 이것은 셀마다 발화한다.</summary>
        public event Action<SpawnCell>? Counted;

        public SpawnPoints(PetCatalog catalog) : this(catalog, UserDataPaths.GetPath("spawn-points.json")) { }
        public SpawnPoints(PetCatalog catalog, SoulDrops? drops) : this(catalog, UserDataPaths.GetPath("spawn-points.json"), drops) { }

        internal SpawnPoints(PetCatalog catalog, string? file, SoulDrops? drops = null)
        {
            this.catalog = catalog;
            this.drops = drops;
            this.file = file;
            Load();
        }

        /// <summary>디스크를 건드리지 않는 모양 — 단위 테스트용.</summary>
        public static SpawnPoints InMemory(PetCatalog catalog, SoulDrops? drops = null) => new(catalog, null, drops);

        public int Count { get { lock (gate) return cells.Count; } }

        /// <summary>드롭하는 몹의 캡처만 센다. 새 셀이 생기거나 마지막 저장에서 일정 시간이 지났을 때 디스크에 쓴다.</summary>
        public bool Record(int mapId, int npcId, float x, float y, DateTime nowUtc)
        {
            if (mapId <= 0 || !float.IsFinite(x) || !float.IsFinite(y) || !IsDropper(npcId)) return false;
            // Example: x = 1500, y = -200 gives cellX 1, cellY -1.
            var cell = new SpawnCell(mapId, npcId, (int)MathF.Floor(x / CellSize), (int)MathF.Floor(y / CellSize));
            bool isNew;
            lock (gate)
            {
                isNew = !cells.ContainsKey(cell);
                // At the cap, existing cells still keep counting; only new cells are refused.
                if (isNew && cells.Count >= MaxCells) return false;      // 상한을 넘는 새 셀은 담지 않는다
                cells[cell] = cells.GetValueOrDefault(cell) + 1;
                dirty = true;
                // Example: saved at t=0, an existing cell hit at t=10 is not written, one at t=31
                // is, and lastSave becomes 31.
                if (isNew || nowUtc - lastSave >= SaveEvery) { Save(); lastSave = nowUtc; }
            }
            // Both events fire after the lock is released; Counted fires on every hit, Changed
            // only for a new cell.
            Counted?.Invoke(cell);
            if (isNew) Changed?.Invoke();
            return true;
        }

        /// <summary>
        /// An npc counts as a dropper if either source says so; with no drops source only the
        /// catalog decides.
        /// </summary>
        public bool IsDropper(int npcId) => catalog.IsDropper(npcId) || (drops?.IsDropper(npcId) ?? false);

        public IReadOnlyList<SpawnPoint> InMap(int mapId)
        {
            lock (gate)
                return cells.Where(c => c.Key.MapId == mapId)
                    .Select(c => new SpawnPoint(mapId, c.Key.NpcId, (c.Key.CellX + 0.5f) * CellSize, (c.Key.CellY + 0.5f) * CellSize, c.Value))
                    .ToList();
        }

        public IReadOnlyList<int> Maps()
        {
            // Maps ordered by how many cells they hold, most first.
            lock (gate) return cells.Keys.GroupBy(k => k.MapId).OrderByDescending(g => g.Count()).Select(g => g.Key).ToList();
        }

        public IReadOnlySet<int> NpcsIn(int mapId)
        {
            lock (gate) return cells.Keys.Where(k => k.MapId == mapId).Select(k => k.NpcId).ToHashSet();
        }

        public void Flush()
        {
            lock (gate)
            {
                if (dirty) Save();
            }
        }

        private void Save()
        {
            // Cleared before the null-file check, so in-memory instances never stay dirty.
            dirty = false;
            if (file is null) return;
            try
            {
                File.WriteAllText(file, JsonSerializer.Serialize(
                    cells.Select(c => new[] { c.Key.MapId, c.Key.NpcId, c.Key.CellX, c.Key.CellY, c.Value })));
            }
            catch (IOException) { dirty = true; }
        }

        private void Load()
        {
            if (file is null || !File.Exists(file)) return;
            try
            {
                foreach (var c in JsonSerializer.Deserialize<int[][]>(File.ReadAllText(file)) ?? Array.Empty<int[]>())
                    if (c.Length == 5 && cells.Count < MaxCells)
                        cells[new SpawnCell(c[0], c[1], c[2], c[3])] = c[4];
            }
            catch (Exception e) when (e is IOException or JsonException) { cells.Clear(); }
        }
    }
}
