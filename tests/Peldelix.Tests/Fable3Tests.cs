/*
 * Checks the Fable 3 models that turn the game's raw option words, stated text and button presses
 * into rows and answer strings, without the engine. OptionsWords builds the word array that
 * Fable3OptionsModel.Parse reads, and Resolve marks resolved tags by wrapping them in angle
 * brackets. The mini-game bar test replays Lua calls with their named parameters into
 * Fable3MiniGameBar.
 */
using System.Collections.Generic;
using Peldelix.Titles.Fable3;
using Xunit;

namespace Peldelix.Tests;

/// <summary>The Fable 3 title's engine-free jobs: the options box read from the game's words, the
/// and the answers its boxes and menus post.</summary>
public sealed class Fable3Tests
{
    private static string Resolve(string tag) => "<" + tag + ">";

    /// <summary>
    /// Only word 1 (the page) and word 14 (saving allowed, 1 or 0) vary between tests; the other
    /// words set here stay fixed.
    /// </summary>
    private static uint[] OptionsWords(int page, bool canSave)
    {
        var words = new uint[Fable3OptionsModel.Words];
        words[0] = 0x1234; words[1] = (uint)page; words[2] = 1;
        words[3] = 1; words[6] = 2; words[7] = 1;
        words[14] = canSave ? 1u : 0u;
        return words;
    }

    [Fact]
    public void OptionsSettingsPageShowsTheGameWordsAsRows()
    {
        var snapshot = Fable3OptionsModel.Parse(OptionsWords(Fable3OptionsModel.PageGameSettings, true), new[] { 0.5f, 1f, 0f, 0.9f });
        var rows = Fable3OptionsModel.Rows(snapshot, Resolve, [], _ => null!);

        // The settings page yields nine rows, and the float 0.5 shows on row 3 as 50%.
        Assert.Equal(9, rows.Count);
        Assert.Equal(("Controller", "<TEXT_GUI_OPTIONS_ON>"), (rows[0].Name, rows[0].Value));
        Assert.Equal(("Subtitles", "<TEXT_GUI_OPTIONS_OFF>"), (rows[1].Name, rows[1].Value));
        Assert.Equal("<GUI_OPTIONS_BCRUMB_MEDIUM>", rows[4].Value);
        Assert.EndsWith("50%", rows[3].Value);
        Assert.Equal("<GUI_SCREEN_OPTIONS_AUDIO_HIFI>", rows[8].Value);
    }

    [Fact]
    public void OptionsSavePageGhostsSaveWhenTheGameForbidsIt()
    {
        var stated = new Dictionary<string, string> { ["Options.Sections.SaveManagement.SelectionText.Save&Continue"] = "Save now" };
        var snapshot = Fable3OptionsModel.Parse(OptionsWords(Fable3OptionsModel.PageSaveManagement, false), new float[4]);
        // Stated text replaces the resolved tag for the Save row. The Load row has no stated text
        // and shows its resolved tag.
        var rows = Fable3OptionsModel.Rows(snapshot, Resolve, [], path => stated.GetValueOrDefault(path)!);

        Assert.Equal(2, rows.Count);
        Assert.Equal("Save now", rows[0].Label);
        // Word 14 set to 0 ghosts the Save row only.
        Assert.True(rows[0].Ghosted);
        Assert.False(rows[1].Ghosted);
        Assert.Equal("<GUI_SCREEN_LOAD_MANGEMENT>", rows[1].Label);
    }

    [Fact]
    public void BoxAnswersAnswerEachOwnedKind()
    {
        var a = new Fable3BoxAnswers.Press(true, false, false, false, false, false, false, false);
        var b = a with { A = false, B = true };

        // A box answer is "box:", the id in eight uppercase hex digits, then 0 for A or 1 for B.
        Assert.Equal("box:00C0FFEE:0", Fable3BoxAnswers.ForBox("question", 0xC0FFEE, a, 0, false));
        Assert.Equal("box:00C0FFEE:1", Fable3BoxAnswers.ForBox("question", 0xC0FFEE, b, 0, false));
        // On A, an adjuster answers with the value passed in, 7 here.
        Assert.Equal("adjuster:00000010:7", Fable3BoxAnswers.ForBox("adjuster", 0x10, a, 7, false));
        // A message box ignores B unless the last flag is set.
        Assert.Null(Fable3BoxAnswers.ForBox("message", 0x10, b, 0, false));
        Assert.Equal("box:00000010:1", Fable3BoxAnswers.ForBox("message", 0x10, b, 0, true));
        Assert.False(Fable3BoxAnswers.Owns("noninteractive"));
        Assert.True(Fable3BoxAnswers.Owns("adjuster"));
    }

    [Fact]
    public void BoxAnswersStepAndPickMenus()
    {
        // MenuStep wraps: down from the last of three goes to 0, up from 0 goes to 2, and an empty
        // menu stays at 0.
        Assert.Equal(0, Fable3BoxAnswers.MenuStep(2, 3, down: true));
        Assert.Equal(2, Fable3BoxAnswers.MenuStep(0, 3, down: false));
        Assert.Equal(0, Fable3BoxAnswers.MenuStep(0, 0, down: true));
        Assert.Equal("menubox:2", Fable3BoxAnswers.MenuPick(2));
        var accept = Fable3BoxAnswers.OptionsAction(new Fable3BoxAnswers.Press(true, false, false, false, false, false, false, false));
        Assert.Equal("ScreenAction:74", Fable3BoxAnswers.Options(accept!.Value));
        // With no button pressed there is no options action.
        Assert.Null(Fable3BoxAnswers.OptionsAction(default));
    }

    [Fact]
    public void MiniGameBar_ShownTwice_TwoBlackButtonsKeepTheirOwnPlaces()
    {
        var bar = new Fable3MiniGameBar();
        var none = new Dictionary<string, Fable3LuaParameter>();
        bar.Run("g_MiniGameBar:Show()", none);
        bar.Run("g_MiniGameBar:Show()", none);
        // Each black button gets position 0 or 1 in Float1 and its own index in Float3.
        foreach (var (position, index) in new[] { (0f, 1f), (1f, 2f) })
            bar.Run("g_MiniGameBar:SpawnButton()", new Dictionary<string, Fable3LuaParameter>
            {
                ["String1"] = new("Bl", null), ["Float1"] = new(null, position),
                ["Float2"] = new(null, 1f), ["Float3"] = new(null, index),
            });

        var blacks = bar.Elements.Where(e => e.Colour == Fable3MiniGameBar.Colour.Black).Select(e => e.X);
        // Positions 0 and 1 land at X -310 and 310 even though Show ran twice.
        Assert.Equal(new float?[] { -310f, 310f }, blacks);
    }
}
