/*
 * Runs the pet features against the shipped catalogue. PetBoard builds and filters rows from a
 * PetCollection, and NearbyPets ranks live droppers around the player. SoulTracker and SoulDrops
 * learn from pickups, and SpawnPoints bins sightings into cells. PetCollectionProcessor applies a
 * game frame, and FieldBossMonitor reads boss list frames. The stores come as in-memory or
 * file-backed variants.
 */
using AionDpsMeter.Services.Aion2;
using AionDpsMeter.Services.PacketProcessing.Processors;
using AionDpsMeter.Services.PacketProcessing.Routing;
using Microsoft.Extensions.Logging.Abstractions;

namespace AionDpsMeter.Services.Tests;

// Runs on the shipped assets: pets 1001 Zorro ceniciento (Bestia; mobs 2100101 Zorro salvaje,
// 2100102 Jefe de la manada; souls 1880101/1880102), 1002 Tortuga salobre (Reptil; mob 2100201;
// soul 1880201), 1003 Búho del eco (Ave; no mob; soul 1880301).
public class PetsTests
{
    static readonly PetCatalog Catalog = new();
    static readonly DateTime T0 = new(2025, 3, 1, 12, 0, 0, DateTimeKind.Utc);

    static int[] Ids(IEnumerable<PetRow> rows) => rows.Select(r => r.Pet.Id).ToArray();

    [Fact]
    public void Board_lists_catalogue_and_owned_pets_filters_orders_and_reports_gains()
    {
        var collection = PetCollection.InMemory();
        // The arguments are the active pet, levels by pet, souls by pet and the update time; 9001
        // has a level but no catalogue entry.
        collection.Replace(1001, new() { [1001] = 1, [9001] = 2 }, new() { [1001] = 20, [1002] = 3 }, T0);

        // The set holds npc ids seen on the current map. 2100201 drops the turtle, so only 1002 is
        // SeenHere.
        var rows = PetBoard.Rows(Catalog, collection, new HashSet<int> { 2100201 });

        // Búho, Mascota 9001 (owned, outside the catalogue), Tortuga, Zorro.
        Assert.Equal([1003, 9001, 1002, 1001], Ids(rows));
        // A pet outside the catalogue gets a name built from its id.
        Assert.Equal("Mascota 9001", rows[1].Pet.Name);
        Assert.Equal([1002], Ids(rows.Where(r => r.SeenHere)));
        // Filters applied one at a time: by family, by a flag that keeps 1003 and 1002, by the
        // seen-here flag, and by text. The text matches a dropper's name without regard to case,
        // and a null text acts like an empty one.
        Assert.Equal([1001], Ids(PetBoard.Apply(rows, "Bestia", false, false, false, "")));
        Assert.Equal([1003, 1002], Ids(PetBoard.Apply(rows, "", true, false, false, null!)));
        Assert.Equal([1002], Ids(PetBoard.Apply(rows, "", false, false, true, "")));
        Assert.Equal([1001], Ids(PetBoard.Apply(rows, "", false, false, false, "MANADA")));
        // Missing 2 and 5 with droppers, then 5 and 75 without.
        Assert.Equal([1002, 1001, 1003, 9001], Ids(PetBoard.ClosestToNextLevel(rows)));

        PetState[] before = [new(1001, 1, 20, 0), new(1002, 0, 3, 1), new(9001, 2, 0, 0)];
        PetState[] after = [new(1001, 2, 0, 0), new(1002, 1, 0, 0), new(1003, 0, 0, 2), new(9001, 2, 0, 0)];
        // 30 - 25; 5 - (3 + 1) and unlocked; 2 from nothing; 9001 unchanged.
        Assert.Equal([new(1001, 5, false), new(1002, 1, true), new(1003, 2, false)], PetBoard.Gains(before, after));
        // With no before state there is nothing to compare, so no gains are reported.
        Assert.Empty(PetBoard.Gains([], after));
    }

    [Fact]
    public void NearbyPets_keeps_the_nearest_live_dropper_per_pet_and_skips_pets_that_need_no_more()
    {
        var player = new PlayerFix(100, 100, null, T0);
        LiveMob[] mobs =
        [
            new(1, 2100101, 700, 900, T0),   // Zorro salvaje, 600 by 800 units: 10 m
            new(2, 2100102, 100, 2100, T0),  // Jefe de la manada: 20 m
            new(3, 2100201, 100, 200, T0),   // Tortuga de marisma: 1 m
            new(4, 5555, 100, 101, T0),      // drops nothing
        ];

        // Metres are world units divided by 100: a 600 by 800 offset is 1000 units, so 10 m. Mob 2
        // also drops 1001 but is 20 m away, so only the nearer dropper stays. Mob 4 drops nothing
        // and the owl has no dropper. Results come nearest first.
        var found = NearbyPets.Find(Catalog, new Dictionary<int, PetState>(), player, mobs, null, 3000);

        Assert.Equal([1002, 1001], found.Select(n => n.Pet.Id));
        Assert.Equal([1.0, 10.0], found.Select(n => n.Metres!.Value));
        Assert.Equal("Zorro salvaje", found[1].Monster);
        // The bearing is atan2(800, 600) in degrees, 53.13.
        Assert.Equal(53.13, found[1].Bearing!.Value, 2);
        Assert.True(found[1].Live);

        // With the turtle at level 3 it needs nothing more and is left out.
        var maxed = new Dictionary<int, PetState> { [1002] = new(1002, 3, 0, 0) };
        Assert.Equal([1001], NearbyPets.Find(Catalog, maxed, player, mobs, null, 3000).Select(n => n.Pet.Id));
    }

    [Fact]
    public void SoulTracker_counts_catalogued_souls_newest_first()
    {
        var tracker = SoulTracker.InMemory();

        // Record returns false for an id outside the catalogue and does not count it.
        Assert.True(tracker.Record(1880101, T0));
        Assert.True(tracker.Record(1880201, T0.AddMinutes(1)));
        Assert.True(tracker.Record(1880101, T0.AddMinutes(2)));
        Assert.False(tracker.Record(42, T0));

        // The soul recorded twice has 2 in both count fields and keeps its latest time, which puts
        // it first as the newest.
        Assert.Equal(
            [new(1880101, "Alma de zorro ceniciento", "common", 2, 2, T0.AddMinutes(2)),
             new SoulCount(1880201, "Alma de tortuga salobre", "common", 1, 1, T0.AddMinutes(1))],
            tracker.Snapshot());
        // SessionTotal counts only the three catalogued pickups.
        Assert.Equal(3, tracker.SessionTotal);
    }

    [Fact]
    public void SoulDrops_ties_a_pickup_to_the_one_kill_before_it_and_shows_pairs_seen_twice()
    {
        var drops = SoulDrops.InMemory(Catalog);
        var t = T0;
        // A kill, then a pickup one second later; the next pair starts a minute on, so the windows
        // never overlap.
        void Pair(int npc, int soul)
        {
            drops.NoteKill(npc, t);
            Assert.True(drops.NotePickup(soul, t.AddSeconds(1)));
            t = t.AddMinutes(1);
        }

        Pair(2100201, 1880201);
        // A single pairing is not shown; ForPet lists a pair only once it has been seen twice.
        Assert.Empty(drops.ForPet(Catalog.Get(1002)));
        Pair(2100201, 1880201);
        Pair(2100101, 1880301);
        Pair(2100101, 1880301);

        // Not a soul; 4 s after the kill; two different mobs in the window.
        drops.NoteKill(2100201, t);
        Assert.False(drops.NotePickup(12345, t.AddSeconds(1)));
        Assert.False(drops.NotePickup(1880201, t.AddSeconds(4)));
        drops.NoteKill(2100101, t.AddSeconds(10));
        drops.NoteKill(2100201, t.AddSeconds(11));
        Assert.False(drops.NotePickup(1880201, t.AddSeconds(12)));

        Assert.Equal([new SeenDrop(2100201, "Tortuga de marisma", 2)], drops.ForPet(Catalog.Get(1002)));
        // The catalogue lists 2100101 for the fox; the log taught it drops the owl too.
        Assert.Equal([new SeenDrop(2100101, "Zorro salvaje", 2)], drops.ForPet(Catalog.Get(1003)));
        // PetOf answers from learned pairs: 2100101 yielded the owl twice, while 2100102 was never
        // paired.
        Assert.Equal(1003, drops.PetOf(2100101)?.Id);
        Assert.Null(drops.PetOf(2100102));

        // Seeing 2100101 marks both the fox, from the catalogue, and the owl, from the learned
        // drops.
        var rows = PetBoard.Rows(Catalog, PetCollection.InMemory(), new HashSet<int> { 2100101 }, drops);
        Assert.Equal([1003, 1001], Ids(rows.Where(r => r.SeenHere)));
    }

    [Fact]
    public void SpawnPoints_count_droppers_in_cells_per_map()
    {
        var spawns = SpawnPoints.InMemory(Catalog);

        // Positions fall into 1000-unit cells stored by their centre. x 2500 and 2999 are both
        // cell 2, centre 2500, and y -0.5 and -999 are both cell -1, centre -500, so the two
        // sightings share one point.
        Assert.True(spawns.Record(3001, 2100201, 2500, -0.5f, T0));
        Assert.True(spawns.Record(3001, 2100201, 2999, -999, T0));
        Assert.True(spawns.Record(3001, 2100101, 10, 10, T0));
        Assert.True(spawns.Record(3002, 2100201, 10, 10, T0));
        // Refused: an npc that no pet comes from, map id 0, and a NaN coordinate.
        Assert.False(spawns.Record(3001, 5555, 10, 10, T0));
        Assert.False(spawns.Record(0, 2100201, 10, 10, T0));
        Assert.False(spawns.Record(3001, 2100201, float.NaN, 10, T0));

        Assert.Equal(
            [new(3001, 2100101, 500, 500, 1), new SpawnPoint(3001, 2100201, 2500, -500, 2)],
            spawns.InMap(3001).OrderBy(p => p.NpcId));
    }

    [Fact]
    public void Collection_frame_registers_the_game_values_and_drops_the_picks_they_cover()
    {
        var collection = PetCollection.InMemory();
        for (var i = 0; i < 4; i++) collection.AddPicked(1001);
        for (var i = 0; i < 2; i++) collection.AddPicked(1002);
        var changes = 0;
        collection.Changed += () => changes++;

        // Active 1001; levels {1001: 1}; souls {1001: 2, 1002: 1}.
        var frame = new List<byte> { 0x10, 0x00, 0x90 };
        foreach (var (v, varint) in new[] { (1001, false), (1, true), (1001, false), (1001, false), (1, false),
                     (2, true), (1001, false), (2, false), (1002, false), (1, false) })
            frame.AddRange(varint ? [(byte)v] : BitConverter.GetBytes(v));
        // Process handles the whole frame in one pass and raises Changed once; ReceivedAt is Unix
        // milliseconds and becomes UpdatedAtUtc.
        new PetCollectionProcessor(collection, NullLogger<PetCollectionProcessor>.Instance)
            .Process(new Packet { Data = [.. frame], ReceivedAt = 1_700_000_000_000 });

        Assert.Equal(1, changes);
        Assert.Equal(1001, collection.ActivePetId);
        Assert.Equal(DateTimeOffset.FromUnixTimeMilliseconds(1_700_000_000_000).UtcDateTime, collection.UpdatedAtUtc);
        // 1001 went from 0 to 7 registered, covering its 4 picks; 1002 from 0 to 1, leaving 1.
        Assert.Equal(new PetState(1001, 1, 2, 0), collection.Get(1001));
        Assert.Equal(new PetState(1002, 0, 1, 1), collection.Get(1002));

        // A plan file that cannot be written (a folder stands at its path) keeps the pick in memory.
        var unwritable = new PetCollection(Directory.CreateTempSubdirectory().FullName);
        unwritable.Changed += () => changes++;
        Assert.True(unwritable.AddPicked(1001));
        // AddPicked still returns true and raises Changed, bringing the count to 2, and the pick
        // is held in memory.
        Assert.Equal((2, 1), (changes, unwritable.Get(1001).Picked));
    }

    /// <summary>
    /// A boss list frame: fixed header bytes, the map id as Int32 and the slot count. Each slot
    /// then has an alive byte, the varint of map × 100 + slot, X, Y and four zero bytes for a live
    /// boss, and an Int64 time in ms.
    /// </summary>
    static byte[] BossFrame(int map, params (int Slot, bool Alive, float X, float Y, long Ms)[] slots)
    {
        var b = new List<byte> { 1, 145, 0, 0 };
        b.AddRange(BitConverter.GetBytes(map));
        b.Add((byte)slots.Length);
        foreach (var s in slots)
        {
            b.Add(s.Alive ? (byte)1 : (byte)0);
            var v = (uint)(map * 100 + s.Slot);
            // Seven bits per byte, with the high bit set on every byte but the last; for map 3001,
            // slot 1, the value 300101 takes three bytes.
            for (; v >= 0x80; v >>= 7) b.Add((byte)(v & 0x7F | 0x80));
            b.Add((byte)v);
            if (s.Alive) b.AddRange([.. BitConverter.GetBytes(s.X), .. BitConverter.GetBytes(s.Y), 0, 0, 0, 0]);
            b.AddRange(BitConverter.GetBytes(s.Ms));
        }
        return [.. b];
    }

    [Fact]
    public void FieldBossMonitor_reads_a_list_frame_for_a_known_map_and_learns_the_map_with_id_zero()
    {
        var monitor = new FieldBossMonitor();
        const long respawn = 1_700_000_600_000;

        // Slot 1 is alive and slot 2 is dead with a respawn time; map 3001 is listed in the bosses
        // file.
        Assert.True(monitor.ProcessFrame(BossFrame(3001, (1, true, 1200, -3400, 0), (2, false, 0, 0, respawn)), T0));

        // The dead boss with its respawn time comes first, and both times are in local time.
        Assert.Equal(
            [new(2400102, "Reina de las Avispas", "Bosque de Ceniza", 0, false,
                 DateTimeOffset.FromUnixTimeMilliseconds(respawn).LocalDateTime, T0.ToLocalTime(), false),
             new FieldBossStatus(2400101, "Guardián del Roble", "Bosque de Ceniza", 0, true, null, T0.ToLocalTime(), false)],
            monitor.GetSnapshot(T0.AddMinutes(1)));
        // Sixteen minutes after the frame the status is stale, while one minute after it was not.
        Assert.True(monitor.GetStatus(2400101, T0.AddMinutes(16))!.IsStale);

        // Map 3003 is not in the file: only the id-0 map can take it, and only if the live boss
        // stands within 500 units of where the file puts it.
        Assert.False(monitor.ProcessFrame(BossFrame(3003, (1, true, 0, 0, 0), (2, false, 0, 0, 0)), T0));
        Assert.Null(monitor.MapName(3003));
        Assert.True(monitor.ProcessFrame(BossFrame(3003, (1, true, 5100, 4900, 0), (2, false, 0, 0, 0)), T0));
        Assert.Equal("Cañón del Eco", monitor.MapName(3003));
        Assert.True(monitor.GetStatus(2400301, T0)!.IsAlive);
    }
}
