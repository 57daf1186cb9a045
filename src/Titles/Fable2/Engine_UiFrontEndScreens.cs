using System;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable2;

// The front end's own screens.  These are banks the game names
// `frontendstartupscreen` and `frontendmainmenu`.
public static class Engine_UiFrontEndScreens
{
    // The bank each front-end screen is presented from.
    public static string PresentationFor(Engine_UiModel.FrontEndScreen screen) => screen switch
    {
        Engine_UiModel.FrontEndScreen.Title => "frontendstartupscreen",
        Engine_UiModel.FrontEndScreen.MainMenu => "frontendmainmenu",
        _ => null,
    };

    public static bool Is(string bank)
    {
        // Every enum value is tried, so a new screen counts as soon as PresentationFor maps it.
        // Screens that map to null are skipped.
        foreach (Engine_UiModel.FrontEndScreen screen in Enum.GetValues<Engine_UiModel.FrontEndScreen>())
        {
            var presentation = PresentationFor(screen);
            // Bank names match without regard to case.
            if (presentation != null && string.Equals(bank, presentation, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }
}
