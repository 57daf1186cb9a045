using Peldelix.Titles.Fable2;
using Peldelix.Ui;
using Xunit;

namespace Peldelix.Tests;

/// <summary>The Fable 2 menu templates over the game's population tables.</summary>
public sealed class Fable2MenuPopulationTests
{
    [Fact]
    public void Authored_defaults_over_the_population_tables_give_the_shipped_table_menus()
    {
        // Apply lays the shipped text over the tables; AuthoredDefaults edits the tables in place.
        // Each table menu must come out the same both ways.
        var shipped = new Engine_UiTemplateSet();
        Fable2UiTemplates.Apply(shipped);
        var authored = Fable2UiTemplates.AuthoredDefaults();

        Assert.NotEmpty(Engine_UiMenuPopulation.All);
        foreach (var table in Engine_UiMenuPopulation.All)
        {
            Assert.Equal(
                Engine_UiTemplateJson.Write(Engine_UiTemplateJson.MenuJson(shipped.Menus[table.Script])),
                Engine_UiTemplateJson.Write(Engine_UiTemplateJson.MenuJson(authored.Menus[table.Script])));
        }
        Assert.Same(Engine_UiMenuPopulation.All[0], Engine_UiMenuPopulation.For("OptionsMenu"));
        Assert.Null(Engine_UiMenuPopulation.For("AbilitiesMenu"));
    }
}
