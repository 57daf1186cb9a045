using Peldelix.Titles.Fable3;
using Xunit;

namespace Peldelix.Tests;

// The Fable 3 screens composed by Fable3ScreenModel: the hero status and the save menu.
public class Fable3ScreensTests
{
    // The hero status screen composed from what the game states: pips for the first section, a
    // slider for the second, and the titles of the third, a hidden value dropping its row.
    [Fact]
    public void HeroStatusScreenShowsTheStatedStatsAndDropsAHiddenRow()
    {
        var stated = new Dictionary<string, Fable3ScreenModel.Probe>
        {
            ["HeroStatus.Section1.Values.Strength"] = new(4, false, null, null),
            ["HeroStatus.Section1.Values.Will"] = new(9, false, null, null),
            ["HeroStatus.Section2.Values.Morality"] = new(null, false, null, 470f),
            ["HeroStatus.Section3.Titles.Melee"] = new(null, false, "Swordsman", null),
            ["HeroStatus.Section3.Values.Melee"] = new(3, false, null, null),
            ["HeroStatus.Section3.Titles.Ranged"] = new(null, false, "Marksman", null),
            ["HeroStatus.Section3.Values.Ranged"] = new(2, true, null, null),
            ["HeroStatus.Section3.Titles.Spell"] = new(null, false, "Apprentice", null),
        };

        Fable3ScreenPage page = Fable3ScreenModel.Compose(Fable3ScreenModel.HeroStatus, stated, new Fable3ScreenState(), tag => "<" + tag + ">")!.Value;

        Assert.Equal("<GUI_TEXT_HERO_STATUS_TITLE>", page.Title);
        Assert.Equal(new[] { "Strength", "Will", "Morality", "Melee", "Spell" }, page.Rows.Select(row => row.Name));
        Assert.Equal("<TEXT_GUI_STRENGTH>    ■■■■□□", page.Rows[0].Line);
        // Six pips at most.
        Assert.Equal("<TEXT_GUI_WILL>    ■■■■■■", page.Rows[1].Line);
        Assert.Equal("<TEXT_GUI_MORALITY>    ■■■■■■■■■□□□□□□□□□□□  47%", page.Rows[2].Line);
        Assert.Equal("Swordsman    ■■■", page.Rows[3].Line);
        Assert.Equal("Apprentice", page.Rows[4].Line);
    }

    // The save menu offers its accept only while the game allows saving.
    [Fact]
    public void SaveMenuOffersAcceptOnlyWhileSavingIsAllowed()
    {
        var stated = new Dictionary<string, Fable3ScreenModel.Probe>
        {
            ["SaveMenu.Title"] = new(null, false, "Save", null),
            ["SaveMenu.Slots.Slot1"] = new(null, false, "Bowerstone", null),
        };

        Fable3ScreenPage allowed = Fable3ScreenModel.Compose("SaveMenu", stated, new Fable3ScreenState { SaveAllowed = true }, tag => tag)!.Value;
        Fable3ScreenPage refused = Fable3ScreenModel.Compose("SaveMenu", stated, new Fable3ScreenState { SaveAllowed = false }, tag => tag)!.Value;

        Assert.Equal(new[] { "A", "B" }, allowed.Prompts.Select(prompt => prompt.Button));
        Assert.Equal(new[] { "B" }, refused.Prompts.Select(prompt => prompt.Button));
    }
}
