using System;
using System.Collections.Generic;
using Godot;

namespace Peldelix.Ui;

/// <summary>
/// The model's rule for a screen whose menu is one <c>ExpandableMenu</c> element's
/// <c>Buttons</c> group: the group's direct children are the buttons, each carrying a
/// <c>Title</c> under its <c>Icon</c>.
/// </summary>
public static class Engine_ExpandableMenuItems
{
    /// <summary>
    /// The element's name.
    /// </summary>
    public const string MenuElementName = "ExpandableMenu";
    public const string ButtonGroupName = "Buttons";
    public const string IconName = "Icon";
    public const string TitleName = "Title";

    /// <summary>
    /// The attribute that names the script populating the menu.
    /// </summary>
    public const string PopulationScriptAttribute = "MenuPopulationScript";

    /// <summary>
    /// TitleOrdinal is -1 and Authored is empty when a button has no Title under an Icon.
    /// </summary>
    public readonly record struct Button(int Ordinal, string Name, int TitleOrdinal, string Authored);

    /// <summary>
    /// The buttons in child order, with the text tag of each button's title. Empty when the
    /// screen carries no <c>ExpandableMenu</c>.
    /// </summary>
    public static IReadOnlyList<Button> Read(Engine_UiScreen? screen)
    {
        var result = new List<Button>();
        if (screen == null) return result;
        // Only the first ExpandableMenu that has a Buttons group is read.
        var group = FindGroup(screen);
        if (group == null) return result;

        // Every direct child counts as a button, with or without a title.
        foreach (var button in group.Children)
        {
            var title = FindTitle(button);
            result.Add(new Button(
                button.Ordinal,
                button.Name,
                title?.Ordinal ?? -1,
                title?.Text?.Tag ?? string.Empty));
        }
        return result;
    }

    /// <summary>
    /// The string the menu element was authored with for its population script; empty when
    /// the element omits it.
    /// </summary>
    public static string PopulationScriptOf(Engine_UiScreen? screen)
    {
        var document = screen?.Document;
        if (document == null) return string.Empty;
        // The document check above proves screen is non-null here.
        foreach (var node in screen!.Nodes)
            if (string.Equals(node.Name, MenuElementName, StringComparison.Ordinal)
                && node.Ordinal >= 0 && node.Ordinal < document.Elements.Length
                && document.Elements[node.Ordinal].TryGetAttribute(PopulationScriptAttribute, out var attribute)
                && attribute.Type == BgfValueType.String)
                return document.GetString(attribute.AsStringIndex());
        return string.Empty;
    }

    /// <summary>
    /// ExpandableMenu elements without a Buttons group are skipped.
    /// </summary>
    public static UiNode? FindGroup(Engine_UiScreen screen)
    {
        foreach (var element in screen.Nodes)
            if (string.Equals(element.Name, MenuElementName, StringComparison.Ordinal))
                foreach (var child in element.Children)
                    if (string.Equals(child.Name, ButtonGroupName, StringComparison.Ordinal))
                        return child;
        return null;
    }

    private static UiNode? FindTitle(UiNode button)
    {
        // The Title must be a grandchild under an Icon. The first Icon that holds one wins.
        foreach (var child in button.Children)
            if (string.Equals(child.Name, IconName, StringComparison.Ordinal))
                foreach (var grandchild in child.Children)
                    if (string.Equals(grandchild.Name, TitleName, StringComparison.Ordinal))
                        return grandchild;
        return null;
    }

    public static string Describe(IReadOnlyList<Button> buttons)
        => buttons.Count == 0 ? "no ExpandableMenu on this screen" : $"{buttons.Count} button(s) in the pool";
}
