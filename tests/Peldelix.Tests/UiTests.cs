/*
 * Round-trips the BSG and FAC UI documents, parses mod menu commands and builds row lines and Lua
 * calls, and drives the expandable menu, HUD values, menu dialogs, screen menu commits and text
 * truncation. The document tests write with a format's writer, parse back and compare with the
 * writer's Same check, whose difference text becomes the failure message. The HUD layout tests go
 * from a player's JSON file through Diff and Apply back to parsed moves, and merge mod files in
 * order before the player's own moves. Several menu tests spawn rows, call UpdateAfterSpawning and
 * then drive Highlight and Select, in that order. The screen menu test swaps the shared static UI
 * source and restores it afterwards.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Peldelix.Ui;
using Xunit;

namespace Peldelix.Tests;

/// <summary>The UI document readers and writers, and the menu command parsing, on data the tests make.</summary>
public class UiTests
{
    [Fact]
    public void BsgDocument_WrittenByItsWriter_ParsesBackTheSameScene()
    {
        // MemoryExtra includes an arbitrary 32-bit word so any loss in its bytes shows.
        var document = new Engine_BsgDocument { BigEndian = true, Version = 2, MemoryExtra = new uint[] { 3, 0xDEADBEEF } };
        document.Nodes = new[]
        {
            new BsgSceneNode { ParentIndex = -1, ObjectId = 0x1234, NodeType = 2, PositionX = 10f, PositionY = -5.5f, ScaleX = 2f, Opacity = 0.5f, LayerIndex = 3, ForceTranslucent = true },
            new BsgSceneNode { ParentIndex = 0, ObjectId = 0x5678, NodeType = 1, RotationZ = 1.25f, MinX = -1f, MaxX = 1f },
        };
        document.Assets = new[] { new BsgAsset(0x1234, 4), new BsgAsset(0x5678, 9) };

        byte[] bytes = Engine_BsgWriter.Write(document);
        Engine_BsgDocument back = Engine_BsgDocument.Parse(bytes);

        // Same compares the whole scene and reports the first difference it finds as the assertion
        // message.
        Assert.True(Engine_BsgWriter.Same(document, back, out string difference), difference);
        Assert.Equal(2, back.Nodes.Length);
        Assert.Equal(-5.5f, back.Nodes[0].PositionY);
        Assert.True(back.Nodes[0].ForceTranslucent);
        Assert.Equal(0x5678u, back.Assets[1].ObjectId);
        Assert.Equal((byte)9, back.Assets[1].Type);
    }

    [Fact]
    public void BsgDocument_WithoutTheMagic_IsRefused()
    {
        byte[] bytes = Engine_BsgWriter.Write(new Engine_BsgDocument { Version = 2 });
        // Changing a single byte at the magic offset is enough to make the parser refuse the data.
        bytes[Engine_BsgDocument.MagicOffset] = (byte)'X';

        // ThrowsAny also accepts exceptions derived from InvalidDataException.
        Assert.ThrowsAny<InvalidDataException>(() => Engine_BsgDocument.Parse(bytes));
    }

    [Fact]
    public void FacDocument_TypedRecords_WriteAndParseBack()
    {
        var document = new Engine_FacDocument();
        // Records of three kinds are added in one call style and parsed back into separate Uv,
        // Text and Lights lists.
        document.Add(new FacUvRecord { StableId = 4, TextureHash = 0xCAFEF00D, Du = 0.5f, Dv = 0.25f, U0 = 0.125f, V0 = 0.5f, DetailMapMode = 1, R = 1f, G = 0.5f, B = 0f });
        // The text contains a percent sign and spaces, which must come back unchanged.
        document.Add(new FacTextRecord { StableId = 9, Text = "Hello 100% world", WrapMode = 1, Size = 24, BoxWidth = 200f, BoxHeight = 40f, HorzAlign = 1, VertAlign = 2, Style = 3, R = 1f, G = 1f, B = 1f });
        document.Add(new FacLightRecord { StableId = 2, R = 0.25f, G = 0.5f, B = 0.75f });

        byte[] bytes = Engine_FacWriter.Write(document);
        Engine_FacDocument back = Engine_FacDocument.Parse(bytes);

        Assert.True(Engine_FacWriter.Same(document, back, out string difference), difference);
        Assert.Equal(0xCAFEF00Du, back.Uv[0].TextureHash);
        Assert.Equal("Hello 100% world", back.Text[0].Text);
        Assert.Equal(24, back.Text[0].Size);
        Assert.Equal(0.75f, back.Lights[0].B);
    }

    [Fact]
    public void FacDocument_ReadFromText_WritesBackByteForByte()
    {
        // A LF file with an unknown record and no final line ending keeps all three traits.
        string text = "LIGHT\n1\n0.5\n0.5\n0.5\n\nNOTE\nkept as it is";
        // The input is parsed from raw bytes, and the writer must reproduce it exactly, including
        // the unknown NOTE record.
        Engine_FacDocument document = Engine_FacDocument.Parse(Encoding.ASCII.GetBytes(text));

        Assert.Single(document.Lights);
        // Writing back must give the input bytes, so the LF endings and the missing final line
        // ending are kept as read.
        Assert.Equal(text, Encoding.ASCII.GetString(Engine_FacWriter.Write(document)));
    }

    [Fact]
    public void UiFrame_PlaceContents_CentresTwoItemsWithRoomToSpare()
    {
        // Two 20-wide items fill 40 of the 100 available, leaving 60 to spare.
        var state = new Engine_UiFrame.State { Type = Engine_UiFrame.TypeHorizontal, InnerWidth = 100f, StackLength = 40f };
        state.ItemLength.AddRange(new[] { 20f, 20f });

        var placed = Engine_UiFrame.PlaceContents(state, new int?[] { null, null });

        // The two items land symmetrically about the frame centre at -20 and +20.
        Assert.Equal(new[] { -20f, 20f }, placed.Select(p => p.X));
    }

    [Fact]
    public void ModMenuCommand_Parse_TellsOpensFromLuaAndRefusesTheRest()
    {
        // Spaces around the menu name are trimmed.
        var opens = Engine_UiModMenuCommand.Parse("Opens:  Main ");
        Assert.Equal(Engine_UiModMenuVerb.Opens, opens.Verb);
        Assert.Equal("Main", opens.Menu);

        // The function name ends at the first colon after it; the rest, with its leading space and
        // later colon, is the argument as written.
        var lua = Engine_UiModMenuCommand.Parse("Mod:lua:shop.buy: 3:x");
        Assert.Equal(Engine_UiModMenuVerb.Lua, lua.Verb);
        Assert.Equal("shop.buy", lua.Function);
        Assert.Equal(" 3:x", lua.Argument);

        // With no colon after the function name, the argument is null rather than empty.
        Assert.Null(Engine_UiModMenuCommand.Parse("Mod:lua:shop").Argument);
        Assert.Equal(Engine_UiModMenuVerb.None, Engine_UiModMenuCommand.Parse("Opens:   ").Verb);
        // Function names with an empty part between dots or starting with a digit are refused, as
        // are blank menu names and a verb in the wrong case.
        Assert.Equal(Engine_UiModMenuVerb.None, Engine_UiModMenuCommand.Parse("Mod:lua:a..b").Verb);
        Assert.Equal(Engine_UiModMenuVerb.None, Engine_UiModMenuCommand.Parse("Mod:lua:1a").Verb);
        Assert.Equal(Engine_UiModMenuVerb.None, Engine_UiModMenuCommand.Parse("opens:Main").Verb);
    }

    [Fact]
    public void HudLayout_PlayerFile_EditedWrittenAndReadBack()
    {
        // The player's file as the game wrote it, with a key of the file's own beside the pieces.
        string existing = """
            { "pieces": { "health": { "anchor": [0, 0], "offset": [10, 20], "note": "kept" },
                          "compass": { "anchor": [0.5, 0], "offset": [0, 5] } } }
            """;
        var loaded = Engine_HudModLayout.ParsePlayerFile(existing);
        var edited = new Dictionary<string, Engine_HudModLayout.Move>(loaded)
        {
            ["health"] = new(1f, 1f, -40f, -30f),
            ["money"] = new(1f, 0f, -8f, 8f),
        };
        edited.Remove("compass");

        var changes = Engine_HudLayoutEdit.Diff(loaded, edited);
        string written = Engine_HudLayoutEdit.Apply(existing, Engine_HudModLayout.PlayerSection, changes);
        var back = Engine_HudModLayout.ParsePlayerFile(written);

        Assert.Equal(new[] { "compass" }, changes.Removed);
        Assert.Equal(2, back.Count);
        Assert.True(Engine_HudLayoutEdit.Same(edited["health"], back["health"]));
        Assert.True(Engine_HudLayoutEdit.Same(edited["money"], back["money"]));
        Assert.Contains("\"note\": \"kept\"", written);
        // The player's section is not a mod's table.
        Assert.Empty(Engine_HudModLayout.ParseModFile(written));
    }

    [Fact]
    public void HudLayout_ModFiles_LaterModWinsAndThePlayerWinsOverAll()
    {
        string first = """{ "layout": { "health": { "anchor": [0, 0], "offset": [1, 1] }, "bad": { "anchor": [0] , "offset": [0, 0] } } }""";
        string second = """{ "layout": { "health": { "anchor": [1, 1], "offset": [2, 2] } } }""";

        var composed = Engine_HudModLayout.Compose(new[] { ("first", first), ("second", second), ("broken", "{ not json") });
        var resolved = Engine_HudModLayout.Resolve(composed, new Dictionary<string, Engine_HudModLayout.Move> { ["money"] = new(0f, 1f, 3f, 3f) });

        Assert.False(composed.Moves.ContainsKey("bad"));
        Assert.Equal(2f, composed.Moves["health"].OffsetX);
        Assert.Equal(new Engine_HudModLayout.Conflict("health", "second", "first"), Assert.Single(composed.Conflicts));
        Assert.Equal(3f, resolved["money"].OffsetY);
        Assert.Equal(2, resolved.Count);
    }

    [Fact]
    public void ModMenuCommand_RowLinesAndLuaCalls_KeepEachFieldWhole()
    {
        // The bridge reads the verb and nine fields, one token each, so spaces in names must not split them.
        string line = Engine_UiModMenuCommand.RowCommandLine("My Menu", "Row One", 2, "", "Give Gold 5", "A");
        string[] tokens = line.Split(' ');

        Assert.Equal(Engine_UiModMenuCommand.RowCommandVerb, tokens[0]);
        Assert.Equal(10, tokens.Length);
        // The number argument comes first in the line, ahead of the names.
        Assert.Equal(new[] { "2", "My_Menu", "Row_One", "-" }, tokens[1..5]);
        Assert.Equal("Give Gold 5", Encoding.UTF8.GetString(System.Convert.FromBase64String(tokens[5])));

        // The argument holds a quote and a literal backslash followed by n.
        var parsed = Engine_UiModMenuCommand.Parse("Mod:lua:shop.buy:it's\\n");
        string call = Engine_UiModMenuCommand.LuaCall(parsed, "m", "r", 1, "mod");
        // In the Lua literal the quote becomes \' and the backslash is doubled.
        Assert.StartsWith("if Peldelix and Peldelix._menu_row then Peldelix._menu_row('shop.buy', 'it\\'s\\\\n', {", call);
        // A tab is written as the decimal escape \009.
        Assert.Equal("'a\\009b'", Engine_UiModMenuCommand.LuaLiteral("a\tb"));
    }

    [Fact]
    public void ExpandableMenu_SubmenusOpenCloseAndGhostAsTheMenuRulesSay()
    {
        var menu = new Engine_UiExpandableMenu();
        // Rows parented to "Root" or to "" both land at the top level.
        var items = menu.SpawnButton("Items", "GUI_ITEMS", "", 301, -1, 0, 11, "Root");
        menu.SpawnButton("Sword", "GUI_SWORD", "", 70, 1, 0, 11, "Items");
        menu.SpawnButton("Shield", "GUI_SHIELD", "", 70, 2, 0, 11, "Items");
        var empty = menu.SpawnButton("Trophies", "GUI_TROPHIES", "", 301, -1, 0, 11, "");
        // A row whose parent does not exist is placed at the top level instead of being dropped.
        menu.SpawnButton("Quit", "GUI_QUIT", "", 5, 3, 0, 11, "NoSuchParent");
        menu.UpdateAfterSpawning();
        menu.UpdateAllGhosting();

        // A closed submenu hides its rows; an empty submenu is ghosted; an unknown parent lands at the top.
        Assert.Equal(new[] { "Items", "Trophies", "Quit" }, menu.Visible.Select(row => row.Name));
        Assert.True(empty.IsGhosted);
        Assert.False(items.IsGhosted);

        // Opening a submenu shows its rows in place and moves the cursor onto the first of them.
        menu.Highlight(1);
        // Select returns the row it fired, here the submenu it opened.
        var fired = menu.Select();
        Assert.Equal("Items", fired?.Name);
        Assert.Equal(new[] { "Items", "Sword", "Shield", "Trophies", "Quit" }, menu.Visible.Select(row => row.Name));
        Assert.Equal("Sword", menu.Highlighted.Name);

        // Backing out closes the submenu and puts the cursor back on it; at the top there is nothing to close.
        Assert.True(menu.CloseParent());
        Assert.Equal("Items", menu.Highlighted.Name);
        Assert.Equal(3, menu.Visible.Count);
        // With no submenu open, CloseParent returns false and changes nothing.
        Assert.False(menu.CloseParent());

        // The ten-row window follows the cursor.
        Assert.Equal((1, 8), Engine_UiExpandableMenu.Window(1, 20));
        // In the middle the window starts two rows above the cursor and spans ten rows.
        Assert.Equal((3, 12), Engine_UiExpandableMenu.Window(5, 20));
        // Near the end the window is clamped to finish on the last row.
        Assert.Equal((17, 20), Engine_UiExpandableMenu.Window(19, 20));
    }

    [Fact]
    public void HudValues_TextOverride_OutlastsTheNextRead()
    {
        var values = new Engine_HudValues();
        var title = Engine_HudValues.Handle.For("TargetedTitle");
        // An override is set by handle, which is made from the value's name.
        values.Override(title, "Bob");
        // The next Read must not replace the overridden text.
        values.Read();

        Assert.Equal("Bob", values.Text(title));
    }

    [Fact]
    public void ExpandableMenu_Select_OnAnAutoGhostedEmptySubmenu_FiresNothing()
    {
        var menu = new Engine_UiExpandableMenu();
        var empty = menu.SpawnButton("Trophies", "GUI_TROPHIES", "", 301, -1, 0, 11, "");
        menu.UpdateAfterSpawning();
        menu.UpdateAllGhosting();
        // The empty submenu is the only row, so index 1 highlights it.
        menu.Highlight(1);

        Assert.Same(empty, menu.Highlighted);
        // Select returns null, so no event fires for the ghosted row.
        Assert.Null(menu.Select());
    }

    [Fact]
    public void MenuBoxDialog_PageStartsOnTheRequestedRow()
    {
        var dialog = new ThreeRowDialog();
        // The requested row is given before any choice exists and must still hold once three are
        // added.
        dialog.Open(2);
        Assert.Equal(2, dialog.Menu!.Highlight);
    }

    private sealed class ThreeRowDialog : Engine_UiMenuBoxDialog
    {
        public void Open(int highlight)
        {
            // ShowPage is called with the highlight before the three choices are added, which is
            // the order under test.
            ShowPage("Pick one", null, highlight);
            AddChoice("One", () => { });
            AddChoice("Two", () => { });
            AddChoice("Three", () => { });
        }
    }

    [Fact]
    public void ExpandableMenu_OpeningANestedGroupKeepsItsParentOpen()
    {
        var menu = new Engine_UiExpandableMenu();
        menu.SpawnButton("Items", "GUI_ITEMS", "", 301, -1, 0, 11, "Root");
        menu.SpawnButton("Potions", "GUI_POTIONS", "", 301, -1, 0, 11, "Items");
        menu.SpawnButton("Tonic", "GUI_TONIC", "", 70, 1, 0, 11, "Potions");
        menu.UpdateAfterSpawning();
        menu.Highlight(1);
        // The first Select opens Items and moves the cursor onto Potions, so the second Select
        // opens Potions.
        menu.Select();
        menu.Select();
        // Items stays open while its nested Potions group opens beneath it.
        Assert.Equal(new[] { "Items", "Potions", "Tonic" }, menu.Visible.Select(row => row.Name));
    }

    /// <summary>
    /// Records the last event posted as "name:type:id" and answers every post with the value it was
    /// built with.
    /// </summary>
    private sealed class PostingSource(uint answer) : Engine_UiSource
    {
        public string Posted = string.Empty;

        public override uint MenuEvent(string name, int eventType, uint id)
        {
            Posted = $"{name}:{eventType}:{id}";
            return answer;
        }
    }

    [Fact]
    public void ScreenMenu_Commit_IsTrueOnlyWhenTheGameQueuedTheRowsEvent()
    {
        // Current is shared static state, so the standing source is saved and put back in the
        // finally block for later tests.
        var standing = Engine_UiSource.Current;
        try
        {
            // An answer of 1 must make Commit true, and 0 must make it false.
            foreach (var (answer, committed) in new[] { (1u, true), (0u, false) })
            {
                var source = new PostingSource(answer);
                Engine_UiSource.Current = source;
                var list = new Engine_UiScreenMenu();
                // The row's 5 and 3 are what reach MenuEvent as its event type and id.
                list.Script.SpawnButton("Quit", "GUI_QUIT", "", 5, 3, 0, 11, "");
                list.Script.UpdateAfterSpawning();
                list.Script.Highlight(1);

                Assert.Equal(committed, list.Commit());
                // The event is posted in both cases; only its answer decides the commit result.
                Assert.Equal("Quit:5:3", source.Posted);
            }
        }
        finally
        {
            Engine_UiSource.Current = standing;
        }
    }

    [Fact]
    public void TextTruncate_WideCharacters_StayWithinTheWidth()
    {
        // Ten pixels a character against an average of five: the first guess already overshoots.
        string cut = Engine_UiTextTruncate.Apply("WWWWWWWWWW", 50, text => text.Length * 10, 5, 12, null);

        // "WW..." measures 5 × 10 = 50, exactly the width, while the first guess of 50 / 5 = 10
        // characters measures 100.
        Assert.Equal("WW...", cut);
    }
}
