/*
 * Turns a cooldown update packet into timed events. After the opcode header, a single byte gives
 * the entry count, so there are at most 255 entries. Each entry is a u32 skill id followed by a
 * varint cooldown in milliseconds.
 */
namespace AionDpsMeter.Services.PacketProcessing.Processors
{
    using AionDpsMeter.Core.GameData.Services;
    using AionDpsMeter.Services.PacketProcessing.Routing;
    using AionDpsMeter.Services.PacketProcessing.Shared;
    using AionDpsMeter.Services.Services.Session;
    using AionDpsMeter.Services.Services.Timed;

    [PacketOpcode(0x3847)]
    internal class SkillCdUpdateProcessor : IOpcodeProcessor
    {
        private CombatSessionManager sessionManager;
        private readonly GameDataProvider gameData;

        public SkillCdUpdateProcessor(CombatSessionManager sessionManager)
        {
            this.sessionManager = sessionManager;
            this.gameData = GameDataProvider.Instance;
        }

        public void Process(Packet packet)
        {
            var r = new PacketReader(packet.Data);
            r.ReadVarInt();
            r.ReadU16();

            byte entryCount = r.ReadU8();
            for (int i = 0; i < entryCount; i++)
            {
                // Entries are read one after another in packet order from the same reader, so each
                // ProcessEntry call must consume exactly one entry.
                this.ProcessEntry(r);
            }
        }

        private void ProcessEntry(PacketReader r)
        {
            uint skillId = r.ReadU32();
            uint skillCdMs = r.ReadVarInt();

            var skill = this.gameData.GetSkillOrDefault((int)skillId);

            // The skill comes from GetSkillOrDefault and a null icon becomes an empty string; for
            // example, a cooldown of 5000 ms gives a duration of 5 seconds.
            this.sessionManager.RegisterSkillCdUpdateEvent(new TimedEvent
            {
                Name = skill.Name,
                IconUrl = skill.Icon ?? string.Empty,
                Id = (uint)skill.Id,
                Duration = System.TimeSpan.FromMilliseconds(skillCdMs),
            });
        }
    }
}
