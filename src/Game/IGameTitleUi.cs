using Godot;
using Peldelix.Ui;

namespace Peldelix.Game;

/// What a game offers for the in-game title screen and the video left on a disc.
public interface IGameTitleUi
{
    /// What this game opens with.
    GameVideo Video { get; set; }

    /// True when that movie is drawn from the game's own files rather than off the disc.
    bool HasEmbeddedMovie { get; }

    /// True when this build has an in-game title screen of its own to dress up and reveal.
    bool HasInGameUi { get; }

    /// True once that screen has been taken off the map.
    bool IsRevealed { get; }

    /// Take the in-game title screen off the map and hand the screen over to pressing Continue.
    void Reveal();

    /// Cover the whole window before the in-game screen is shown again, so it does not flash.
    void Conceal(string reason = "unstated");

    /// Drive the replaced screens from the front end's script, as part of someone else's screen.
    void FollowGuest(Ui.Engine_UiModel.FrontEndScreen screen, int sceneSlide);

    /// The theme the game's photo mode paints itself in.
    Engine_UiTheme PhotoModeTheme { get; }

    /// What the replaced screens look like right now. Null when this screen has none.
    public object DescribeInteractiveUi() => null;
}
