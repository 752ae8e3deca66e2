namespace AionDpsMeter.Services.PacketProcessing.Processors
{
    using System;
    using AionDpsMeter.Core.GameData.Services;
    using AionDpsMeter.Core.Models;
    using AionDpsMeter.Services.PacketProcessing.Routing;
    using AionDpsMeter.Services.PacketProcessing.Shared;
    using AionDpsMeter.Services.Services.Session;

    [PacketOpcode(0x3802)]
    internal class SkillCastProcessor : IOpcodeProcessor
    {
        /// <summary>
        /// Flag bits of the main mask. Each set bit means an optional field is present, so testing
        /// the wrong bit shifts every later read.
        /// </summary>
        private const byte MaskHas01 = 1 << 0;
        private const byte MaskHasUnknown02 = 1 << 1;
        private const byte MaskHasAutoloadCount = 1 << 2;
        private const byte MaskHasAutoloadTime = 1 << 3;
        private const byte MaskHasUnknown10 = 1 << 4;
        private const byte MaskHasCount = 1 << 5;
        private CombatSessionManager sessionManager;
        private readonly GameDataProvider gameData;
        /// <summary>
        /// This bit belongs to the target block's own mask, not to the main mask.
        /// </summary>
        private const byte TargetHasLocation = 1 << 1;

        public SkillCastProcessor(CombatSessionManager sessionManager)
        {
            this.sessionManager = sessionManager;
            this.gameData = GameDataProvider.Instance;
        }

        public void Process(Packet packet)
        {
            var r = new PacketReader(packet.Data);
            r.ReadVarInt();
            r.ReadU16();

            uint instanceId = r.ReadVarInt();

            byte mask = r.ReadU8();
            uint skillId = r.ReadU32();
            r.ReadU8();

            if ((mask & MaskHas01) != 0)
            {
                r.ReadU8();
            }

            // The target block has a variable length, so it must be consumed before the cooldown
            // varint can be found.
            byte targetMask = ReadTargetInfo(r);

            r.ReadVarInt();
            r.ReadU8();

            if ((mask & MaskHasUnknown02) != 0)
            {
                r.ReadVarInt();
            }

            // The cooldown's position depends on every earlier optional field having been read.
            uint cooldownMs = r.ReadVarInt();
            Skill skill = this.gameData.GetSkillOrDefault((int)skillId);

            // NPC casts share this opcode and carry no target location, cooldown or autoload data.
            if (!IsPlayerAction(targetMask, cooldownMs, mask))
            {
                return;
            }

            // A player cast with no cooldown is recorded with a zero Cd, and the trailing optional
            // fields are not read.
            if (cooldownMs < 1)
            {
                this.sessionManager.RegisterSkillCastEvent(new SkillCastEvent
                {
                    Name = skill.Name,
                    IconUrl = skill.Icon,
                    SkillId = skill.Id,
                    EntityId = (int)instanceId,
                    Cd = TimeSpan.Zero,
                });

                return;
            }

            // The trailing optional fields are only consumed; their values are never used, and
            // nothing is read after them.
            if ((mask & MaskHasAutoloadCount) != 0)
            {
                r.ReadU8();
            }

            if ((mask & MaskHasAutoloadTime) != 0)
            {
                r.ReadVarInt();
            }

            if ((mask & MaskHasUnknown10) != 0)
            {
                r.ReadBit();
            }

            if ((mask & MaskHasCount) != 0)
            {
                r.ReadVarInt();
            }

            this.sessionManager.RegisterSkillCastEvent(new SkillCastEvent
            {
                Name = skill.Name,
                IconUrl = skill.Icon,
                SkillId = skill.Id,
                EntityId = (int)instanceId,
                Cd = TimeSpan.FromMilliseconds(cooldownMs),
            });
        }

        /// <summary>
        /// Skill-cast payloads share this opcode for players and NPCs. A cast counts as a player
        /// action when it carries a target location, a cooldown, or an autoload count or time.
        /// </summary>
        internal static bool IsPlayerAction(byte targetMask, long cooldownMilliseconds, byte mask)
        {
            // Example: targetMask 0x00, cooldown 0 and mask 0x04 still count as a player action,
            // through the autoload-count bit.
            return (targetMask & TargetHasLocation) != 0
                || cooldownMilliseconds > 0
                || (mask & (MaskHasAutoloadCount | MaskHasAutoloadTime)) != 0;
        }

        /// <summary>
        /// Reads the target block in place and returns its mask. Bit 0 gates a u32; four bytes
        /// follow; the location bit gates three floats, which are skipped.
        /// </summary>
        private static byte ReadTargetInfo(PacketReader r)
        {
            byte targetMask = r.ReadU8();
            r.ReadVarInt(); // target entity instance id

            if ((targetMask & (1 << 0)) != 0)
            {
                r.ReadU32();
            }

            r.Skip(4); // four unknown bytes

            if ((targetMask & TargetHasLocation) != 0)
            {
                r.Skip(12); // x, y, z floats
            }

            return targetMask;
        }
    }
}
