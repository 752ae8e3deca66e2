/*
 * Decodes six skill-related packets and hands each result to the combat session manager. Process
 * discards a leading varint, reads a u16 opcode from the data and dispatches to one of the static
 * readers, which consume the same PacketReader in order. Full lists (skills, skill bar,
 * specializations) go to Set calls, while single-entry packets go to Update calls. The two readers
 * that validate single entries return null so that the packet is dropped. Any exception while
 * reading is caught and logged rather than thrown.
 */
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


    /// <summary>
    /// Receives every decoded list or entry; this class keeps no skill state of its own.
    /// </summary>
    private readonly CombatSessionManager session;


    private readonly ILogger<CharacterSkillsProcessor> logger;


    public CharacterSkillsProcessor(CombatSessionManager sessionManager, ILogger<CharacterSkillsProcessor> logger)
    {
        session = sessionManager;
        this.logger = logger;
    }


    /// <summary>
    /// The opcode is taken from the packet data, not from the routing attributes, and a value
    /// matching none of the cases leaves the session untouched.
    /// </summary>
    public void Process(Packet packet)
    {
        try
        {
            PacketReader packetReader = new PacketReader(packet.Data, 0);
            packetReader.ReadVarInt();
            switch (packetReader.ReadU16())
            {
                case 0x5100:
                    session.SetCharacterSkills(ReadSkills(packetReader));
                    break;
                case 0x3813:
                    {
                        // Null means the two copies of the skill id disagreed or the id was not
                        // positive, so the update is dropped.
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
                    // ReadSpecialization never returns null, so no check is needed here.
                    session.UpdateSkillSpecialization(ReadSpecialization(packetReader));
                    break;
                case 0x5608:
                    {
                        // Null means the 9-byte layout or one of its value ranges did not match.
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
            // Every reader error ends here before that case's session call runs, including the
            // InvalidDataException thrown by ReadSkills and ReadSkillBar.
            logger.LogWarning(exception, "Could not read the character's skills ({Length} bytes).", packet.Data.Length);
        }
    }


    /// <summary>
    /// Each entry has a 12-byte head: flags, u32 id, level, max level and 5 skipped bytes. A varint
    /// follows only when flag bit 2 is set, then 5 trailing bytes when bit 4 is set or 4 otherwise.
    /// With flags 0 an entry takes 16 bytes; with flags 4 it takes 17.
    /// </summary>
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
            reader.Skip((flags & 4) != 0 ? 5 : 4);
            result.Add(new CharacterSkill(id, level, maxLevel));
        }
        // Leftover bytes mean the layout was misread, so the whole list is rejected instead of
        // returned partly.
        if (reader.Remaining != 0)
        {
            throw new InvalidDataException($"The skill list left {reader.Remaining} bytes unread.");
        }
        return result;
    }


    /// <summary>
    /// The id appears twice, each copy preceded by a byte that is read and ignored, and the two
    /// copies must match for the entry to be accepted. How many bytes remain is not checked.
    /// </summary>
    public static CharacterSkill ReadSkillUpdate(PacketReader reader)
    {
        reader.ReadU8();
        int skillId = (int)reader.ReadU32();
        reader.ReadU8();
        int repeatedSkillId = (int)reader.ReadU32();
        int level = reader.ReadU8();
        int maxLevel = reader.ReadU8();
        if (skillId != repeatedSkillId || skillId <= 0)
        {
            return null;
        }
        return new CharacterSkill(skillId, level, maxLevel);
    }


    public static SkillBarSlot ReadSkillBarSlotUpdate(PacketReader reader)
    {
        // Five u8 fields plus one u32 make 9 bytes, and any other length is rejected.
        if (reader.Remaining != 9)
        {
            return null;
        }
        byte firstByte = reader.ReadU8();
        int emptySlots = reader.ReadU8();
        int thirdByte = reader.ReadU8();
        int slot = reader.ReadU8();
        byte fifthByte = reader.ReadU8();
        int skillId = (int)reader.ReadU32();
        // Every byte except the slot must be zero and the slot must be 0 to 31. The skill id must
        // have exactly eight decimal digits, 10000000 to 99999999.
        if (firstByte != 0 || emptySlots != 0 || thirdByte != 0 || fifthByte != 0 || slot >= 32 || skillId < 10000000 || skillId >= 100000000)
        {
            return null;
        }
        // A single-slot update carries no chain, so the chain is empty and the icon id is 0.
        return new SkillBarSlot(slot, skillId, Array.Empty<int>(), 0);
    }


    /// <summary>
    /// Unlike ReadSkills, this does not require the reader to be exhausted afterwards.
    /// </summary>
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


    /// <summary>
    /// A u32 id is followed by a u8 count of (u8 position, u32 variant id) pairs. A duplicate
    /// position overwrites the earlier value, and a variant id not above id stores 0.
    /// </summary>
    public static SkillSpecialization ReadSpecialization(PacketReader reader)
    {
        int id = (int)reader.ReadU32();
        int variantCount = reader.ReadU8();
        int[] variants = new int[variantCount];
        for (int i = 0; i < variantCount; i++)
        {
            int position = reader.ReadU8();
            int variantId = (int)reader.ReadU32();
            if (position >= 1 && position <= variantCount)
            {
                // Entries are stored by their one-based position. With id 1000 and variantId 1030, the
                // stored value is 3. Positions outside 1..variantCount are ignored and leave 0.
                variants[position - 1] = ((variantId > id) ? ((variantId - id) / 10) : 0);
            }
        }
        return new SkillSpecialization(id, variants);
    }


    /// <summary>
    /// The slot count is a u8, so at most 255 slots are read. A slot whose type byte is not 1 takes
    /// 25 bytes and yields only its icon id, with skill id 0.
    /// </summary>
    public static IReadOnlyList<SkillBarSlot> ReadSkillBar(PacketReader reader)
    {
        int slotCount = reader.ReadU8();
        List<SkillBarSlot> result = new List<SkillBarSlot>(slotCount);
        for (int i = 0; i < slotCount; i++)
        {
            byte slotType = reader.ReadU8();
            int slot = reader.ReadU8();
            if (slotType != 1)
            {
                reader.Skip(9);
                int iconId = (int)reader.ReadU32();
                reader.Skip(10);
                result.Add(new SkillBarSlot(slot, 0, Array.Empty<int>(), iconId));
                continue;
            }
            reader.Skip(13);
            int id = (int)reader.ReadU32();
            int skillCount = reader.ReadU8();
            // More than four skills cannot fit the four reserved u32 entries, so the whole bar is
            // rejected.
            if (skillCount > 4)
            {
                throw new InvalidDataException($"Skill bar slot {slot} lists {skillCount} skills.");
            }
            List<int> chain = new List<int>(skillCount);
            for (int j = 0; j < skillCount; j++)
            {
                int chainSkillId = (int)reader.ReadU32();
                // The first u32 is read but never added, and zero entries are dropped, so the
                // chain holds only the later non-zero ids.
                if (j > 0 && chainSkillId != 0)
                {
                    chain.Add(chainSkillId);
                }
            }
            // A skill slot always reserves four u32 entries, so unused ones are skipped as
            // padding. With skillCount = 1 this skips 6 + 12 = 18 bytes, and every skill slot takes 42
            // bytes in all.
            reader.Skip(6 + 4 * (4 - skillCount));
            result.Add(new SkillBarSlot(slot, id, chain, 0));
        }
        return result;
    }
}
