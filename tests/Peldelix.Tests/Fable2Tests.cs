/*
 * Builds Fable 2 save folders in a temporary directory and checks what the title reads from them
 * and what it builds for a new game. WriteSave writes herosave.bin as a four-byte length followed
 * by XML, and mainsave.bin as a SaveStream whose EntityManager document holds the hero and dog
 * entities. The Child and Component helpers nest SaveNode trees, and Component tags each component
 * by the FNV-1 hash of its name. FinishedHero and Names supply a hero and a record-name lookup for
 * the Lua builder, and the last test checks the decorate screen's input helpers on plain vectors
 * and strings.
 */
using System.Text;
using Godot;
using Peldelix.Save;
using Peldelix.Titles.Fable2;
using Xunit;

namespace Peldelix.Tests;

/// <summary>The Fable 2 title's engine-free jobs: the hero read from a save folder, the new-game Lua built
/// for a chosen hero, and the decorate screen's input rules, on data the tests make.</summary>
public sealed class Fable2Tests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("peldelix-fable2-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// This is FNV-1 over the ASCII bytes. It starts from the 32-bit offset basis, and for each
    /// byte it multiplies by the FNV prime, wrapping on overflow, then XORs the byte in.
    /// </summary>
    private static uint Fnv1(string text)
    {
        uint hash = 2166136261u;
        foreach (byte b in Encoding.ASCII.GetBytes(text))
            hash = unchecked(hash * 16777619u ^ b);
        return hash;
    }

    private static SaveNode Child(SaveNode parent, string name)
    {
        var node = new SaveNode(name);
        parent.Children.Add(node);
        return node;
    }

    /// <summary>
    /// The EC node stores the hash of the component's name as its Hash attribute in place of the
    /// name itself.
    /// </summary>
    private static SaveNode Component(SaveNode components, string name)
    {
        var ec = Child(components, "EC");
        ec.Attributes.Add(("Hash", Fnv1(name)));
        return ec;
    }

    /// <summary>A save folder: herosave.bin (length-prefixed XML) and mainsave.bin holding the hero entity
    /// {1, 0}, its inventory, one worn item, stats and a completed quest, and the dog.</summary>
    private string WriteSave(string heroXml)
    {
        var folder = Path.Combine(_root, "save");
        Directory.CreateDirectory(folder);
        byte[] xml = Encoding.UTF8.GetBytes(heroXml);
        byte[] heroSave = new byte[4 + xml.Length];
        // The length goes in big-endian order: 300 bytes of XML give 0, 0, 1, 44 ahead of the
        // text.
        heroSave[0] = (byte)(xml.Length >> 24); heroSave[1] = (byte)(xml.Length >> 16);
        heroSave[2] = (byte)(xml.Length >> 8); heroSave[3] = (byte)xml.Length;
        xml.CopyTo(heroSave, 4);
        File.WriteAllBytes(Path.Combine(folder, "herosave.bin"), heroSave);

        var manager = new SaveNode("EntityManager");
        var entities = Child(manager, "Entities");

        // The hero entity carries UniqueID game id 1 and editor id 0. The dog entity below has no
        // UniqueID, only a RecordID and an EC without a Hash attribute.
        var hero = Child(entities, "Entity");
        var id = Child(hero, "UniqueID");
        id.Field("UIDGameID", 1u);
        id.Field("UIDEditorID", 0u);
        var components = Child(hero, "EntityComponents");
        var inventory = Component(components, "InventoryComponent");
        var sword = Child(inventory, "InventoryItem");
        sword.Field("RecordID", 0x100u);
        sword.Field("Count", 3);
        var hat = Child(inventory, "InventoryItem");
        hat.Field("RecordID", 0x200u);
        hat.Field("Count", 1);
        // Unit 3 is the hat: the sword's stack of three takes units 0 to 2.
        Child(Component(components, "AppearanceModifierManagerComponent"), "Modifier").Field("InventoryIndex", 3);
        var stats = Component(components, "StatsComponent");
        stats.Field("Morality", 0.25f);
        stats.Field("Renown", 70);
        var quests = Component(components, "QuestTrackerComponent");
        var info = Child(Child(quests, "Quest"), "QuestInfo");
        info.Field("Completed", true);
        info.Field("QuestName", "QC240_Endgame");

        var dog = Child(entities, "Entity");
        dog.Field("RecordID", 0x900u);
        var dogComponents = Child(dog, "EntityComponents");
        var dogEc = Child(dogComponents, "EC");
        dogEc.Field("SniffingLevel", 2);
        dogEc.Field("PlayerDefinedName", "Rex");

        var save = new SaveStream();
        save.Documents.Add(new SaveNode("Header") { Text = 1u, TextAt = 0 });
        save.Documents.Add(manager);
        save.WriteFile(Path.Combine(folder, "mainsave.bin"));
        return folder;
    }

    /// <summary>
    /// herosave.bin gives money 1234, gender 1 (expected as female) and purity -0.75. The numbered
    /// tags fill arrays by their suffix: HeroAbility2 sets AbilityLevels[2] to 3, and
    /// TotalExperience1 sets TotalExperience[1] to 40. Its morality 0.5 and renown 5 lose to
    /// mainsave's 0.25 and 70.
    /// </summary>
    private const string HeroXml =
        "<HeroSave><Money>1234</Money><Gender>1</Gender><Morality>0.5 3F000000</Morality>" +
        "<Purity>-0.75</Purity><Renown>5</Renown><HeroAbility2>3</HeroAbility2>" +
        "<Experience1>10</Experience1><TotalExperience1>40</TotalExperience1></HeroSave>";

    [Fact]
    public void SaveHero_reads_the_hero_of_a_save_folder()
    {
        var hero = Engine_SaveHero.Read(WriteSave(HeroXml));

        Assert.NotNull(hero);
        // After a successful read LastError is empty; the next test checks that it names the cause
        // after a failure.
        Assert.Equal(string.Empty, Engine_SaveHero.LastError);
        Assert.True(hero.Female);
        Assert.Equal(1234, hero.Money);
        Assert.Equal(-0.75f, hero.Purity);
        Assert.Equal(3, hero.AbilityLevels[2]);
        Assert.Equal(40f, hero.TotalExperience[1]);
        // mainsave.bin overrides herosave.bin where it holds the value.
        Assert.Equal(0.25f, hero.Morality);
        Assert.Equal(70, hero.Renown);
        // Inventory comes back as (record, count) pairs in the order of the item nodes.
        Assert.Equal(new[] { (0x100u, 3), (0x200u, 1) }, hero.Inventory);
        Assert.Equal(new[] { 0x200u }, hero.Worn);
        // Quest names come back lowercased, so QC240_Endgame is found as qc240_endgame.
        Assert.Contains("qc240_endgame", hero.CompletedQuests);
        Assert.Equal(0x900u, hero.DogRecord);
        Assert.Equal(2, hero.DogSniffing);
        Assert.Equal("Rex", hero.DogName);
    }

    [Fact]
    public void SaveHero_refuses_a_broken_herosave_and_a_save_without_the_hero()
    {
        var folder = WriteSave(HeroXml);
        // The prefix claims 256 bytes of XML but only one byte follows, so the read fails with an
        // invalid-length error.
        File.WriteAllBytes(Path.Combine(folder, "herosave.bin"), new byte[] { 0, 0, 1, 0, (byte)'<' });
        Assert.Null(Engine_SaveHero.Read(folder));
        Assert.Contains("invalid XML length", Engine_SaveHero.LastError);

        File.Delete(Path.Combine(folder, "herosave.bin"));
        // This mainsave holds World as its second document, with no EntityManager, so there is no
        // hero, and the error names the document it found instead.
        var save = new SaveStream();
        save.Documents.Add(new SaveNode("Header") { Text = 1u, TextAt = 0 });
        save.Documents.Add(new SaveNode("World") { Text = 2u, TextAt = 0 });
        save.WriteFile(Path.Combine(folder, "mainsave.bin"));
        Assert.Null(Engine_SaveHero.Read(folder));
        Assert.Contains("'World'", Engine_SaveHero.LastError);
    }

    private static Engine_SaveHero.Hero FinishedHero()
    {
        // The completed endgame quest and the two 0x100 stacks let New Game Plus go through. The
        // refusal test clears the quest, or adds an unnamed record, to see it fail.
        var hero = new Engine_SaveHero.Hero { Money = 20000000, Morality = 0.5f, Renown = 12 };
        hero.CompletedQuests.Add("QC240_Endgame");
        hero.Inventory.Add((0x100u, 2));
        hero.Inventory.Add((0x100u, 1));
        hero.AbilityLevels[1] = 2;
        hero.AssignedSpells.Add((0, 1, 4));
        return hero;
    }

    /// <summary>
    /// Only record 0x100 has a name, and that name holds a double quote to test Lua escaping. Any
    /// other record gets null, which Build turns into an error naming the record in eight hex
    /// digits.
    /// </summary>
    private static string? Names(uint record) => record == 0x100u ? "ObjectSword\"Iron" : null;

    [Fact]
    public void NewGameScript_builds_the_new_game_plus_lua_for_a_saved_hero()
    {
        var lua = Engine_NewGameScript.Build(
            new NewGameSelection(NewGameStart.NewGamePlus, WantedPosterRecipient.Arfur, "save"), FinishedHero(), Names);

        Assert.Contains("Gameflow.ChildhoodResolutionEvil = true", lua);
        Assert.Contains("Gameflow:SetGameflowPosition(ScriptEnum.DebugQC060)", lua);
        // Both stacks of one record merge into one top-up to three, its name escaped for Lua.
        Assert.Contains("Inventory.GetNumberOfItemsOfType(h, \"ObjectSword\\034Iron\") for i = n + 1, 3 do", lua);
        // \034 is Lua's decimal escape for the double quote.
        Assert.Contains("assert(GDB.RecordExists(\"ObjectSword\\034Iron\")", lua);
        // Money of 20000000 is above 16777216 (2^24), so the script sets that much and then
        // modifies by the remaining 3222784, which adds up to the hero's total.
        Assert.Contains("Money.Set(h, 16777216)", lua);
        Assert.Contains("Money.Modify(h, 3222784)", lua);
        Assert.Contains("Stats.SetHeroAbilityLevel(h, 1, 2)", lua);
        Assert.Contains("SpellManager.SetEntitySpellTableItem(h, 0, 1, 4)", lua);
        Assert.Contains("Gameflow.PeldelixNewGamePlus = true", lua);
    }

    [Fact]
    public void NewGameScript_refuses_what_it_cannot_carry_over()
    {
        // Childhood needs no saved hero and gives an empty script, while Adulthood with no hero
        // throws.
        Assert.Equal(string.Empty, Engine_NewGameScript.Build(new NewGameSelection(NewGameStart.Childhood, null, ""), null, Names));
        Assert.Throws<InvalidOperationException>(() =>
            Engine_NewGameScript.Build(new NewGameSelection(NewGameStart.Adulthood, null, ""), null, Names));

        var unfinished = FinishedHero();
        unfinished.CompletedQuests.Clear();
        var plus = new NewGameSelection(NewGameStart.NewGamePlus, WantedPosterRecipient.Derek, "save");
        // New Game Plus is refused for a hero without the completed endgame quest.
        Assert.Throws<InvalidOperationException>(() => Engine_NewGameScript.Build(plus, unfinished, Names));

        var unknownItem = FinishedHero();
        unknownItem.Inventory.Add((0x300u, 1));
        var error = Assert.Throws<InvalidOperationException>(() => Engine_NewGameScript.Build(plus, unknownItem, Names));
        Assert.Contains("00000300", error.Message);

        var badAbility = FinishedHero();
        badAbility.AbilityLevels[3] = 6;
        // An ability level of 6 throws, where FinishedHero's level 2 passes.
        Assert.Throws<InvalidOperationException>(() => Engine_NewGameScript.Build(plus, badAbility, Names));
    }

    [Fact]
    public void DecorateControls_clamp_time_drag_onto_planes_and_read_typed_turns()
    {
        // Time caps a step at 0.05 and treats NaN as 0.
        Assert.Equal(0.05f, Engine_DecorateControls.Time(1f));
        Assert.Equal(0f, Engine_DecorateControls.Time(float.NaN));

        // The ray from height 10 heads down and forward at 45 degrees, so it meets y = 0 ten units
        // along z.
        Assert.True(Engine_DecorateControls.PlanePoint(new Vector3(0, 10, 0), new Vector3(0, -1, 1), 0f, out var hit));
        Assert.Equal(new Vector3(0, 0, 10), hit);
        // Looking up from above the plane, or along it, has no hit.
        Assert.False(Engine_DecorateControls.PlanePoint(new Vector3(0, 10, 0), new Vector3(0, 1, 0), 0f, out _));
        Assert.False(Engine_DecorateControls.DragPoint(Vector3.Zero, new Vector3(1, 0, 0), new Vector3(0, 0, 5), new Vector3(0, 0, 1), out _));
        Assert.False(Engine_DecorateControls.PlanePoint(new Vector3(0, 50, 0), new Vector3(0, -1, 0), 0f, out _));

        // Typed degrees become radians added to the current yaw and are wrapped by a full turn: 3
        // + π/2 ≈ 4.571 comes out as about -1.712.
        Assert.True(Engine_DecorateControls.TryRotation("90", 3f, out float yaw));
        Assert.Equal(3f + Mathf.Pi / 2 - Mathf.Tau, yaw, 4);
        // The comma in "1,5" is refused, and the yaw comes out as 0.
        Assert.False(Engine_DecorateControls.TryRotation("1,5", 0f, out float kept));
        Assert.Equal(0f, kept);

        // GuestRotation and Angles undo each other within IsEqualApprox tolerance for these
        // angles.
        var angles = new Vector3(0.2f, 1.1f, -0.3f);
        var back = Engine_DecorateControls.Angles(Engine_DecorateControls.GuestRotation(angles));
        Assert.True(back.IsEqualApprox(angles));
    }
}
