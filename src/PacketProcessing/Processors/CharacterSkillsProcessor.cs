using System;
using System.Collections.Generic;
using System.IO;
using AionDpsMeter.Services.Models;
using AionDpsMeter.Services.PacketProcessing.Routing;
using AionDpsMeter.Services.PacketProcessing.Shared;
using AionDpsMeter.Services.Services.Session;
using Microsoft.Extensions.Logging;

namespace AionDpsMeter.Services.PacketProcessing.Processors;

/// <summary>
/// Reads the character's skill list, skill bar and skill specializations, together with their single-entry updates,
/// and passes them on to the combat session.
/// </summary>
[PacketOpcode(0x5100)]
[PacketOpcode(0x3900)]
[PacketOpcode(0x5600)]
[PacketOpcode(0x3813)]
[PacketOpcode(0x3907)]
[PacketOpcode(0x5608)]
public sealed class CharacterSkillsProcessor : IOpcodeProcessor
{


    private readonly CombatSessionManager session;


    private readonly ILogger<CharacterSkillsProcessor> logger;


    public CharacterSkillsProcessor(CombatSessionManager sessionManager, ILogger<CharacterSkillsProcessor> logger)
    {
        session = sessionManager;
        this.logger = logger;
    }


    public void Process(Packet packet)
    {
        try
        {
            // The leading varint is read and discarded so the reader sits on the two-byte opcode
            // that picks the branch below.
            PacketReader packetReader = new PacketReader(packet.Data, 0);
            packetReader.ReadVarInt();
            switch (packetReader.ReadU16())
            {
                case 0x5100:
                    session.SetCharacterSkills(ReadSkills(packetReader));
                    break;
                case 0x3813:
                    {
                        CharacterSkill characterSkill = ReadSkillUpdate(packetReader);
                        if (characterSkill != null)
                        {
                            session.UpdateCharacterSkill(characterSkill);
                        }
                        break;
                    }
                case 0x5600:
                    session.SetSkillBar(ReadSkillBar(packetReader));
                    break;
                case 0x3900:
                    session.SetSkillSpecializations(ReadSpecializations(packetReader));
                    break;
                case 0x3907:
                    session.UpdateSkillSpecialization(ReadSpecialization(packetReader));
                    break;
                case 0x5608:
                    {
                        SkillBarSlot skillBarSlot = ReadSkillBarSlotUpdate(packetReader);
                        if (skillBarSlot != null)
                        {
                            session.UpdateSkillBarSlot(skillBarSlot);
                        }
                        break;
                    }
            }
        }
        catch (Exception exception)
        {
            // Any read error drops the whole packet without touching the session.
            logger.LogWarning(exception, "Could not read the character's skills ({Length} bytes).", packet.Data.Length);
        }
    }


    public static IReadOnlyList<CharacterSkill> ReadSkills(PacketReader reader)
    {
        int count = (int)reader.ReadVarInt();
        List<CharacterSkill> result = new List<CharacterSkill>(count);
        for (int i = 0; i < count; i++)
        {
            byte flags = reader.ReadU8();
            int id = (int)reader.ReadU32();
            int level = reader.ReadU8();
            int maxLevel = reader.ReadU8();
            reader.Skip(5);
            if ((flags & 2) != 0)
            {
                reader.ReadVarInt();
            }
            // Flag bit 4 widens the trailing block from 4 to 5 bytes. With flags 0, a record is 16
            // bytes.
            reader.Skip((flags & 4) != 0 ? 5 : 4);
            result.Add(new CharacterSkill(id, level, maxLevel));
        }
        // Every byte must be consumed, because leftover bytes mean the layout was misread. The
        // throw lands in Process, so SetCharacterSkills is never called with a partial list.
        if (reader.Remaining != 0)
        {
            throw new InvalidDataException($"The skill list left {reader.Remaining} bytes unread.");
        }
        return result;
    }


    public static CharacterSkill ReadSkillUpdate(PacketReader reader)
    {
        reader.ReadU8();
        int num = (int)reader.ReadU32();
        reader.ReadU8();
        int num2 = (int)reader.ReadU32();
        int level = reader.ReadU8();
        int maxLevel = reader.ReadU8();
        // The id is sent twice. A mismatch or a non-positive id yields null, which Process skips.
        if (num != num2 || num <= 0)
        {
            return null;
        }
        return new CharacterSkill(num, level, maxLevel);
    }


    public static SkillBarSlot ReadSkillBarSlotUpdate(PacketReader reader)
    {
        // Four u8 fields plus one u32 make 9 bytes, and any other length is rejected.
        if (reader.Remaining != 9)
        {
            return null;
        }
        byte b = reader.ReadU8();
        int emptySlots = reader.ReadU8();
        int num = reader.ReadU8();
        int slot = reader.ReadU8();
        byte b2 = reader.ReadU8();
        int skillId = (int)reader.ReadU32();
        // Only slots 0 to 31 and eight-digit skill ids are accepted.
        if (b != 0 || emptySlots != 0 || num != 0 || b2 != 0 || slot >= 32 || skillId < 10000000 || skillId >= 100000000)
        {
            return null;
        }
        return new SkillBarSlot(slot, skillId, Array.Empty<int>(), 0);
    }


    public static IReadOnlyList<SkillSpecialization> ReadSpecializations(PacketReader reader)
    {
        int count = (int)reader.ReadVarInt();
        List<SkillSpecialization> result = new List<SkillSpecialization>(count);
        for (int i = 0; i < count; i++)
        {
            result.Add(ReadSpecialization(reader));
        }
        return result;
    }


    public static SkillSpecialization ReadSpecialization(PacketReader reader)
    {
        int id = (int)reader.ReadU32();
        int num = reader.ReadU8();
        int[] array = new int[num];
        for (int i = 0; i < num; i++)
        {
            int num2 = reader.ReadU8();
            int num3 = (int)reader.ReadU32();
            if (num2 >= 1 && num2 <= num)
            {
                // Entries are stored by their one-based position. With id 1000 and num3 1030, the
                // stored value is 3. Positions outside 1..num are ignored and leave 0.
                array[num2 - 1] = ((num3 > id) ? ((num3 - id) / 10) : 0);
            }
        }
        return new SkillSpecialization(id, array);
    }


    public static IReadOnlyList<SkillBarSlot> ReadSkillBar(PacketReader reader)
    {
        int num = reader.ReadU8();
        List<SkillBarSlot> result = new List<SkillBarSlot>(num);
        for (int i = 0; i < num; i++)
        {
            byte b = reader.ReadU8();
            int num2 = reader.ReadU8();
            // Slots not typed 1 carry only an icon id and take 25 bytes.
            if (b != 1)
            {
                reader.Skip(9);
                int iconId = (int)reader.ReadU32();
                reader.Skip(10);
                result.Add(new SkillBarSlot(num2, 0, Array.Empty<int>(), iconId));
                continue;
            }
            reader.Skip(13);
            int id = (int)reader.ReadU32();
            int num3 = reader.ReadU8();
            // Above four, the padding in the skip below would go negative.
            if (num3 > 4)
            {
                throw new InvalidDataException($"Skill bar slot {num2} lists {num3} skills.");
            }
            List<int> list = new List<int>(num3);
            for (int j = 0; j < num3; j++)
            {
                int num4 = (int)reader.ReadU32();
                // The first entry is never kept, and zero entries are dropped.
                if (j > 0 && num4 != 0)
                {
                    list.Add(num4);
                }
            }
            // A skill slot always reserves four u32 entries, so unused ones are skipped as
            // padding. With num3 = 1 this skips 6 + 12 = 18 bytes, and every skill slot takes 42
            // bytes in all.
            reader.Skip(6 + 4 * (4 - num3));
            result.Add(new SkillBarSlot(num2, id, list, 0));
        }
        return result;
    }
}
