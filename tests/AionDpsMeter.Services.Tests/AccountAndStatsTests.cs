/*
 * Tests byte-level parsing of the account character list, the grouping and formatting of stats,
 * and pet soul progress text. A helper writes one character entry in the layout the parser reads.
 * The entries are joined into frames with a two-byte prefix and trailing zeros. The tests then
 * check which fields come back and which entries are rejected.
 */
using System.Buffers.Binary;
using System.Text;
using AionDPS.Aion2;
using AionDpsMeter.Services.Aion2;
using AionDpsMeter.Services.Models;

namespace AionDpsMeter.Services.Tests;

public class AccountAndStatsTests
{
    /// <summary>
    /// A fixed 64-bit value written into three int64 slots of each record, so the parsed fields can
    /// be compared with it.
    /// </summary>
    private const long Last = 1_760_000_000_000L;

    /// <summary>
    /// Writes a length-prefixed UTF-8 name and then a record. The record holds the class code at 0,
    /// the byte 2 at 4, the level at 6, 3100 at 14 and the legion length at 38, with the legion at
    /// 39. A 32-byte stats block and a 20-byte slot follow. For a four-byte legion and a
    /// three-letter name, that is 1 + 3 + 95 = 99 bytes.
    /// </summary>
    private static byte[] Character(string name, uint classCode, int level, string legion, ushort server)
    {
        var nameBytes = Encoding.UTF8.GetBytes(name);
        var legionBytes = Encoding.UTF8.GetBytes(legion);
        var record = new byte[39 + legionBytes.Length + 32 + 20];
        BinaryPrimitives.WriteUInt32LittleEndian(record, classCode);
        record[4] = 2;
        record[6] = (byte)level;
        BinaryPrimitives.WriteUInt32LittleEndian(record.AsSpan(14), 3100);
        record[38] = (byte)legionBytes.Length;
        legionBytes.CopyTo(record, 39);
        var stats = 39 + legionBytes.Length;
        BinaryPrimitives.WriteInt64LittleEndian(record.AsSpan(stats), Last);
        BinaryPrimitives.WriteInt64LittleEndian(record.AsSpan(stats + 24), Last - 1000);
        var slot = stats + 32;
        BinaryPrimitives.WriteUInt32LittleEndian(record.AsSpan(slot), 4242);
        BinaryPrimitives.WriteUInt16LittleEndian(record.AsSpan(slot + 6), server);
        BinaryPrimitives.WriteInt64LittleEndian(record.AsSpan(slot + 12), Last);
        return [(byte)nameBytes.Length, .. nameBytes, .. record];
    }

    [Fact]
    public void AccountCharacterList_reads_each_record_up_to_the_next_name()
    {
        // Two records follow a two-byte prefix and end in two zero bytes. The second has an empty
        // legion, which the parser gives back as null.
        byte[] frame = [0x26, 0x36, .. Character("Ana", 9, 45, "Alba", 1001), .. Character("Bea", 40, 12, "", 2002), 0, 0];
        var list = AccountCharacterList.Parse(frame);
        Assert.Equal(2, list.Count);
        // Field by field, the parser returns the bytes written at offsets 4, 6 and 14, the two
        // stats int64s, the server id and the slot's 4242.
        Assert.Equal(new AccountCharacter("Ana", 9, 2, 45, 3100, "Alba", Last, Last - 1000, 1001, 4242), list[0]);
        Assert.Equal(("Bea", 40, null, 2002), (list[1].Name, list[1].ClassCode, list[1].Legion, list[1].ServerId));
    }

    [Theory]
    [InlineData(4u, 45)] // (id - 1) / 4 = 0
    [InlineData(41u, 45)] // (id - 1) / 4 = 10
    [InlineData(9u, 0)]
    [InlineData(9u, 201)]
    public void AccountCharacterList_skips_implausible_records(uint classCode, int level) =>
        Assert.Empty(AccountCharacterList.Parse([0, 0, .. Character("Ana", classCode, level, "", 1001)]));

    [Fact]
    public void StatCatalog_groups_in_order_and_formats_percentages()
    {
        // Id 9999 is unknown and lands in Otros. Ids 19 and 31 sort within Ataque, and 1234 for id
        // 44 prints as 12,34 %.
        var groups = StatCatalog.Arrange(new Dictionary<ushort, int> { [9999] = 12, [44] = 1234, [31] = 2000, [19] = 150 });
        Assert.Equal(["Ataque", "Crítico", "Otros"], groups.Select(g => g.Name));
        Assert.Equal([19, 31], groups[0].Lines.Select(l => (int)l.Id));
        Assert.Equal("12,34 %", groups[1].Lines[0].Value);
        Assert.Equal("Otros (id 9999)", groups[2].Lines[0].Name);
    }

    [Fact]
    public void PetState_counts_souls_towards_the_next_level_and_tells_the_progress()
    {
        Assert.Equal("3/5 almas · faltan 2 para conseguirla", PetBoard.ProgressText(new PetState(1, 0, 3, 0)));
        // With 10 registered and 5 unregistered, 15 of the 25 needed are held. Once the
        // unregistered count covers the shortfall, the text asks for registration instead.
        Assert.Equal("10 registradas + 5 sin registrar = 15/25 · faltan 10 para nivel 2", PetBoard.ProgressText(new PetState(1, 1, 10, 5)));
        Assert.Equal("10 registradas + 15 sin registrar: regístralas en la colección del juego para nivel 2",
            PetBoard.ProgressText(new PetState(1, 1, 10, 15)));
        Assert.Equal("Nivel máximo", PetBoard.ProgressText(new PetState(1, 3, 0, 0)));
        // At level 2, 75 souls are enough and 74 are not.
        Assert.True(new PetState(1, 2, 0, 75).NeedsNoMore);
        Assert.False(new PetState(1, 2, 0, 74).NeedsNoMore);
    }
}
