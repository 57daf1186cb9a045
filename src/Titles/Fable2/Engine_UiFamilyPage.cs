using System.Collections.Generic;
using Peldelix.Host;
using Peldelix.Text;

namespace Peldelix.Titles.Fable2;

// The family screen.  One page serves every family member; the values under each
// path are filled from the family ordinal it was asked about.
public static class Engine_UiFamilyPage
{
    const string Title = "FamilyPage.Contents.PageTitle";
    const string Children = "FamilyPage.Contents.Group.ChildrenNames";
    const string Region = "FamilyPage.Contents.Group.Stats.RegionName";
    const string Distance = "FamilyPage.Contents.Group.Stats.DistanceAmount";
    const string Travel = "FamilyPage.Contents.Group.Stats.TravelAmount";
    const string Note = "FamilyPage.Contents.Group.Stats.Note";
    const string DailyUpkeep = "FamilyPage.Contents.Group.Stats.DailyUpkeepAmount";
    const string TotalUpkeep = "FamilyPage.Contents.Group.Stats.TotalUpkeepAmount";
    const string Happiness = "FamilyPage.Contents.Group.Stats.OverallHappinessAmount";
    const string HomeHappiness = "FamilyPage.Contents.Group.Stats.HomeHappinessAmount";
    const string UpkeepHappiness = "FamilyPage.Contents.Group.Stats.UpkeepHappinessAmount";

    // The prompt button the screen shows and its text.
    public const string AButton = "FamilyPage.Contents.AButton";
    const string AButtonText = "FamilyPage.Contents.AButton.ButtonText";

    // Whether that button is shown: only when the family member has a prompt.
    public static bool PromptShown(uint ordinal)
    {
        // A member the bridge does not know never shows the button.
        var d = Fable2Bridge.GetFamilyDetails(ordinal);
        return d.Known && d.Prompt.Length > 0;
    }
    public static void Fill(Dictionary<string, string> values, uint ordinal, Engine_BabelDatabase strings)
    {
        var d = Fable2Bridge.GetFamilyDetails(ordinal);
        // For an unknown member the dictionary keeps whatever it already held under these paths.
        if (!d.Known) return;
        values[Title] = d.Name;
        values[Children] = d.Children;
        values[Distance] = d.Distance;
        values[Travel] = d.Travel;
        values[Note] = d.Note;
        values[DailyUpkeep] = d.DailyUpkeep;
        values[TotalUpkeep] = d.TotalUpkeep;
        values[Happiness] = d.Happiness;
        values[HomeHappiness] = d.HomeHappiness;
        values[UpkeepHappiness] = d.UpkeepHappiness;
        // The region and the prompt are string keys, which the strings resolve.
        values[Region] = d.Region.Length > 0 && strings?.TryGetString(d.Region, out var r) == true ? r : string.Empty;
        values[AButtonText] = d.Prompt.Length > 0 && strings?.TryGetString(d.Prompt, out var p) == true ? p : string.Empty;
    }
}
