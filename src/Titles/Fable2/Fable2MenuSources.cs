namespace Peldelix.Titles.Fable2;

using System.Collections.Generic;
using Peldelix.Ui;

/// <summary>
/// Registers the row sources of the game's menu lists.
/// </summary>
public static class Fable2MenuSources
{
    /// <summary>The source key the shop lists register under.</summary>
    public const string ShopSource = "shop";
    /// <summary>The action prefix <see cref="ShopRows"/> gives every row with an id.</summary>
    public const string ShopAction = "Shop:";

    /// <summary>
    /// Each key binds a menu list to the function that supplies its rows.
    /// </summary>
    public static void Register()
    {
        Engine_UiMenuSources.RegisterGame("inventory", Engine_UiInventorySource.Rows);
        Engine_UiMenuSources.RegisterGame("weapons", Engine_UiInventorySource.Weapons);
        Engine_UiMenuSources.RegisterGame("quests", Engine_UiQuestSource.Quests);
        Engine_UiMenuSources.RegisterGame("jobs", Engine_UiQuestSource.Jobs);
        Engine_UiMenuSources.RegisterGame("regions", Engine_UiQuestSource.Regions);
        Engine_UiMenuSources.RegisterGame("sales", Engine_UiQuestSource.Sales);
        Engine_UiMenuSources.RegisterGame("family", Engine_UiQuestSource.Family);
        Engine_UiMenuSources.RegisterGame("properties", Engine_UiPropertySource.Rows);
        Engine_UiMenuSources.RegisterGame("abilities", Engine_UiAbilitySource.Rows);
        Engine_UiMenuSources.RegisterGame("expressions", Engine_UiModListSources.ExpressionRows);
        Engine_UiMenuSources.RegisterGame("spells_known", Engine_UiModListSources.SpellRows);
        Engine_UiMenuSources.RegisterGame(ShopSource, ShopRows);
    }

    /// <summary>
    /// The captured rows of a shop list. Each row with an id gets a command naming whether the list
    /// buys or sells, so a mod can tell the two apart.
    /// </summary>
    public static IReadOnlyList<Engine_UiMenuSources.Row> ShopRows(string group)
    {
        var rows = Engine_UiMenuSources.CaptureRows(group);
        // An empty capture is returned as is, without a copy.
        if (rows.Count == 0) return rows;
        // Only group names starting with Sell, in any case, are selling lists. Every other group
        // buys.
        bool sell = group.StartsWith("Sell", System.StringComparison.OrdinalIgnoreCase);
        var acted = new List<Engine_UiMenuSources.Row>(rows.Count);
        foreach (var row in rows)
            acted.Add(row.Id == 0 ? row : row with { Command = $"{ShopAction}{(sell ? "sell" : "buy")}:{row.Id}" });
        return acted;
    }
}
