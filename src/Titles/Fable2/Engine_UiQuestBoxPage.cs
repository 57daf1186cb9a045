using System;
using System.Collections.Generic;

namespace Peldelix.Titles.Fable2;

/// <summary>
/// A quest giver's statement of their case, for the quest box page: its fields are read off a
/// stated box and turned into the page's values, visibility and slides.
/// </summary>
public static class Engine_UiQuestBoxPage
{
    public const uint ScreenId = 5;
    /// <summary>Entries beneath the root, and the root itself.</summary>
    private const string Elements = "elements.";
    private const string Root = "#0";

    /// <summary>One quest giver's statement, read off a box of layout four.</summary>
    public sealed record Statement(int Type, int RiskLevel, string Description, string Occupation,
        string Appearance, string Features, string TargetName, string Whereabouts, string Reason,
        string Condition1, string Condition2, int Conditions);

    /// <summary>The box's statement, with each field resolved through Babel; null for any other box.</summary>
    public static Statement? Of(Peldelix.Ui.Engine_UiStatedBoxes.Box? box, Peldelix.Text.Engine_BabelDatabase? strings)
    {
        static string Text(Peldelix.Ui.Engine_UiStatedBoxes.Box box, int field, Peldelix.Text.Engine_BabelDatabase? strings)
        {
            return Peldelix.Ui.Engine_UiGuiText.Resolve(box.Field(field), strings);
        }
        // Only layout four holds a statement, so any other kind, or no box at all, gives null.
        if (box is null || box.Kind != 4)
        {
            return null;
        }
        // Number(2) is the condition count, and fields 3 and 4 are read only when the count covers
        // them. A count above two still yields only two conditions.
        int conditions = box.Number(2);
        // Type and risk come from numbers 0 and 1. The description is taken from Body as it
        // stands, without Resolve.
        return new Statement(
            box.Number(0), box.Number(1), box.Body,
            Text(box, 5, strings), Text(box, 6, strings), Text(box, 7, strings), Text(box, 8, strings),
            Text(box, 9, strings), Text(box, 10, strings),
            conditions > 0 ? Text(box, 3, strings) : string.Empty,
            conditions > 1 ? Text(box, 4, strings) : string.Empty,
            conditions);
    }

    /// <summary>
    /// The statement as rendered values: the description, the details under the group, and the
    /// conditions. No Remember line.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Values(Statement? stated)
    {
        var values = new Dictionary<string, string>();
        // With no statement, all three outputs are empty dictionaries, so nothing on the page is
        // changed.
        if (stated is null)
        {
            return values;
        }
        values["elements.QuestDescription"] = stated.Description;
        values["elements.DetailsGroup.OccupationAmount"] = stated.Occupation;
        values["elements.DetailsGroup.AppearanceAmount"] = stated.Appearance;
        values["elements.DetailsGroup.FeaturesAmount"] = stated.Features;
        values["elements.DetailsGroup.NameAmount"] = stated.TargetName;
        values["elements.DetailsGroup.WhereaboutsAmount"] = stated.Whereabouts;
        values["elements.DetailsGroup.ReasonAmount"] = stated.Reason;
        // Both conditions are always written, and one beyond the count is empty text; Active
        // decides whether it shows.
        values["elements.Condition1"] = stated.Condition1;
        values["elements.Condition2"] = stated.Condition2;
        return values;
    }

    /// <summary>
    /// Visibility: the Remember heading and each condition while the statement holds that many.
    /// </summary>
    public static IReadOnlyDictionary<string, bool> Active(Statement? stated)
    {
        var active = new Dictionary<string, bool>();
        if (stated is null)
        {
            return active;
        }
        // Remember shows with the first condition, so a count of zero or less hides all three.
        active["elements.Remember"] = stated.Conditions > 0;
        active["elements.Condition1"] = stated.Conditions > 0;
        active["elements.Condition2"] = stated.Conditions > 1;
        return active;
    }

    /// <summary>
    /// Which slide each element group shows: the statement's type on the root, and the 1-5 risk
    /// level on Stars. Other risk levels leave Stars unset.
    /// </summary>
    public static IReadOnlyDictionary<string, int> Slides(Statement? stated)
    {
        var slides = new Dictionary<string, int>();
        if (stated is null)
        {
            return slides;
        }
        // A type of zero or less leaves the root's slide unset.
        if (stated.Type > 0)
        {
            slides[Root] = stated.Type;
        }
        int stars = stated.RiskLevel;
        if (stars is >= 1 and <= 5)
        {
            // Risk levels map onto slides 6 to 10, so risk 1 gives slide 6 and risk 5 gives slide
            // 10.
            slides["elements.Stars"] = stars + 5;
        }
        return slides;
    }
}
