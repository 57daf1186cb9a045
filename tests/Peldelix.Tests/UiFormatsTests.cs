/*
 * Round-trips the BGF UI document through its writer and parser, checks how the UI command set
 * registers, matches and runs verbs, and checks where the HUD layout puts a piece once the player
 * has moved it. Each BGF test builds a document in memory, writes it to bytes and parses those
 * bytes back, so a field lost on either side shows up as a mismatch. The command test wires one
 * recording handler to every verb, so the list of runs shows which commands reached a handler.
 */
using System.IO;
using Godot;
using Peldelix.Core;
using Peldelix.Ui;
using Xunit;

namespace Peldelix.Tests;

public class UiFormatsTests
{
    [Fact]
    public void BgfDocument_WrittenByItsWriter_ParsesBackItsElementsStringsAndContracts()
    {
        // Attribute ids are hashes of attribute names, so the first element can be queried below
        // by the name "opacity" and the second by the id itself.
        uint opacity = Engine_GameHash.AttributeId("opacity");
        uint text = Engine_GameHash.AttributeId("text");
        var document = new Engine_BgfDocument
        {
            BigEndian = true, Version = 3, CanvasWidth = 1280, CanvasHeight = 720,
            Strings = new[] { "Title", "GUI_PAUSE" },
            Elements = new[]
            {
                new BgfElement
                {
                    // The first element has no parent (-1); the second names the first as its
                    // parent by ordinal 0.
                    NameHash = 0x1111, ParentOrdinal = -1, ObjectId = 1, Type = BgfElementType.Node, Flags = 1,
                    Attributes = new[] { new BgfAttribute(opacity, BgfValueType.Float, BitConverter.SingleToUInt32Bits(0.5f)) },
                },
                new BgfElement
                {
                    NameHash = 0x2222, ParentOrdinal = 0, ObjectId = 2, Type = BgfElementType.Text, Flags = 5,
                    ComponentPad = 3, ComponentExtra = 0xABCD,
                    Attributes = new[] { new BgfAttribute(text, BgfValueType.String, 1) },
                },
            },
            Contracts = new[] { new BgfContract { ElementOrdinal = 1, Names = new[] { "GUI_PAUSE" }, NameIndices = new[] { 1 } } },
        };

        byte[] bytes = Engine_BgfWriter.Write(document);
        Engine_BgfDocument back = Engine_BgfDocument.Parse(bytes);

        Assert.Equal((1280, 720), (back.CanvasWidth, back.CanvasHeight));
        // The writer counted what it wrote: one plain element, one component, two strings.
        Assert.Equal((1u, 1u, 2u), (back.MemoryCounts[0], back.MemoryCounts[1], back.MemoryCounts[6]));
        // The float travels as its raw 32-bit pattern and must come back as exactly 0.5.
        Assert.True(back.Elements[0].TryGetAttribute("opacity", out BgfAttribute faded));
        Assert.Equal(0.5f, faded.AsFloat());
        Assert.Equal(0xABCDu, back.Elements[1].ComponentExtra);
        Assert.True(back.Elements[1].TryGetAttribute(text, out BgfAttribute caption));
        Assert.Equal("GUI_PAUSE", back.Strings[caption.AsStringIndex()]);
        Assert.Equal(new[] { "GUI_PAUSE" }, Assert.Single(back.Contracts).Names);

        // Another version of the format is refused.
        bytes[17] = 4;
        // The exact message is asserted, so it must name the version number that was read.
        Assert.Equal("bgf: unsupported version 4", Assert.Throws<InvalidDataException>(() => Engine_BgfDocument.Parse(bytes)).Message);
    }

    [Fact]
    public void BgfWriter_DecodedAnimationsAddedBesideUndecodedBytes_WriteAndParseBack()
    {
        // AnimationRaw holds bytes the parser does not decode; the decoded Animations list sits
        // beside them and must still survive the round trip.
        var document = new Engine_BgfDocument
        {
            BigEndian = true, Version = 3, CanvasWidth = 1280, CanvasHeight = 720,
            Elements = new[] { new BgfElement { NameHash = 0x1111, ParentOrdinal = -1, ObjectId = 1, Type = BgfElementType.Node } },
            AnimationRaw = new byte[] { 1, 2, 3, 4, 5 },
            Animations = new[] { new BgfAnimation { ElementOrdinal = 0, AttributeId = 7, Keys = new[] { new BgfAnimationKey(0f, 1f, 0f, 1f, 0f, 1f) } } },
        };

        Engine_BgfDocument back = Engine_BgfDocument.Parse(Engine_BgfWriter.Write(document));

        Assert.Equal(7u, Assert.Single(back.Animations).AttributeId);
    }

    [Fact]
    public void CommandSet_ParsesTheGamesVerbsAndRefusesAVerbOnAnotherList()
    {
        var set = new Engine_UiCommandSet();
        var ran = new List<string>();
        // Every verb shares this handler, which logs the full command and the argument split off
        // it, so the log shows only commands that reached a handler.
        Engine_UiCommandHandler record = (argument, context) =>
        {
            ran.Add(context.Command + " -> " + argument);
            return Engine_UiCommandResult.Done;
        };
        foreach (Engine_UiVerb verb in new[] { Engine_UiVerbs.Opens, Engine_UiVerbs.Lua, Engine_UiVerbs.SettingSet, Engine_UiVerbs.ScreenBack, Engine_UiVerbs.QuitToDesktop })
            Assert.True(set.Register(verb, record));
        // A mod may add a verb, but not take one the game owns.
        Assert.False(set.Register(Engine_UiVerbs.Opens with { Owner = "cool_mod" }, record));
        // A new verb with its own prefix and owner is accepted.
        Assert.True(set.Register(new Engine_UiVerb("Mod:lua:shop:", "Mod:lua:shop:<item>", "buys", Engine_UiVerbs.Anywhere, "shop_mod"), record));

        // Match returns the verb and the text after its prefix, or null when no verb fits.
        Assert.Equal((Engine_UiVerbs.SettingSet, "volume=3"), set.Match("setting:set:volume=3")!.Value);
        // The longest verb a command starts with names it; an exact verb matches only whole.
        Assert.Equal(("shop_mod", "sword"), (set.Match("Mod:lua:shop:sword")!.Value.Verb.Owner, set.Match("Mod:lua:shop:sword")!.Value.Argument));
        // "Mod:lua:shop:" does not prefix this command, so the shorter Lua verb wins and
        // everything after "Mod:lua:" becomes the argument.
        Assert.Equal((Engine_UiVerbs.Lua, "other:1"), set.Match("Mod:lua:other:1")!.Value);
        // ScreenBack is an exact verb, so trailing text stops it from matching at all.
        Assert.Null(set.Match("screen:back:x"));

        var pause = new Engine_UiCommandContext(Engine_UiCommandList.Pause);
        // A command no verb matches is reported as not ours rather than refused.
        Assert.Equal(Engine_UiCommandOutcome.NotOurs, set.Run("Unknown:thing", pause).Outcome);
        // The refusal text names the verb, the list it runs on and the list of the context.
        Assert.Equal(Engine_UiCommandResult.Refused("'QuitToDesktop' runs on the front-end list only; this row is on the pause list"),
            set.Run("QuitToDesktop", pause));
        Assert.Equal(Engine_UiCommandResult.Done, set.Run("Opens:inventory", pause));
        // Only the Opens command reached the handler; the refused run never called it.
        Assert.Equal(new[] { "Opens:inventory -> inventory" }, ran);
    }

    [Fact]
    public void HudLayout_ThePlayersMovesPlaceAPieceInAnyWindow()
    {
        var layout = new Engine_HudLayout()
            .Add(new Engine_HudLayout.Piece("health", "HealthBar", Engine_HudLayout.Anchor.TopLeft, new Vector2(10, 20)))
            .Add(new Engine_HudLayout.Piece("money", "Money", Engine_HudLayout.Anchor.TopRight, new Vector2(-40, 20), Placed: false));
        // The player file moves "money" to anchor (1, 1) with offset (-40, -30).
        var moves = Engine_HudModLayout.ParsePlayerFile("""{ "pieces": { "money": { "anchor": [1, 1], "offset": [-40, -30] } } }""");

        // ApplyMoves returns how many pieces it moved, here one, and marks the unplaced piece as
        // placed.
        Assert.Equal(1, layout.ApplyMoves(moves, "player"));

        Engine_HudLayout.Piece money = layout.Find("money")!.Value;
        Assert.True(money.Placed);
        // At the reference height an offset is placed as it is, in the centred, y-up canvas.
        Assert.Equal(new Vector2(-630, 340), Engine_HudLayout.Place(layout.Find("health")!.Value, new Vector2(1280, 720)));
        // Anchor (1, 1) is the bottom-right corner (640, -360); the offset's y runs downward, so
        // 640 - 40 = 600 and -360 + 30 = -330, while health gives -640 + 10 = -630 and 360 - 20 =
        // 340.
        Assert.Equal(new Vector2(600, -330), Engine_HudLayout.Place(money, new Vector2(1280, 720)));
        // A window half as tall places the offset at about half its size.
        Vector2 small = Engine_HudLayout.Place(money, new Vector2(640, 360));
        // Exact halving would give (300, -165); the placement lands within a quarter pixel of that
        // and is checked to two decimals.
        Assert.Equal(299.78, small.X, 2);
        Assert.Equal(-164.83, small.Y, 2);
    }
}
