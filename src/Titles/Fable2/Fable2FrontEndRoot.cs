namespace Peldelix.Titles.Fable2;

using System.Collections.Generic;
using Peldelix.Ui;

/// <summary>
/// The front end's root menu, built from the template named <c>frontend-root</c>, and the game state
/// that decides which of its entries are available.
/// </summary>
public static class Fable2FrontEndRoot
{
    /// <summary>The name of the front end's root template.</summary>
    public const string RootTemplate = "frontend-root";

    /// <summary>The screen a row opens to start a new hero.</summary>
    public const string HeroCardScreen = "HeroCard";

    /// <summary>The default number of save slots.</summary>
    public const int DefaultSaveLimit = 6;

    /// <summary>The warning shown when no profile is signed in.</summary>
    public const string NoProfileWarning = "GUI_NO_PROFILE_SELECTED_WARNING";

    /// <summary>The warning shown when the profile has reached its save limit.</summary>
    public const string SaveLimitWarning = "GUI_REACHED_SAVE_GAME_LIMIT_WARNING";

    /// <summary>The front end's root menu; empty when the template is absent.</summary>
    public static Engine_FrontEndMenu BuildRoot() =>
        Engine_UiTemplates.Menu(RootTemplate)?.Build(null) ?? new Engine_FrontEndMenu();

    /// <summary>
    /// Whether a chosen row opens the hero card, and the warning that refuses it, if any.
    /// </summary>
    public static (bool Opens, string? DisabledWith) OpenGuard(Engine_FrontEndMenu menu, Engine_UiExpandableMenu.Item item)
    {
        // Only rows opening the hero card are guarded. Every other row reports no hero card and no
        // warning.
        return item.Opens == HeroCardScreen ? (true, NewGameRefusal(menu.Saves)) : (false, null);
    }

    /// <summary>
    /// The warning shown instead of the hero card: no profile signed in, or the save limit reached.
    /// </summary>
    private static string? NewGameRefusal(Engine_UiModel.SaveState saves)
    {
        // Sign-in is checked first, so a signed-out profile gets the no-profile warning even at
        // the save limit.
        if (!saves.SignedIn) return NoProfileWarning;
        return saves.AtSaveLimit ? SaveLimitWarning : null;
    }

    /// <summary>
    /// Applies game state: Load Game follows the saves, Language the model, and the Language branch
    /// lists the given languages.
    /// </summary>
    public static void ApplyAvailability(Engine_FrontEndMenu menu, Engine_UiModel.FrontEndModel model,
        Engine_UiModel.SaveState saves, IReadOnlyList<Engine_UiModel.Language>? languages = null)
    {
        foreach (Engine_UiExpandableMenu.Item root in menu.Roots)
        {
            // Only Load Game and Language follow game state. Other roots keep their current
            // availability.
            root.Available = root.Name switch
            {
                "Load Game" => saves.CanLoad,
                "Language" => model.HasLanguageEntry,
                _ => root.Available,
            };
        }
        // A negative count means no state yet; keep the last known saves then.
        if (saves.Count >= 0 || menu.Saves.Count < 0) menu.Saves = saves;
        // Languages are listed before the relayout so that their rows are part of it.
        PopulateLanguages(menu, languages);
        menu.Relayout();
    }

    /// <summary>
    /// Lists the languages under the Language branch, the current one emphasised.
    /// </summary>
    private static void PopulateLanguages(Engine_FrontEndMenu menu, IReadOnlyList<Engine_UiModel.Language>? languages)
    {
        // A null list leaves the branch as it was, while an empty list clears it.
        if (languages == null || menu.Find("Language") is not { } branch) return;
        branch.Children.Clear();
        foreach (Engine_UiModel.Language language in languages)
        {
            // The language name serves as both name and label. The command carries the language's
            // index.
            branch.Children.Add(new Engine_UiExpandableMenu.Item(language.Name, language.Name, "Language")
            {
                Command = $"Language:{language.Index}",
                Emphasised = language.IsCurrent,
            });
        }
    }
}
