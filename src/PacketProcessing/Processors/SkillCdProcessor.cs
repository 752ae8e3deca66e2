/*
 * Handles packets routed by opcode 0x3847: after a header it reads a one-byte count and then that
 * many skill entries, each a u32 skill id and a varint cooldown in milliseconds. Each entry is
 * resolved through GameDataProvider and handed to CombatSessionManager as a TimedEvent whose name,
 * icon and id come from the resolved skill.
 */
using AionDpsMeter.Core.Models;
using AionDpsMeter.Core.GameData.Services;
using AionDpsMeter.Services.PacketProcessing.Shared;
using AionDpsMeter.Services.PacketProcessing.Routing;
using AionDpsMeter.Services.Services.Session;
using AionDpsMeter.Services.Services.Timed;

namespace AionDpsMeter.Services.PacketProcessing.Processors;

[PacketOpcode(0x3847)]
class SkillCdProcessor : IOpcodeProcessor
{
    private CombatSessionManager sessionManager;
    private readonly GameDataProvider gameData;

    public SkillCdProcessor(CombatSessionManager sessionManager)
    {
        this.sessionManager = sessionManager;
        gameData = GameDataProvider.Instance;
    }

    public void Process(Packet packet)
    {
        PacketReader r = new(packet.Data, 0);

        // Advances the reader past the header fields; their values are not kept.
        r.ReadVarInt();
        r.ReadU16();

        byte numSkills = r.ReadU8();
        for (int i = 0; i < numSkills; i++)
        {
            ProcessCdSkill(r);
        }
    }

    private void ProcessCdSkill(PacketReader r)
    {
        uint skillId = r.ReadU32();
        uint cooldownMs = r.ReadVarInt();
        Skill? skill = gameData.GetSkillOrDefault((int)skillId);

        TimedEvent cdEvent = new()
        {
            Name = skill.Name,
            IconUrl = skill.Icon ?? string.Empty,
            Id = (uint)skill.Id,
            Duration = TimeSpan.FromMilliseconds(cooldownMs)
        };

        sessionManager.RegisterSkillCdEvent(cdEvent);
    }

}
