namespace Peldelix.Titles.Fable2.PubGames.Framework;

/* Overlay booking boundary. A widget asks the installed frame for a
   presentation and relinquishes it on close, and the frame decides what that
   presentation is. */
public interface IPubOverlayManager
{
    void Init();
    void ActivateNeedChipsAlert();
    /// <summary>
    /// With no arguments this is a plain rating dialog with no game name and a zero min and max.
    /// </summary>
    void ActivateStarRatingDialog(bool table = false, bool concept = false, string gameName = null, int min = 0, int max = 0);
    void ActivateFade();
    void ActivateFadeOut();
    void ActivateQuitConfirmation();
    void ActivateCashOut();
    void ActivateGameHelp();
    void ActivateShimPauseMenu();
    /// <summary>
    /// The flag both shows and hides the icon.
    /// </summary>
    void ShowSaveIcon(bool show);
    void CleanUp();
}
