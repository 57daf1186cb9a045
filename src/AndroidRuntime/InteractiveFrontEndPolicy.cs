/*
 * Turns native front-end observations into two decisions: whether the front end should be shown,
 * and which waiting message to show while it is hidden. ShouldReveal starts the reveal,
 * StaysRevealed keeps it, and Status explains what is still missing.
 */
using Peldelix.Ui;

namespace Peldelix.AndroidRuntime;

/// <summary>
/// Decides when the native front end is revealed and which status text is shown while
/// waiting for it.
/// </summary>
public static class InteractiveFrontEndPolicy
{
    /// <summary>
    /// In-game UI reveals on its own. Otherwise the front end must be found with its GUI up, and be
    /// either on the main menu or on the title screen once A can be pressed.
    /// </summary>
    public static bool ShouldReveal(
        bool found, Ui.Engine_UiModel.FrontEndScreen screen,
        bool guiUp, bool canPressA, bool hasInGameUi) =>
        hasInGameUi
        || (found && guiUp && (
            screen == Ui.Engine_UiModel.FrontEndScreen.MainMenu
            || (screen == Ui.Engine_UiModel.FrontEndScreen.Title && canPressA)));

    public static bool StaysRevealed(bool revealed, bool guiUp, bool hasInGameUi) =>
        revealed && (guiUp || hasInGameUi);

    public static string Status(
        bool found, Ui.Engine_UiModel.FrontEndScreen screen, bool guiUp, bool canPressA)
    {
        // Checks run from the earliest missing requirement to the latest, so only the first unmet
        // one is reported.
        if (!found || screen == Ui.Engine_UiModel.FrontEndScreen.Unknown)
            return "waiting for native frontend";
        if (!guiUp) return "waiting for native frontend GUI";
        if (screen == Ui.Engine_UiModel.FrontEndScreen.MainMenu)
            return "main menu — select Load Game with the controller";
        return canPressA
            ? "title — press controller A"
            : "waiting for native title input readiness";
    }
}
