/*
 * Builds a one-entry game database with GdbWriter and parses CSV overlays against it with
 * GdbCsvOverlay. The results are checked either merged into the base bytes by GdbPatchBuilder or
 * layered over the shipped data by GdbMulti.BuildWithOverlays. A row is entry,property,value, or
 * entry,property,type,value when the type has to be given, and "parent" as the property sets an
 * entry's parent. Names are matched through Fnv1 hashes, and each bad row is reported with its
 * line number while the other rows are still read.
 */
using Peldelix.Core;
using Peldelix.Gdb;
using Xunit;

namespace Peldelix.Tests;

/// <summary>The game database with a mod's CSV overlay turned into a patch and applied to it.</summary>
public class DataGdbPatchTests
{
    /// <summary>
    /// Entries and properties are keyed by the Fnv1 hash of their names. The Names map filled in
    /// BaseDatabase is what lets CSV text resolve to these hashes.
    /// </summary>
    static readonly uint Sword = Engine_GameHash.Fnv1("Sword");
    static readonly uint Damage = Engine_GameHash.Fnv1("Damage");
    static readonly uint Reach = Engine_GameHash.Fnv1("Reach");

    /// <summary>A database of one entry, Sword, with Damage 10.</summary>
    static byte[] BaseDatabase()
    {
        var database = new GdbPatchDatabase();
        var sword = new GdbPatchEntry(Sword);
        sword.Properties.Add(new GdbPatchProperty(Damage, GdbFieldType.Int, 10));
        database.Entries.Add(sword);
        database.Names[Sword] = "Sword";
        database.Names[Damage] = "Damage";
        return GdbWriter.Serialize(database);
    }

    [Fact]
    public void CsvOverlay_AppliedAsPatch_ChangesAndAddsProperties()
    {
        byte[] baseBytes = BaseDatabase();
        GdbMulti shipped = GdbMulti.Build(new[] { baseBytes });

        // The header line is not counted as a change, so Applied is 2. Reach is new to Sword, so
        // its row gives the type float.
        GdbCsvResult csv = GdbCsvOverlay.Parse("entry,property,value\nSword,Damage,25\nSword,Reach,float,2.5\n", shipped);
        Assert.Empty(csv.Errors);
        Assert.Equal(2, csv.Applied);

        // The overlay is serialized on its own and merged into the base bytes, which gives a full
        // database that GdbView can parse.
        byte[] patched = GdbPatchBuilder.ApplyOverlayToBaseGdb(baseBytes, GdbWriter.Serialize(csv.Database));

        Assert.True(GdbView.TryParse(patched, out GdbView? view, out string error), error);
        Assert.True(view!.TryLookup(Sword, out int sword));
        // The value comes back raw as 32 bits together with its field type.
        Assert.True(view.TryFindLocalRaw(sword, Damage, -1, out uint damage, out GdbFieldType damageType));
        Assert.Equal((25u, GdbFieldType.Int), (damage, damageType));
        Assert.True(view.TryFindLocalRaw(sword, Reach, -1, out uint reach, out GdbFieldType reachType));
        // A float property is stored as its bit pattern, so it is turned back into a float before
        // it is compared.
        Assert.Equal((2.5f, GdbFieldType.Float), (BitConverter.UInt32BitsToSingle(reach), reachType));
    }

    [Fact]
    public void CsvOverlay_RefusesRowsThatDoNotFitTheDatabase()
    {
        GdbMulti shipped = GdbMulti.Build(new[] { BaseDatabase() });

        // Lines are numbered from 1, and this input has no header line.
        GdbCsvResult csv = GdbCsvOverlay.Parse(string.Join("\n",
            "Axe,Damage,5",                 // no such entry, and no parent row to declare it
            "Sword,Damage,float,5",         // a shipped property keeps its type
            "Sword,Weight,3",               // a new property must state its type
            "Sword,Damage,many",            // not a whole number
            "Sword,Damage"), shipped);      // too few columns

        Assert.Equal(0, csv.Applied);
        Assert.Equal(5, csv.Errors.Count);
        Assert.StartsWith("line 1: 'Axe' is not an entry of the database", csv.Errors[0]);
        Assert.StartsWith("line 2: 'Sword.Damage' is int; its type cannot change to float", csv.Errors[1]);
        Assert.StartsWith("line 3: 'Sword' has no property 'Weight'", csv.Errors[2]);
        Assert.StartsWith("line 4: 'Sword.Damage' (int) takes a whole number", csv.Errors[3]);
        Assert.StartsWith("line 5: expected entry,property,value", csv.Errors[4]);
    }

    [Fact]
    public void CsvOverlay_NewEntryInheritsFromItsParent()
    {
        GdbMulti shipped = GdbMulti.Build(new[] { BaseDatabase() });
        // Longsword is not in the base. The parent row declares it, which is why its Reach row is
        // accepted.
        GdbCsvResult csv = GdbCsvOverlay.Parse("Longsword,parent,Sword\nLongsword,Reach,float,3\n", shipped);
        Assert.Empty(csv.Errors);

        GdbMulti modded = GdbMulti.BuildWithOverlays(shipped, new[] { GdbWriter.Serialize(csv.Database) });

        Assert.True(modded.TryLookup(Engine_GameHash.Fnv1("Longsword"), out GdbCursor longsword));
        // Longsword has no Damage of its own, so the inherited lookup returns Sword's 10.
        Assert.True(modded.TryFindInherited(longsword, Damage, -1, out _, out uint damage, out _));
        Assert.Equal(10u, damage);
    }

    [Fact]
    public void CsvOverlay_ReparentedEntryTakesItsTypeFromTheNewParent()
    {
        uint wand = Engine_GameHash.Fnv1("Wand"), longsword = Engine_GameHash.Fnv1("Longsword");
        var database = new GdbPatchDatabase();
        var sword = new GdbPatchEntry(Sword);
        sword.Properties.Add(new GdbPatchProperty(Damage, GdbFieldType.Int, 10));
        var wandEntry = new GdbPatchEntry(wand);
        wandEntry.Properties.Add(new GdbPatchProperty(Damage, GdbFieldType.Float, BitConverter.SingleToUInt32Bits(1.5f)));
        var longswordEntry = new GdbPatchEntry(longsword);
        // Longsword ships with a property whose value is Sword's hash.
        longswordEntry.Properties.Add(new GdbPatchProperty(0x5F6317D5, (GdbFieldType)6, Sword));
        database.Entries.AddRange([sword, wandEntry, longswordEntry]);
        foreach (string name in new[] { "Sword", "Wand", "Longsword", "Damage" })
            database.Names[Engine_GameHash.Fnv1(name)] = name;
        GdbMulti shipped = GdbMulti.Build(new[] { GdbWriter.Serialize(database) });

        // The Damage row gives no type. It is written as float 2.5, taken from Wand's float
        // Damage, and not as Sword's int.
        GdbCsvResult csv = GdbCsvOverlay.Parse("Longsword,parent,Wand\nLongsword,Damage,2.5\n", shipped);

        Assert.Empty(csv.Errors);
        GdbPatchProperty written = csv.Database.Entries.Single(e => e.Id == longsword).Properties.Single(p => p.NameHash == Damage);
        Assert.Equal((GdbFieldType.Float, 2.5f), (written.Type, BitConverter.UInt32BitsToSingle(written.Value)));
    }
}
