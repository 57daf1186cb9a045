using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Peldelix.Host;

namespace Peldelix.Titles.Fable2;

/// <summary>
/// The host bridge, resolved the one way .NET trusts: the CLR marshals the
/// argument blocks and binds the export. Strings cross as fixed byte blocks;
/// the guest copies within a block's bounds. Every call no-ops to empty when the
/// guest or bridge is down
/// </summary>
public static partial class Fable2Bridge
{
    /// <summary>
    /// The hero's derived state as the host decodes it from the game's own tables.
    /// </summary>
    public static HostBridge.HeroDerived GetHeroDerived()
    {
        // Each read needs both a known ABI version and a running guest. When either is missing,
        // the method returns the type's default without calling the host.
        if (HostBridge.TryGetAbiVersion() is null || !HostBridge.IsGuestUp)
            return default;

        var block = new uint[12];
        var floats = new float[26];
        var strings = new byte[64];
        var title = new byte[64];
        var missions = new int[124];
        var outfit = new uint[32];
        int got;

        try
        {
            got = PeldelixHostGetHeroDerived(block, (uint)block.Length, floats, (uint)floats.Length, strings, (uint)strings.Length, title, (uint)title.Length, missions, (uint)missions.Length, outfit, (uint)outfit.Length);
        }
        catch (EntryPointNotFoundException)
        {
            return default;
        }

        // A zero result means the host filled nothing, so the blocks are not read.
        if (got == 0)
            return default;

        var balance = new float[11];
        // Floats 6 to 16 are the eleven balance values and float 17 is passed on its own. Floats
        // 20 to 25 are darkvision.
        Array.Copy(floats, 6, balance, 0, 11);
        var darkvision = new float[6];
        Array.Copy(floats, 20, darkvision, 0, 6);

        // Word 7 of the block is the outfit count that Trim cuts the outfit words to.
        return new(true, floats[0], floats[1], floats[2], floats[3], floats[4], floats[5],
            (int)block[1], HostBridge.Utf8(strings), balance, floats[17], block[2] != 0, (int)block[5],
            (int)block[6], (int)block[3], HostBridge.Utf8(title), block[9], HostBridge.Trim(outfit, block[7]),
            missions, block[8] != 0, darkvision, block[10], block[11]);
    }

    /// <summary>
    /// Every sale, with its furniture, entity name, and exclusive twin.
    /// </summary>
    public static List<HostBridge.Sale> GetSaleDetails()
    {
        var sales = new List<HostBridge.Sale>();

        if (HostBridge.TryGetAbiVersion() is null || !HostBridge.IsGuestUp)
            return sales;

        var data = new uint[32 * 5];
        uint total;

        try
        {
            total = PeldelixHostGetSales(data, (uint)data.Length);
        }
        catch (EntryPointNotFoundException)
        {
            return sales;
        }

        // A total above the buffer's 32 rows is capped, so a reported 40 yields 32 sales.
        for (uint i = 0; i < total && i < 32; i++)
        {
            uint at = i * 5;
            // Word 4 holds float bits, so it is reinterpreted rather than converted numerically.
            sales.Add(new(data[at], data[at + 1], data[at + 2], (int)data[at + 3], BitConverter.Int32BitsToSingle((int)data[at + 4])));
        }

        return sales;
    }

    /// <summary>
    /// The forfeit state: (SalesDef key, removed) per sale the game tracks.
    /// </summary>
    public static List<(uint Key, bool Removed)> GetSales()
    {
        var sales = new List<(uint Key, bool Removed)>();

        if (HostBridge.TryGetAbiVersion() is null || !HostBridge.IsGuestUp)
            return sales;

        var data = new uint[32 * 5];
        uint total;

        try
        {
            total = PeldelixHostGetSales(data, (uint)data.Length);
        }
        catch (DllNotFoundException)
        {
            return sales;
        }
        catch (EntryPointNotFoundException)
        {
            return sales;
        }

        for (uint i = 0; i < total && i < 32; i++)
        {
            float value = BitConverter.Int32BitsToSingle((int)data[i * 5 + 4]);
            // A value above 1 counts as removed; exactly 1 does not.
            sales.Add((data[i * 5], value > 1f));
        }

        return sales;
    }

    /// <summary>
    /// The logbook orb as the game drew it last: the raw words and the cue.
    /// <c>null</c> before the host, or before the screen opens.
    /// </summary>
    public static LogbookOrbView GetLogbookOrbView()
    {
        if (HostBridge.TryGetAbiVersion() is null || !HostBridge.IsGuestUp)
            return null;

        try
        {
            var words = new int[124];
            var cue = new byte[64];

            if (PeldelixHostGetLogbookOrbView(words, (uint)words.Length, cue, (uint)cue.Length) == 0)
                return null;

            // The cue ends at its first zero byte. Without one, all 64 bytes are decoded.
            int stop = Array.IndexOf(cue, (byte)0);

            // All 124 words are handed over as the host left them.
            return new(words, Encoding.UTF8.GetString(cue, 0, stop < 0 ? cue.Length : stop));
        }
        catch (DllNotFoundException)
        {
            return null;
        }
        catch (EntryPointNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    /// Every fast travel destination with the region its name belongs to, in the
    /// game's own record order.
    /// </summary>
    public static List<(uint Record, uint Region)> GetFastTravelRegions()
    {
        var rows = new List<(uint Record, uint Region)>();

        if (HostBridge.TryGetAbiVersion() is null || !HostBridge.IsGuestUp)
            return rows;

        var data = new uint[64 * 2];
        uint total;

        try
        {
            total = PeldelixHostGetFastTravelRegions(data, (uint)data.Length);
        }
        catch (DllNotFoundException)
        {
            return rows;
        }
        catch (EntryPointNotFoundException)
        {
            return rows;
        }

        // Rows are record and region pairs, capped at 64.
        for (uint i = 0; i < total && i < 64; i++)
            rows.Add((data[i * 2], data[i * 2 + 1]));

        return rows;
    }

    /// <summary>
    /// Whether the game itself replaced the quest trail - its multi select took
    /// over - so our own journey should stand down.
    /// </summary>
    public static bool QuestTrailOverridden()
    {
        if (HostBridge.TryGetAbiVersion() is null || !HostBridge.IsGuestUp)
            return false;

        try
        {
            return PeldelixHostGetQuestTrailOverride() != 0;
        }
        catch (EntryPointNotFoundException)
        {
            return false;
        }
    }

    /// <summary>
    /// Arms the object a triggered travel lands on, read from the object
    /// record's destinations, so arriving selects the quest goal.
    /// </summary>
    public static void SetQuestTravel(uint record)
    {
        // Only the ABI version gates this setter; the call goes ahead even when the guest is not
        // up.
        if (HostBridge.TryGetAbiVersion() is null)
            return;

        try
        {
            PeldelixHostSetQuestTravel(record);
        }
        catch (EntryPointNotFoundException)
        {
        }
    }

    /// <summary>
    /// The pending travel request: armed flag, the destination's object record,
    /// and its five text fields.
    /// </summary>
    public static QuestJourney GetQuestTravel()
    {
        if (HostBridge.TryGetAbiVersion() is null || !HostBridge.IsGuestUp)
            return default;

        var values = new byte[64];

        try
        {
            var li = new byte[64];
            var hr = new byte[64];
            var diff = new byte[64];
            var worn = new byte[64];
            uint armed = PeldelixHostGetQuestTravel(out uint record, values, (uint)values.Length, li, (uint)li.Length,
                hr, (uint)hr.Length, diff, (uint)diff.Length, worn, (uint)worn.Length);

            return new(armed != 0, record, HostBridge.Utf8(values), HostBridge.Utf8(li), HostBridge.Utf8(hr), HostBridge.Utf8(diff), HostBridge.Utf8(worn));
        }
        catch (EntryPointNotFoundException)
        {
            return default;
        }
    }

    /// <summary>
    /// A quest's remaining checklist: the step names as the host lists them.
    /// Empty before the host or for an unknown record.
    /// </summary>
    public static List<string> GetQuestTasks(uint recordId)
    {
        var steps = new List<string>();

        // Record 0 returns empty without calling the host.
        if (HostBridge.TryGetAbiVersion() is null || !HostBridge.IsGuestUp || recordId == 0)
            return steps;

        var buf = new byte[2048];

        try
        {
            if (PeldelixHostGetQuestTasks(recordId, buf, (uint)buf.Length) == 0)
                return steps;
        }
        catch (EntryPointNotFoundException)
        {
            return steps;
        }

        // Steps are tab-separated and empty segments are dropped, so "a\t\tb" yields two steps.
        foreach (string line in HostBridge.Utf8(buf).Split('\t'))
            if (line.Length > 0)
                steps.Add(line);

        return steps;
    }

    /// <summary>
    /// The workbench's furniture state, with its slot levels as the host reads them.
    /// </summary>
    public static HostBridge.Furniture GetFurniture()
    {
        if (HostBridge.TryGetAbiVersion() is null || !HostBridge.IsGuestUp)
            return default;

        // This buffer is cached in a static field and reused, so each call overwrites the last.
        // The values are copied into the result before returning.
        var data = _furnitureWords ??= new uint[15];

        try
        {
            if (PeldelixHostGetFurniture(data, (uint)data.Length) == 0)
                return default;
        }
        catch (EntryPointNotFoundException)
        {
            return default;
        }

        // The level count comes from word 5 and is capped at 8, because levels occupy words 7 to
        // 14 of the 15-word buffer (7 + 8 = 15).
        int levelCount = (int)Math.Min(data[5], 8);
        var slotLevels = new int[levelCount];

        for (int i = 0; i < levelCount; i++)
            slotLevels[i] = (int)data[7 + i];

        return new(true, data[1] != 0, (int)data[2], (int)data[3], (int)data[4],
            slotLevels, BitConverter.Int32BitsToSingle((int)data[6]));
    }

    /// <summary>
    /// A quest's step flags as the host reports them. Empty before the host or
    /// for an unknown record.
    /// </summary>
    public static bool[] GetQuestTaskStates(uint recordId)
    {
        if (HostBridge.TryGetAbiVersion() is null || !HostBridge.IsGuestUp || recordId == 0)
            return Array.Empty<bool>();

        var buf = new byte[128];
        uint total;

        try
        {
            total = PeldelixHostGetQuestTaskStates(recordId, buf, (uint)buf.Length);
        }
        catch (EntryPointNotFoundException)
        {
            return Array.Empty<bool>();
        }

        // The reported count is capped at the 128 flag bytes the buffer holds.
        var states = new bool[(int)Math.Min(total, (uint)buf.Length)];

        for (int i = 0; i < states.Length; i++)
            states[i] = buf[i] != 0;

        return states;
    }

    /// <summary>
    /// Dye state by customisable slot id, this save's: colour-owned bits ownership, equipped.
    /// </summary>
    public static Dictionary<uint, DyeState> GetDyeStates()
    {
        var rows = new Dictionary<uint, DyeState>();
        uint total;

        if (HostBridge.TryGetAbiVersion() is null || !HostBridge.IsGuestUp)
            return rows;

        try
        {
            total = PeldelixHostGetDyeStates(_dyeStateWords, (uint)_dyeStateWords.Length);
        }
        catch (EntryPointNotFoundException)
        {
            return rows;
        }

        // Rows are three words: a value, the slot id and bit flags. The loop stops at the first
        // row that would run past the buffer.
        for (uint i = 0; i < total && i * 3 + 2 < _dyeStateWords.Length; i++)
        {
            uint word = _dyeStateWords[i * 3 + 2];

            // TryAdd keeps the first row for a slot id that appears twice. Flag bits 0, 1 and 2
            // fill the first three fields in order, and word 0 fills the last.
            rows.TryAdd(_dyeStateWords[i * 3 + 1], new((word & 1u) != 0, (word & 2u) != 0, (word & 4u) != 0, _dyeStateWords[i * 3]));
        }

        return rows;
    }

    /// <summary>
    /// The item's set of record augments as (augment record, owned 0/1) pairs in
    /// the game's own per-item order - the siblings when the id is one of them -
    /// or null when the host doesn't carry the item. An empty array means a
    /// carried item the game expects no augment on.
    /// </summary>
    public static (uint Record, uint Owned)[] GetItemAugments(uint recordId)
    {
        if (HostBridge.TryGetAbiVersion() is null || !HostBridge.IsGuestUp || recordId == 0)
            return null;

        var data = new uint[16 * 2];
        uint total;

        try
        {
            total = PeldelixHostGetItemAugments(recordId, data, (uint)data.Length);
        }
        catch (DllNotFoundException)
        {
            return null;
        }
        catch (EntryPointNotFoundException)
        {
            return null;
        }

        // uint.MaxValue means the host does not carry the item, which gives null. A total of 0
        // gives an empty array, which is a different answer.
        if (total == uint.MaxValue)
            return null;

        // At most 16 pairs are read, however many the host reports.
        var rows = new (uint Record, uint Owned)[Math.Min(total, 16)];

        for (int i = 0; i < rows.Length; i++)
            rows[i] = (data[i * 2], data[i * 2 + 1]);

        return rows;
    }

    /// <summary>
    /// The hero's carried inventory, in the host's slot order.
    /// </summary>
    public static List<InventoryRecord> GetHeroInventory()
    {
        var rows = new List<InventoryRecord>();
        uint total;

        if (HostBridge.TryGetAbiVersion() is null || !HostBridge.IsGuestUp)
            return rows;

        try
        {
            total = PeldelixHostGetHeroInventoryItems(null, 0);
        }
        catch (EntryPointNotFoundException)
        {
            return rows;
        }

        if (total == 0)
            return rows;

        // The buffer is sized in two passes. The first call asks for the count only, then the
        // buffer gets 32 spare rows in case the inventory grows in between. For example, a total
        // of 10 gives 42 rows of five words, 210 words in all. The second count is clamped to the
        // rows that fit.
        var data = new uint[(total + 32) * 5];
        int count = (int)Math.Min(PeldelixHostGetHeroInventoryItems(data, (uint)data.Length), (uint)(data.Length / 5));

        for (int i = 0; i < count; i++)
        {
            int at = i * 5;

            rows.Add(new(data[at], (int)data[at + 1], (int)data[at + 2], data[at + 3] != 0, data[at + 4]));
        }

        return rows;
    }

    /// <summary>
    /// The dyes on the slots the entity wears, two per slot when set.
    /// </summary>
    public static List<WornDye> GetEntityWornDyes(uint entity)
    {
        // Bits 16–23, 8–15 and 0–7 of the colour word become three bytes; the top byte is dropped.
        // For example, 0x00FF8040 gives 255, 128 and 64. The brightness word is reinterpreted as
        // float bits.
        static SlotDye Slot(uint colour, uint brightness)
        {
            return new((byte)(colour >> 16), (byte)(colour >> 8), (byte)colour,
                BitConverter.UInt32BitsToSingle(brightness));
        }

        var rows = new List<WornDye>();

        if (entity == 0 || HostBridge.TryGetAbiVersion() is null || !HostBridge.IsGuestUp)
            return rows;

        var data = new uint[32 * 6];
        uint total;

        try
        {
            total = PeldelixHostGetEntityWornDyes(entity, data, (uint)data.Length);
        }
        catch (EntryPointNotFoundException)
        {
            return rows;
        }

        // Rows are six words and the buffer holds at most 32 rows, whatever total the host
        // reports.
        for (int i = 0; i < total && (i + 1) * 6 <= data.Length; i++)
        {
            int at = i * 6;
            uint flag = data[at + 1];

            // Flag bit 0 fills the first dye from words 2–3 and bit 1 the second from words 4–5. A
            // clear bit gives null.
            rows.Add(new(data[at],
                (flag & 1) != 0 ? Slot(data[at + 2], data[at + 3]) : null,
                (flag & 2) != 0 ? Slot(data[at + 4], data[at + 5]) : null));
        }

        return rows;
    }

    /// <summary>
    /// The entity's scars as three-word rows: two ids and a flag.
    /// </summary>
    public static List<Scar> GetEntityScars(uint entity)
    {
        var rows = new List<Scar>();

        if (entity == 0 || HostBridge.TryGetAbiVersion() is null || !HostBridge.IsGuestUp)
            return rows;

        var data = new uint[64 * 3];
        uint total;

        try
        {
            total = PeldelixHostGetEntityScars(entity, data, (uint)data.Length);
        }
        catch (EntryPointNotFoundException)
        {
            return rows;
        }

        // Rows are three words, at most 64 of them.
        for (int i = 0; i < total && (i + 1) * 3 <= data.Length; i++)
            rows.Add(new(data[i * 3], data[i * 3 + 1], data[i * 3 + 2] != 0));

        return rows;
    }

    /// <summary>
    /// An entity's sex: <c>true</c> female, <c>false</c> male,
    /// <c>null</c> when the host reports neither.
    /// </summary>
    public static bool? GetEntityFemale(uint entity)
    {
        if (entity == 0 || HostBridge.TryGetAbiVersion() is null || !HostBridge.IsGuestUp)
            return null;

        try
        {
            // Only 1 and 2 are recognised. Any other value, 0 included, gives null.
            return PeldelixHostGetEntityGender(entity) switch
            {
                1 => true,
                2 => false,
                _ => null
            };
        }
        catch (EntryPointNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    /// A player's inventory, each entry with a second flag the host sets per slot.
    /// </summary>
    public static List<(InventoryRecord Record, bool Colony)> GetPlayerInventory(int player)
    {
        var rows = new List<(InventoryRecord, bool)>();
        uint total;

        // Only players 1 and 2 are accepted; any other number returns empty without calling the
        // host.
        if (player != 1 && player != 2)
            return rows;

        if (HostBridge.TryGetAbiVersion() is null || !HostBridge.IsGuestUp)
            return rows;

        try
        {
            total = PeldelixHostGetPlayerInventory(player, null, 0);
        }
        catch (EntryPointNotFoundException)
        {
            return rows;
        }

        if (total == 0)
            return rows;

        // This uses the same two-pass sizing with four-word rows. Bit 0 of word 3 goes to the
        // record's flag and bit 1 to Colony. The record's fifth field is always 0 here.
        var data = new uint[(total + 32) * 4];
        int count = (int)Math.Min(PeldelixHostGetPlayerInventory(player, data, (uint)data.Length), (uint)(data.Length / 4));

        for (int i = 0; i < count; i++)
        {
            int at = i * 4;

            rows.Add((new(data[at], (int)data[at + 1], (int)data[at + 2], (data[at + 3] & 1u) != 0, 0), (data[at + 3] & 2u) != 0));
        }

        return rows;
    }

    /// <summary>
    /// The shop's settings, its price block, a count, and four names.
    /// </summary>
    public static ShopFront GetShopFront()
    {
        static float F(uint bits) => BitConverter.Int32BitsToSingle((int)bits);

        if (HostBridge.TryGetAbiVersion() is null || !HostBridge.IsGuestUp)
            return default;

        var data = _shopFrontWords ??= new uint[11];
        var strings = _shopFrontText ??= new byte[512];
        // The text buffer is cached and reused, so it is cleared first. The name split below
        // relies on zero bytes, and without the clear a shorter name would keep trailing bytes
        // from the previous call.
        Array.Clear(strings);

        try
        {
            if (PeldelixHostGetShopFront(data, (uint)data.Length, strings, (uint)strings.Length) == 0)
                return default;
        }
        catch (EntryPointNotFoundException)
        {
            return default;
        }

        var names = new string[4];
        int at = 0;

        // The names are zero-separated. Once the position reaches the end, IndexOf returns -1 and
        // each remaining name comes out empty.
        for (int i = 0; i < 4; i++)
        {
            int zero = Array.IndexOf(strings, (byte)0, at);

            if (zero < 0)
                zero = strings.Length;

            names[i] = Encoding.UTF8.GetString(strings, at, zero - at);
            at = Math.Min(zero + 1, strings.Length);
        }

        uint flags = data[1];

        // Flag bits 0 to 4 become five flags. Words 2 to 9 are float bits and word 10 is the
        // count.
        return new(true, (flags & 1) != 0, (flags & 2) != 0, (flags & 4) != 0, (flags & 8) != 0,
            (flags & 16) != 0, F(data[2]), F(data[3]), F(data[4]), F(data[5]), F(data[6]), F(data[7]), F(data[8]), F(data[9]),
            (int)data[10], names[0], names[1], names[2], names[3]);
    }

    /// <summary>
    /// Hands the host the ticket the shop price reading follows, selling or buying.
    /// </summary>
    public static void SetShopPrice(uint ticket, bool sell)
    {
        if (HostBridge.TryGetAbiVersion() is null)
            return;

        try
        {
            // Only the ABI version gates this setter, as with SetQuestTravel.
            PeldelixHostSetShopPrice(ticket, sell ? 1u : 0);
        }
        catch (EntryPointNotFoundException)
        {
        }
    }

    /// <summary>
    /// Returns the host's price state with a zero ok word as not live. The out values are passed on
    /// as received.
    /// </summary>
    public static ShopPrice GetShopPrice()
    {
        if (HostBridge.TryGetAbiVersion() is null || !HostBridge.IsGuestUp)
            return default;

        try
        {
            uint ok = PeldelixHostGetShopPrice(out uint objectId, out int sprite, out uint sell);

            return new(ok != 0, objectId, sprite, sell);
        }
        catch (EntryPointNotFoundException)
        {
            return default;
        }
    }

    /// <summary>
    /// One family entry's decoded details: up to twelve text fields.
    /// </summary>
    public static FamilyDetails GetFamilyDetails(uint index)
    {
        if (HostBridge.TryGetAbiVersion() is null || !HostBridge.IsGuestUp)
            return default;

        byte[] block = new byte[12 * 192];
        uint found;

        try
        {
            // The field width and count are passed as literals and must match the 12 × 192 block.
            found = PeldelixHostGetFamilyDetails(index, block, 192, 12);
        }
        catch (DllNotFoundException)
        {
            return default;
        }
        catch (EntryPointNotFoundException)
        {
            return default;
        }

        if (found == 0)
            return default;

        string Field(int at)
        {
            // Fields at or past the found count come back empty, so a found count of 3 leaves
            // fields 3 to 11 empty.
            if (at >= found)
                return string.Empty;

            int from = at * 192;
            // A field with no zero byte inside its 192 bytes is decoded whole.
            int zero = Array.IndexOf(block, (byte)0, from, 192);
            int len = (zero < 0 ? from + 192 : zero) - from;

            return len <= 0 ? string.Empty : Encoding.UTF8.GetString(block, from, len);
        }

        return new(true, Field(0), Field(1), Field(2), Field(3),
            Field(4), Field(5), Field(6), Field(7), Field(8), Field(9), Field(10), Field(11));
    }

    /// <summary>
    /// The hero's family: the names the host decodes, in its order.
    /// </summary>
    public static List<string> GetFamily()
    {
        var names = new List<string>();

        if (HostBridge.TryGetAbiVersion() is null || !HostBridge.IsGuestUp)
            return names;

        const int width = 64;
        const int slots = 32;
        var data = new byte[slots * width];
        uint total;

        try
        {
            total = PeldelixHostGetFamily(data, width, slots);
        }
        catch (DllNotFoundException)
        {
            return names;
        }
        catch (EntryPointNotFoundException)
        {
            return names;
        }

        for (uint i = 0; i < total && i < slots; i++)
        {
            int at = (int)i * width;
            int zero = Array.IndexOf(data, (byte)0, at, width);
            int len = (zero < 0 ? at + width : zero) - at;

            // Empty slots are skipped, so a name's list index can differ from its host slot.
            if (len > 0)
                names.Add(Encoding.UTF8.GetString(data, at, len));
        }

        return names;
    }

    /// <summary>
    /// The quest jobs' state, up to 256 entries of nine words each: id, flags,
    /// counts and a progress value.
    /// </summary>
    public static List<QuestEntry> GetQuestLog()
    {
        var quests = new List<QuestEntry>();
        GetQuestLog(quests);
        return quests;
    }

    /// <summary>
    /// The quest jobs' state as <see cref="GetQuestLog()"/>, refilling the caller's
    /// <paramref name="quests"/> list in place rather than minting one fresh per
    /// call.
    /// </summary>
    public static void GetQuestLog(List<QuestEntry> quests)
    {
        // The list is cleared before the guard, so on any early return the caller sees an empty
        // list rather than the previous call's entries.
        quests.Clear();

        if (HostBridge.TryGetAbiVersion() is null || !HostBridge.IsGuestUp)
            return;

        // This is a cached buffer of 256 rows at nine words each, 2304 words, overwritten on every
        // call.
        var row = _questWords ??= new uint[9 * 256];
        uint total;

        try
        {
            total = PeldelixHostGetQuestLog(row, (uint)row.Length);
        }
        catch (DllNotFoundException)
        {
            return;
        }
        catch (EntryPointNotFoundException)
        {
            return;
        }

        for (uint i = 0; i < total && i < 256; i++)
        {
            // Each row holds id, flags (seven bits), four counts, a progress float stored as raw
            // bits in word 6, a count in word 7 and a raw word 8.
            uint at = i * 9, flags = row[at + 1];

            quests.Add(new(row[at],
                (flags & 1) != 0, (flags & 2) != 0, (flags & 4) != 0, (flags & 8) != 0,
                (flags & 16) != 0, (flags & 32) != 0, (flags & 64) != 0,
                (int)row[at + 2], (int)row[at + 3], (int)row[at + 4], (int)row[at + 5],
                BitConverter.Int32BitsToSingle((int)row[at + 6]), (int)row[at + 7], row[at + 8]));
        }
    }

    /// <summary>
    /// The co-op page's state as the host reads it.
    /// </summary>
    public static CoopPageState GetCoopState()
    {
        if (HostBridge.TryGetAbiVersion() is null || !HostBridge.IsGuestUp)
            return default;

        var data = _coopWords ??= new uint[22];

        try
        {
            if (PeldelixHostGetCoopState(data, (uint)data.Length) == 0)
                return default;
        }
        catch (EntryPointNotFoundException)
        {
            return default;
        }

        // Word 16 carries three bit flags and words 17 to 19 three counts.
        return new(true, (int)data[1], data[2] != 0, data[3] != 0, data[4] != 0,
            data[5] != 0, data[6] != 0, data[7] != 0, data[8] != 0, data[9] != 0, data[10] != 0,
            (int)data[11], data[12] != 0, new[] { (data[16] & 1) != 0, (data[16] & 2) != 0, (data[16] & 4) != 0 },
            new[] { (int)data[17], (int)data[18], (int)data[19] }, (int)data[20], (int)data[21]);
    }

    /// <summary>
    /// The Queries card state: the card's record, and whether a card is open.
    /// </summary>
    public static (bool Live, uint Record, bool Open) GetQueryCard()
    {
        if (HostBridge.TryGetAbiVersion() is null || !HostBridge.IsGuestUp)
            return default;

        var block = _queryCardWords ??= new uint[3];

        try
        {
            // Word 0 is not part of the result. A nonzero return gives the record in word 1 and
            // the open flag in word 2.
            return PeldelixHostGetQueryCard(block, (uint)block.Length) == 0
                ? default
                : (true, block[1], block[2] != 0);
        }
        catch (EntryPointNotFoundException)
        {
            return default;
        }
    }

    /// <summary>
    /// The pub game collection state, or <c>null</c> when no pub game is live this session.
    /// </summary>
    public static PubGameState? GetPubGame()
    {
        // Only the guest state gates the pub game calls; the ABI version is not checked here.
        if (!HostBridge.IsGuestUp)
            return default;

        var words = _pubGameValues ??= new uint[6];
        var name = _pubGameName ??= new byte[64];
        var variation = _pubGameVariation ??= new byte[64];

        try
        {
            if (PeldelixHostGetPubGame(words, name, (uint)name.Length, variation, (uint)variation.Length) == 0)
                return default;
        }
        catch (EntryPointNotFoundException)
        {
            return default;
        }

        // Two words form one 64-bit value, high word first. For example, 1 and 5 give 4294967301.
        // A high word with its top bit set gives a negative long.
        long best = (long)words[2] << 32 | words[3];
        long took = (long)words[4] << 32 | words[5];

        return new PubGameState(words[0], words[1], best, took, HostBridge.Ascii(name), HostBridge.Ascii(variation));
    }

    /// <summary>
    /// The pub game's profile: its name, a base value and three tiers, and the
    /// figures that follow; <c>null</c> before the guest is up or when the host
    /// reports none.
    /// </summary>
    public static PubGameProfile? GetPubGameProfile()
    {
        static long Wide(uint high, uint low) => (long)high << 32 | low;

        if (!HostBridge.IsGuestUp)
            return default;

        var words = new uint[14];
        var name = new byte[256];
        var notation = new byte[4];

        try
        {
            if (PeldelixHostGetPubGameProfile(words, name, (uint)name.Length, notation, (uint)notation.Length) == 0)
                return default;
        }
        catch (EntryPointNotFoundException)
        {
            return default;
        }

        // The name is empty when it starts with a zero byte and also when no zero byte is found in
        // all 256 bytes.
        int end = Array.IndexOf(name, (byte)0);

        return new PubGameProfile(end <= 0 ? string.Empty : Encoding.UTF8.GetString(name, 0, end),
            Wide(words[0], words[1]),
            [Wide(words[2], words[3]), Wide(words[4], words[5]), Wide(words[6], words[7])],
            words[8], words[9], BitConverter.UInt32BitsToSingle(words[10]), BitConverter.UInt32BitsToSingle(words[11]),
            (int)words[12], (int)words[13], HostBridge.Ascii(notation));
    }

    /// <summary>
    /// Sets the pub games' claimed state; <c>false</c> before the guest is up
    /// or when the host refuses.
    /// </summary>
    public static bool ClaimPubGames(bool claimed)
    {
        if (!HostBridge.IsGuestUp)
            return false;

        try
        {
            // The claimed flag crosses as 1 or 0, and any nonzero reply counts as accepted.
            return PeldelixHostClaimPubGames(claimed ? 1 : 0) != 0;
        }
        catch (EntryPointNotFoundException)
        {
            return false;
        }
    }
}
