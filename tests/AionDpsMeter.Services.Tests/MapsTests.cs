/*
 * Checks map geometry and live world state. MapProjection is tested when solved from two anchor
 * pairs and when fitted to bounds. The file also covers GameWorld's grid projection and framing,
 * and MapBackgrounds storing an image and its calibration in memory or on disk. It ends with the
 * WorldPackets byte decoders and WorldTracker's mob and player state. WorldTracker reads its local
 * id, map and clock through functions, so a test moves them by changing a captured variable.
 */
using AionDpsMeter.Services.Aion2;

namespace AionDpsMeter.Services.Tests;

public class MapsTests
{
    static void Near((double X, double Y) expected, (double X, double Y) actual)
    {
        // Compares to six decimal places because the transforms work in floating point.
        Assert.Equal(expected.X, actual.X, 6);
        Assert.Equal(expected.Y, actual.Y, 6);
    }

    [Fact]
    public void FromPairs_solves_the_transform_and_rejects_close_anchors()
    {
        // World (0,0) and (400,0) land on picture (10,10) and (210,10): 200 picture units over 400
        // world units gives scale 0.5, no rotation and offset (10,10). World anchors only 199
        // apart, or picture anchors only 3 apart, give null instead.
        Assert.Equal(new MapProjection(0.5, 0, 10, 10, false), MapProjection.FromPairs((0, 0), (10, 10), (400, 0), (210, 10), false));
        Assert.Null(MapProjection.FromPairs((0, 0), (10, 10), (199, 0), (210, 10), false));
        Assert.Null(MapProjection.FromPairs((0, 0), (10, 10), (400, 0), (13, 10), false));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void FromPairs_hits_both_anchors_and_ToWorld_undoes_ToPicture(bool mirror)
    {
        var p = MapProjection.FromPairs((100, 200), (50, 60), (500, -300), (10, 300), mirror)!.Value;
        Near((50, 60), p.ToPicture(100, 200));
        Near((10, 300), p.ToPicture(500, -300));
        Near((1234, -567), p.ToWorld(p.ToPicture(1234, -567).X, p.ToPicture(1234, -567).Y));
        // Mirrored, it is the plain transform of the world with Y negated.
        var plain = MapProjection.FromPairs((100, 200), (50, 60), (500, -300), (10, 300), false)!.Value;
        var flipped = MapProjection.FromPairs((100, -200), (50, 60), (500, 300), (10, 300), false)!.Value;
        // Chooses the plain or flipped projection to match p, and feeds the flipped one the
        // negated Y.
        Near((mirror ? flipped : plain).ToPicture(1234, mirror ? 567 : -567), p.ToPicture(1234, -567));
    }

    [Fact]
    public void Fit_centres_the_bounds_at_the_smaller_scale()
    {
        // Bounds of 2000 by 1000 fitted into 1000 by 500 come out at scale 0.4. The 800 by 400
        // result is centred with margins of 100 and 50, and the centre (1000,500) lands on
        // (500,250).
        var fit = MapProjection.Fit(0, 0, 2000, 1000, 1000, 500);
        Assert.Equal((0.4, 0.0), (fit.Scale, fit.RotationDegrees));
        Near((500, 250), fit.ToPicture(1000, 500));
        Near((100, 50), fit.ToPicture(0, 0));
        // Zero-size bounds send their single point to the middle of the picture.
        Near((50, 50), MapProjection.Fit(5, 5, 5, 5, 100, 100).ToPicture(5, 5));
    }

    static readonly GameWorld World = new(1, "W", "elyos", 1000, 2000, 4, 2, 500, "w.jpg");

    [Fact]
    public void Projection_puts_the_grid_corners_on_the_image_corners()
    {
        // Spawns arrive with Y already negated, so the grid's low corner is the image's bottom left.
        Near((0, 2000), World.Projection.ToPicture(1000, -2000));
        // Four by two cells of 500 world units span 4000 by 2000 picture units, so the far corner
        // (3000,-3000) lands top right.
        Near((4000, 0), World.Projection.ToPicture(1000 + 4 * 500, -(2000 + 2 * 500)));
    }

    [Fact]
    public void Frame_squares_the_points_within_the_world()
    {
        // Frame returns a square (x, y, side, side). No points give the whole picture. One point
        // gives the 575 minimum centred on it (1712.5 + 287.5 = 2000). Points near the origin
        // start the square at 0. Points spanning the full width give a 4000 square centred
        // vertically, so y reaches -1000.
        Assert.Equal((0, 0, 4000, 2000), World.Frame([]));
        Assert.Equal((1712.5, 712.5, 575, 575), World.Frame([(2000, 1000)]));
        Assert.Equal((0, 0, 575, 575), World.Frame([(0, 0), (100, 100)]));
        Assert.Equal((0, -1000, 4000, 4000), World.Frame([(0, 0), (4000, 2000)]));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void MapBackgrounds_set_calibrate_mirror_and_remove(bool onDisk)
    {
        // A unique temporary folder per run, deleted in finally whether or not the asserts pass.
        var dir = Path.Combine(Path.GetTempPath(), "maps-" + Guid.NewGuid());
        try
        {
            var maps = onDisk ? new MapBackgrounds(dir) : MapBackgrounds.InMemory();
            var changes = 0;
            maps.Changed += () => changes++;

            // Calibrating before any image exists changes nothing and raises no Changed; map id 0
            // is refused outright.
            maps.Calibrate(3, new(0, 0, 10, 10), new(400, 0, 210, 10));
            Assert.Equal((0, (MapBackground?)null), (changes, maps.Get(3)));
            Assert.Throws<ArgumentOutOfRangeException>(() => maps.SetImage(0, [1], 8, 6));

            maps.SetImage(3, [1, 2, 3], 800, 600);
            Assert.Equal((800, 600, (MapProjection?)null), (maps.Get(3)!.Width, maps.Get(3)!.Height, maps.Get(3)!.Projection));
            Assert.Equal([1, 2, 3], maps.ReadImage(3));

            maps.Calibrate(3, new(0, 0, 10, 10), new(400, 0, 210, 10));
            maps.SetMirror(3, true);
            // A fresh MapBackgrounds on the same folder proves that the calibration and the mirror
            // were written to disk.
            var reread = onDisk ? new MapBackgrounds(dir) : maps;
            Assert.Equal(new MapProjection(0.5, 0, 10, 10, true), reread.Get(3)!.Projection);

            // Replacing the image clears the anchors and the mirror flag.
            maps.SetImage(3, [4], 800, 600);
            Assert.Equal((null, false), (maps.Get(3)!.First, maps.Get(3)!.Mirror));

            maps.Remove(3);
            // Five Changed events come from the two images, the calibration, the mirror and the
            // removal; the refused call and the ignored call add none.
            Assert.Equal((5, null, null), (changes, maps.Get(3), maps.ReadImage(3)));

            if (onDisk)
            {
                // A malformed JSON file for a map reads as no background rather than throwing.
                File.WriteAllText(Path.Combine(dir, "4.json"), "{ roto");
                Assert.Null(maps.Get(4));
            }
        }
        finally
        {
            if (Directory.Exists(dir))
                Directory.Delete(dir, true);
        }
    }

    static byte[] Xyz(float x, float y, float z) => [.. BitConverter.GetBytes(x), .. BitConverter.GetBytes(y), .. BitConverter.GetBytes(z)];

    /// <summary>
    /// Varint 150: 0x96 gives the low seven bits, 22, and 0x01 adds 1 × 128.
    /// </summary>
    static readonly byte[] Id150 = [0x96, 0x01];
    static readonly WorldPoint Pt = new(1, -2, 3);

    [Theory]
    [InlineData(new byte[] { 0x96, 0x01 }, 150)]
    [InlineData(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0x07 }, int.MaxValue)]
    [InlineData(new byte[] { 0x80, 0x00 }, null)]
    [InlineData(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0x0F }, null)]
    [InlineData(new byte[] { 0x80 }, null)]
    public void Var_reads_shortest_form_var32s_only(byte[] bytes, int? expected)
    {
        var p = 0;
        // Accepted: 150, and int.MaxValue in five bytes. Refused: zero padded to two bytes, a
        // five-byte value above int.MaxValue, and a cut-off continuation byte.
        Assert.Equal(expected, WorldPackets.Var(bytes, ref p, out var n) ? n : null);
    }

    [Fact]
    public void Body_skips_the_leading_var_and_reads_the_opcode()
    {
        // The leading varint 0x85 0x01 is skipped, the next two bytes give MoveRun, and the rest
        // is the body. A body too short for an opcode comes back empty with opcode 0.
        Assert.Equal([0xAA], WorldPackets.Body([0x85, 0x01, 0x1C, 0x37, 0xAA], out var opcode).ToArray());
        Assert.Equal(WorldPackets.MoveRun, opcode);
        Assert.True(WorldPackets.Body([0x05, 0x1C], out opcode).IsEmpty);
        Assert.Equal(0, opcode);
    }

    [Fact]
    public void Movement_reads_a_stop_walk_or_run_position()
    {
        // Stop, walk and run put two, two and one bytes between the entity id and the position. An
        // unknown opcode, a Y of 1e7 or entity id 0 yield null.
        Assert.Equal((150, Pt), WorldPackets.Movement(WorldPackets.MoveStop, [.. Id150, 0, 0, .. Xyz(1, -2, 3)]));
        Assert.Equal((150, Pt), WorldPackets.Movement(WorldPackets.MoveWalk, [.. Id150, 0x03, 0xFF, .. Xyz(1, -2, 3)]));
        Assert.Equal((150, Pt), WorldPackets.Movement(WorldPackets.MoveRun, [.. Id150, 0x02, .. Xyz(1, -2, 3)]));
        Assert.Null(WorldPackets.Movement(0x1234, [.. Id150, 0x02, .. Xyz(1, -2, 3)]));
        Assert.Null(WorldPackets.Movement(WorldPackets.MoveRun, [.. Id150, 0x02, .. Xyz(1, 1e7f, 3)]));
        Assert.Null(WorldPackets.Movement(WorldPackets.MoveRun, [0x00, 0x02, .. Xyz(1, -2, 3)]));
    }

    /// <summary>
    /// Pose body: entity id, one byte, the position, a heading float, two mode bytes, one byte, an
    /// eight-byte stamp, a final byte, then any trailing bytes.
    /// </summary>
    static byte[] Pose(float heading = 90, byte m1 = 0x07, byte m2 = 0x02, ulong stamp = 12_000_000, params byte[] tail) =>
        [.. Id150, 0x03, .. Xyz(1, -2, 3), .. BitConverter.GetBytes(heading), m1, m2, 0x01, .. BitConverter.GetBytes(stamp), 0x05, .. tail];

    [Fact]
    public void ActionPose_reads_a_cast_end_and_rejects_shifted_layouts()
    {
        // Accepted with the defaults or with both mode bytes zero. Refused with a trailing byte, a
        // mode byte of 0x03, a stamp of 10,000,000 instead of 12,000,000, or a heading of 400.
        Assert.Equal((150, Pt, 90f), WorldPackets.ActionPose(Pose()));
        Assert.Equal((150, Pt, -10f), WorldPackets.ActionPose(Pose(heading: -10, m1: 0, m2: 0)));
        Assert.Null(WorldPackets.ActionPose(Pose(tail: 0x00)));
        Assert.Null(WorldPackets.ActionPose(Pose(m2: 0x03)));
        Assert.Null(WorldPackets.ActionPose(Pose(stamp: 10_000_000)));
        Assert.Null(WorldPackets.ActionPose(Pose(heading: 400)));
    }

    [Fact]
    public void SelfBuff_reads_an_add_or_update_position_and_Removal_an_entity()
    {
        byte[] skip = new byte[20];
        Assert.Equal((150, Pt), WorldPackets.SelfBuff([.. Id150, 0x01, 0x11, 0x00, .. skip, .. Id150, 0xEE, 0x00, .. Xyz(1, -2, 3)], false));
        Assert.Equal((150, Pt), WorldPackets.SelfBuff([.. Id150, 0x13, 0x00, .. skip, .. Id150, 0xEE, 1, 2, 3, 4, 0x02, .. Xyz(1, -2, 3)], true));
        Assert.Null(WorldPackets.SelfBuff([.. Id150, 0x02, 0x11, 0x00, .. skip, .. Id150, 0xEE, 0x00, .. Xyz(1, -2, 3)], false));
        Assert.Null(WorldPackets.SelfBuff([.. Id150, 0x11, 0x00, .. skip, 0x97, 0x01, 0xEE, 0x02, .. Xyz(1, -2, 3)], true));
        Assert.Null(WorldPackets.SelfBuff([.. Id150, 0x11, 0x00, .. skip, .. Id150, 0xEE, 0x00, .. Xyz(1, -2, 3)], true));

        // The id must be followed by 0x00 and one more byte; a nonzero first byte or a missing
        // second byte gives null.
        Assert.Equal(150, WorldPackets.Removal([.. Id150, 0x00, 0x07]));
        Assert.Null(WorldPackets.Removal([.. Id150, 0x01, 0x07]));
        Assert.Null(WorldPackets.Removal([.. Id150, 0x00]));
    }

    [Fact]
    public void WorldTracker_follows_spawns_moves_the_player_and_zone_changes()
    {
        int map = 1, local = 10;
        var clock = new DateTime(2025, 1, 1);
        var world = new WorldTracker(() => local, () => map, () => clock);

        world.Spawned(5, 77, 1, 2);
        var version = world.Version;
        // A zero entity id, a NaN coordinate and a move of an unknown mob all leave Version
        // unchanged.
        world.Spawned(0, 77, 1, 2);
        world.Spawned(6, 77, float.NaN, 2);
        world.Moved(99, 1, 1);
        Assert.Equal(version, world.Version);
        world.Moved(5, 3, 4);
        Assert.Equal(new LiveMob(5, 77, 3, 4, clock), Assert.Single(world.Mobs()));

        // Only the local entity's fix is taken, and the first fix has no heading. A 300-unit step
        // along +Y gives 90 degrees, and a 50-unit step along X updates X but keeps that heading.
        Assert.False(world.PlayerAt(11, 0, 0, 45));
        Assert.True(world.PlayerAt(10, 0, 0, null));
        Assert.Null(world.Player!.Heading);
        world.PlayerAt(10, 0, 300, null);
        Assert.Equal(90f, world.Player!.Heading!.Value, 3);
        world.PlayerAt(10, 50, 300, null);
        Assert.Equal((50f, 90f), (world.Player!.X, world.Player.Heading!.Value));

        world.Removed(5);
        Assert.Empty(world.Mobs());

        world.Spawned(5, 77, 1, 2);
        // A new local entity id drops the player fix but keeps the mobs; only a new map id clears
        // them.
        local = 12;
        Assert.Equal((1, (PlayerFix?)null), (world.MapId, world.Player));
        Assert.Single(world.Mobs());
        map = 2;
        Assert.Equal(2, world.MapId);
        Assert.Empty(world.Mobs());
    }

    [Fact]
    public void WorldTracker_evicts_the_mob_seen_longest_ago()
    {
        var clock = new DateTime(2025, 1, 1);
        // Each clock read advances one second, so every spawn or move is stamped later than the
        // one before.
        var world = new WorldTracker(() => 0, () => 1, () => clock = clock.AddSeconds(1));
        for (var id = 1; id <= WorldTracker.MaxMobs; id++)
            world.Spawned(id, 77, 0, 0);
        // Moving mob 1 and respawning mob 3 refresh their times, so adding 1000 to the full table
        // evicts mob 2, now the oldest.
        world.Moved(1, 5, 5);
        world.Spawned(3, 77, 0, 0);
        world.Spawned(1000, 77, 0, 0);

        var ids = world.Mobs().Select(m => m.EntityId).ToHashSet();
        Assert.Equal(WorldTracker.MaxMobs, ids.Count);
        Assert.DoesNotContain(2, ids);
        Assert.Contains(1000, ids);
    }
}
