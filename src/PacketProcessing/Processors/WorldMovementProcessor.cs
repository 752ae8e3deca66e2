/*
 * Passes the world snapshot feed to WorldTracker. WorldPackets.Body splits off the opcode.
 * Despawns become removals, action poses become player positions, and the three movement opcodes
 * become plain moves. Each decoder returns a nullable result, and the tracker is not called when a
 * decoder returns none.
 */
namespace AionDpsMeter.Services.PacketProcessing.Processors
{
    using AionDpsMeter.Services.Aion2;
    using AionDpsMeter.Services.PacketProcessing.Routing;

    /// <summary>
    /// Drives <see cref="WorldTracker"/> with the live world-snapshot feed: removals, action poses
    /// and movement (<see cref="WorldPackets.Movement"/>).
    /// </summary>
    [PacketOpcode(WorldPackets.Despawn)]
    [PacketOpcode(WorldPackets.MoveStop)]
    [PacketOpcode(WorldPackets.MoveWalk)]
    [PacketOpcode(WorldPackets.MoveRun)]
    [PacketOpcode(WorldPackets.ActionPoseOpcode)]
    internal sealed class WorldMovementProcessor : IOpcodeProcessor
    {
        private readonly WorldTracker world;

        public WorldMovementProcessor(WorldTracker world)
        {
            this.world = world;
        }

        public void Process(Packet packet)
        {
            var body = WorldPackets.Body(packet.Data, out var opcode);

            if (opcode == WorldPackets.Despawn)
            {
                var removed = WorldPackets.Removal(body);
                if (removed is { } actor)
                {
                    this.world.Removed(actor);
                }

                return;
            }

            if (opcode == WorldPackets.ActionPoseOpcode)
            {
                var stay = WorldPackets.ActionPose(body);
                if (stay is { } pose)
                {
                    // If PlayerAt does not accept the pose, the actor's point is still recorded as
                    // an ordinary move, without the direction.
                    if (!this.world.PlayerAt(pose.Actor, pose.Point.X, pose.Point.Y, pose.Direction))
                    {
                        this.world.Moved(pose.Actor, pose.Point.X, pose.Point.Y);
                    }
                }

                return;
            }

            // The remaining opcodes (MoveStop, MoveWalk, MoveRun) share one decoder, which is given the opcode.
            var moved = WorldPackets.Movement(opcode, body);
            if (moved is { } position)
            {
                this.world.Moved(position.Actor, position.Point.X, position.Point.Y);
            }
        }
    }
}
