/*
 * Turns the quest log, the recorded quest travel and Babel strings into text for the Quests, Jobs
 * and Sales pages, writing into a dictionary keyed by element path. Blank clears the page keys,
 * FillSale writes one sale, and Fill finds a quest's log entry and builds either the Quests page
 * body through QuestBodyText or the Jobs page lines through FillJob. For a job, Fill calls
 * SetQuestTravel before FillJob and JobPromptShown read the travel back with GetQuestTravel, so
 * those reads depend on that earlier call. A Babel key or tag the database lacks, or a null
 * database, yields an empty string instead of failing.
 */
using System;
using System.Collections.Generic;

namespace Peldelix.Titles.Fable2;

/// <summary>
/// Fills the Quests, Jobs and Sales pages of the world map's menu with text built from the quest
/// log and the Babel string database. A quest with no log entry gets only its title.
/// </summary>
public static class Engine_UiQuestPages
{
    /// <summary>
    /// These are element paths used as keys in the values dictionary; the *Tag constants are Babel
    /// tags passed to Babel.
    /// </summary>
    public const string SaleTitle = "SalesPage.Contents.PageTitle";
    public const string SaleBody = "SalesPage.Contents.Description";
    private const string DaysLeftTag = "GUI_SCREEN_WORLD_MAP_SALES_NUMBER_OF_DAYS_LEFT";
    private const string PriceUpTag = "GUI_SCREEN_WORLD_MAP_SALES_PAGE_PRICE_INCREASE";
    private const string PriceDownTag = "GUI_SCREEN_WORLD_MAP_SALES_PAGE_PRICE_DECREASE";
    private const string QuestTitle = "QuestsPage.Contents.PageTitle";
    private const string QuestBody = "QuestsPage.Contents.Description";
    private const string JobTitle = "JobsPage.Contents.PageTitle";
    private const string JobDescription = "JobsPage.Contents.Description";
    private const string JobObjective = "JobsPage.Contents.Objective";
    private const string JobTime = "JobsPage.Contents.Lines.Time";
    private const string JobRegion = "JobsPage.Contents.Lines.RegionName";
    private const string JobDistance = "JobsPage.Contents.Lines.DistanceAmount";
    private const string JobTravel = "JobsPage.Contents.Lines.TravelAmount";
    public const string JobAButton = "JobsPage.Contents.AButton";
    private const string JobAButtonText = "JobsPage.Contents.AButton.ButtonText";
    public const string JobStarRating = "JobsPage.Contents.StarRating";
    public const string JobStars = "JobsPage.Contents.Stars";
    /// <summary>
    /// These are markup tokens spliced into page text; Parameter is the placeholder that Task
    /// replaces with the quest's objective number.
    /// </summary>
    private const string Break = "<br>";
    private const string HeadOpen = "<s1>";
    private const string HeadClose = "</s1>";
    private const string Gold = "<gold_img>";
    private const string Bullet = "<bullet.img>";
    private const string Parameter = "%1";
    private const string PrimaryTag = "GUI_SCREEN_WORLD_MAP_QUESTS_THIS_IS_YOUR_PRIMARY_QUEST";
    private const string ActiveTag = "GUI_SCREEN_WORLD_MAP_QUESTS_THIS_QUEST_IS_ACTIVE";
    private const string RewardsTag = "GUI_SCREEN_WORLD_MAP_QUESTS_PAGE_REWARDS";
    private const string MoneyTag = "GUI_SCREEN_WORLD_MAP_QUESTS_PAGE_MONEY";
    private const string RenownTag = "GUI_SCREEN_WORLD_MAP_QUESTS_PAGE_RENOWN";
    private const string CurrentTaskTag = "GUI_SCREEN_WORLD_MAP_QUESTS_PAGE_CURRENT_TASK";
    private const string CompletedTasksTag = "GUI_SCREEN_WORLD_MAP_QUESTS_PAGE_COMPLETED_TASKS";
    private const string DescriptionTag = "GUI_SCREEN_WORLD_MAP_QUESTS_PAGE_DESCRIPTION";

    /// <summary>Clears the quest, job and sale pages.</summary>
    public static void Blank(Dictionary<string, string> values)
    {
        // Each key is set to empty rather than removed, so every page key stays present after
        // clearing.
        values[QuestTitle] = string.Empty;
        values[QuestBody] = string.Empty;
        values[JobTitle] = string.Empty;
        values[JobDescription] = string.Empty;
        values[JobObjective] = string.Empty;
        values[JobTime] = string.Empty;
        values[JobRegion] = string.Empty;
        values[JobDistance] = string.Empty;
        values[JobTravel] = string.Empty;
        values[SaleTitle] = string.Empty;
        values[SaleBody] = string.Empty;
    }

    /// <summary>
    /// Writes a sale into the Sales page: its name as the title, then its description, region,
    /// days left and price change as a percentage.
    /// </summary>
    public static void FillSale(Dictionary<string, string> values, Peldelix.Host.HostBridge.Sale sale,
        Peldelix.Text.Engine_BabelDatabase strings)
    {
        // Key falls back to empty, so a sale whose name key is missing shows a blank title.
        values[SaleTitle] = Key(strings, sale.NameKey);
        var body = new System.Text.StringBuilder();
        body.Append(Key(strings, sale.DescriptionKey)).Append(Break).Append(Break);
        body.Append(Key(strings, sale.RegionKey)).Append(Break).Append(Break);
        // The count is formatted with the invariant culture and wrapped in " <s1>" and " </s1>"
        // written inline, with spaces, rather than through Heading.
        body.Append(Babel(strings, DaysLeftTag)).Append(" <s1>")
            .Append(sale.DaysLeft.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(" </s1>")
            .Append(Break).Append(Break);
        // The change is derived from the multiplier. For example, 1.25 gives 25 and prints "25",
        // 1.125 gives "12.5", and 0.8 gives about -19.999998, which "0.#" rounds to "-20". The
        // heading is chosen by IsShortage, not by the sign of this number.
        float percent = (sale.Multiplier - 1f) * 100f;
        body.Append(Babel(strings, sale.IsShortage ? PriceUpTag : PriceDownTag))
            .Append(" <s1>").Append(percent.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture))
            .Append("%</s1>").Append(Break).Append(Break);
        values[SaleBody] = body.ToString();
    }

    /// <summary>Whether the recorded travel is for this quest and carries a prompt.</summary>
    public static bool JobPromptShown(uint definition)
    {
        // This is true only when the bridge's recorded travel matches this definition and its
        // prompt is non-empty.
        var journey = Fable2Bridge.GetQuestTravel();
        return journey.IsFor(definition) && journey.Prompt.Length > 0;
    }

    /// <summary>A Babel key's value, or empty for a key the database lacks.</summary>
    private static string Key(Peldelix.Text.Engine_BabelDatabase strings, uint key)
    {
        // A null database or a missing key both return empty.
        return strings is not null && strings.TryGetString(key, out string value) ? value : string.Empty;
    }

    /// <summary>
    /// Writes one quest's contents into the Quests or Jobs page. A quest missing from the log gets
    /// only its title.
    /// </summary>
    public static void Fill(Dictionary<string, string> values, uint definition, bool job, string title,
        Peldelix.Text.Engine_BabelDatabase strings)
    {
        // This is a linear scan of the log. If several entries share the record id, the first one
        // wins.
        Fable2Bridge.QuestEntry? log = null;
        foreach (var entry in Fable2Bridge.GetQuestLog())
        {
            if (entry.RecordId == definition)
            {
                log = entry;
                break;
            }
        }
        // With no log entry, only the title key is written. The body and job lines keep whatever
        // they held before.
        if (!log.HasValue)
        {
            values[job ? JobTitle : QuestTitle] = title;
            return;
        }
        var quest = log.Value;
        if (job)
        {
            // Recording travel here comes before FillJob, which reads it back through
            // GetQuestTravel.
            Fable2Bridge.SetQuestTravel(definition);
        }
        // The last task in this list is the current one, and every earlier task counts as
        // completed.
        var tasks = Fable2Bridge.GetQuestTasks(definition);
        string description = Engine_UiQuestSource.DescriptionOf(definition);
        if (job)
        {
            FillJob(values, quest, tasks, title, description, strings);
            return;
        }
        values[QuestTitle] = title;
        values[QuestBody] = QuestBodyText(quest, tasks, description, strings);
    }

    /// <summary>
    /// The Quests page's text: the quest's status, its rewards, the current task, the completed
    /// tasks and the description, each under its heading.
    /// </summary>
    private static string QuestBodyText(Fable2Bridge.QuestEntry quest, IReadOnlyList<string> tasks,
        string description, Peldelix.Text.Engine_BabelDatabase strings)
    {
        var body = new System.Text.StringBuilder();
        // Primary takes precedence, so at most one status line is written.
        if (quest.Primary)
        {
            body.Append(Babel(strings, PrimaryTag)).Append(Break).Append(Break);
        }
        else if (quest.Active)
        {
            body.Append(Babel(strings, ActiveTag)).Append(Break).Append(Break);
        }
        // The rewards heading appears only if at least one reward is positive. Zero or negative
        // amounts are omitted.
        if (quest.RewardMoney > 0 || quest.RewardRenown > 0)
        {
            Heading(body, Babel(strings, RewardsTag));
            if (quest.RewardMoney > 0)
            {
                body.Append(Gold).Append(' ').Append(Babel(strings, MoneyTag)).Append(' ')
                    .Append(quest.RewardMoney.ToString(System.Globalization.CultureInfo.InvariantCulture))
                    .Append(Break).Append(Break);
            }
            if (quest.RewardRenown > 0)
            {
                body.Append(Bullet).Append(' ').Append(Babel(strings, RenownTag)).Append(' ')
                    .Append(quest.RewardRenown.ToString(System.Globalization.CultureInfo.InvariantCulture))
                    .Append(Break).Append(Break);
            }
        }
        if (tasks.Count > 0)
        {
            Heading(body, Babel(strings, CurrentTaskTag));
            // The current task is always the last entry.
            body.Append(Task(strings, tasks[tasks.Count - 1], quest.ObjectiveParameter)).Append(Break).Append(Break);
        }
        // Given three tasks, tasks[2] is the current task, and tasks[0] and tasks[1] are bulleted
        // as completed. A single task produces no completed section.
        if (tasks.Count > 1)
        {
            Heading(body, Babel(strings, CompletedTasksTag));
            for (int i = 0; i < tasks.Count - 1; i++)
            {
                body.Append(Bullet).Append(' ').Append(Task(strings, tasks[i], quest.ObjectiveParameter)).Append(Break);
            }
            body.Append(Break);
        }
        // The description heading is written even when the description is empty.
        Heading(body, Babel(strings, DescriptionTag));
        body.Append(description).Append(Break).Append(Break);
        return body.ToString();
    }

    /// <summary>
    /// The job page's lines. Distance, travel, time, region and the button's text are filled only
    /// when the recorded travel is for this quest.
    /// </summary>
    private static void FillJob(Dictionary<string, string> values, Fable2Bridge.QuestEntry quest,
        IReadOnlyList<string> tasks, string title, string description, Peldelix.Text.Engine_BabelDatabase strings)
    {
        values[JobTitle] = title;
        values[JobDescription] = description;
        // The objective is the last task with its parameter filled in, or empty when there are no
        // tasks.
        values[JobObjective] = tasks.Count > 0
            ? Task(strings, tasks[tasks.Count - 1], quest.ObjectiveParameter)
            : string.Empty;
        var journey = Fable2Bridge.GetQuestTravel();
        // If the travel is for another quest, the distance, travel, time, region and button text
        // keep their previous values.
        if (journey.IsFor(quest.RecordId))
        {
            values[JobDistance] = journey.Distance;
            values[JobTravel] = journey.Travel;
            values[JobTime] = journey.Days;
            // Region and prompt are Babel tags. An empty tag stays empty without a lookup.
            values[JobRegion] = journey.Region.Length == 0 ? string.Empty : Babel(strings, journey.Region);
            values[JobAButtonText] = journey.Prompt.Length == 0 ? string.Empty : Babel(strings, journey.Prompt);
        }
    }

    /// <summary>Appends a heading inside <s1>, followed by a line break.</summary>
    private static void Heading(System.Text.StringBuilder body, string heading)
    {
        // This produces "<s1>heading</s1><br>".
        body.Append(HeadOpen).Append(heading).Append(HeadClose).Append(Break);
    }

    /// <summary>A task with its parameter, whole when the tag carries no %1.</summary>
    private static string Task(Peldelix.Text.Engine_BabelDatabase strings, string tag, int parameter)
    {
        // Every %1 is replaced ordinally. For example, "Collect %1 gems" with 5 becomes "Collect 5
        // gems".
        string text = Babel(strings, tag);
        return text.Contains(Parameter, StringComparison.Ordinal)
            ? text.Replace(Parameter, parameter.ToString(System.Globalization.CultureInfo.InvariantCulture),
                StringComparison.Ordinal)
            : text;
    }

    /// <summary>
    /// This looks up a string tag, whereas Key looks up a numeric key. A null database or an
    /// unknown tag gives empty.
    /// </summary>
    private static string Babel(Peldelix.Text.Engine_BabelDatabase strings, string tag)
    {
        return strings is not null && strings.TryGetString(tag, out string value) ? value : string.Empty;
    }
}
