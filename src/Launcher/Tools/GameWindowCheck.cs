using Godot;
using Peldelix.Core;
using Peldelix.Game;

namespace Peldelix.Launcher.Tools
{
    /// <summary>
    /// Opens the game window with <c>GameWindow.Open</c>. It then checks that
    /// the game owns the main window, with the title and the size its
    /// configuration asks for, and that the launcher gets out of the way.
    /// <c>PELDELIX_GAME_WINDOW_GUEST=1</c> also builds the guest, so the window
    /// is shown with the game running in it.
    ///
    /// It closes the window to exercise the return path. Closing must make
    /// the game window go away and give the launcher window 0 back, with the
    /// process still alive.
    /// </summary>
    public partial class GameWindowCheck : Node
    {
        private GameWindow? _window;
        private int _frames;
        private bool _closing;
        private int _afterFrames;
        private int _ranFrames;

        public override void _Ready()
        {
            // Only exactly "1" turns the guest on.
            bool guest = OS.GetEnvironment("PELDELIX_GAME_WINDOW_GUEST") == "1";
            GD.Print($"[window] guest: {(guest ? "on" : "off")}");

            GameWindow? window = GameWindow.Open(this, guest);
            if (window == null) {
                GD.Print("[window] Open returned null — one is already up.");
                GetTree().Quit(1);
                return;
            }

            _window = window;
        }

        public override void _Process(double delta)
        {
            // A missing or freed window is expected after the close request and is checked at
            // once; before that it means failure.
            if (_window == null || !GodotObject.IsInstanceValid(_window)) {
                if (_closing) {
                    CheckAfterClose();
                    return;
                }

                GD.Print("[window] the window went away before it was attached.");
                GetTree().Quit(1);
                return;
            }

            if (_closing) {
                // Give the launcher a few frames to take the window back.
                _afterFrames++;
                // Ten frames pass before the check, counted only while the window is still valid.
                if (_afterFrames < 10)
                    return;

                CheckAfterClose();
                return;
            }

            // PELDELIX_GAME_SHOT wants the game on screen before the shot.
            int need = OS.GetEnvironment("PELDELIX_GAME_SHOT").Length != 0 ? 240 : 90;
            // Default is 90 driven frames, 240 with a shot; a positive PELDELIX_GAME_SHOT_FRAMES
            // overrides, other values are ignored.
            if (int.TryParse(OS.GetEnvironment("PELDELIX_GAME_SHOT_FRAMES"), out int n) && n > 0)
                need = n;

            // Frames count only while the session drives; an attached window whose session is not
            // driving is reported on this frame.
            if (_window.IsInsideTree() && _window.Session is { IsDriving: true }) {
                if (++_ranFrames < need)
                    return;
            }

            if (!_window.IsInsideTree()) {
                // Entering the tree gets 120 frames, counted apart from the driven frames.
                if (++_frames > 120) {
                    GD.Print("[window] never entered the tree.");
                    GetTree().Quit(1);
                }
                return;
            }

            Report(_window);
        }

        private void Report(GameWindow window)
        {
            Vector2I size = DisplayServer.WindowGetSize();
            string title = GetTree().Root.Title;
            GameWindowSettings settings = GameWindowSettings.Load();

            GD.Print($"[window] title={title} size={size} "
                + $"mode={DisplayServer.WindowGetMode()}");
            GD.Print($"[window] {Engine_Title.Active.ConfigFileName} says: {settings}");

            // The size must equal the configured size exactly; any difference fails.
            if (size != settings.Size) {
                GD.Print($"[window] FAIL — window is {size}, {Engine_Title.Active.ConfigFileName} asks for {settings.Size}.");
                GetTree().Quit(1);
                return;
            }

            if (title != "Fable 2") {
                GD.Print($"[window] FAIL — main window is titled '{title}', not the game. This process did not take the game role.");
                GetTree().Quit(1);
                return;
            }

            GD.Print("[window] OK — the game owns the main window.");

            // get out of the way while the game is up
            DisplayServer.WindowMode stepAside = DisplayServer.WindowGetMode();
            GD.Print($"[window] launcher mode while the game is up: {stepAside}");
            // DisplayServer without a window id reads window 0, the launcher; anything but
            // Minimized fails.
            if (stepAside != DisplayServer.WindowMode.Minimized) {
                GD.Print("[window] FAIL — the launcher did not get out of the way.");
                GetTree().Quit(1);
                return;
            }

            // PELDELIX_GAME_SHOT=<path> saves what was drawn on the game window.
            string shot = OS.GetEnvironment("PELDELIX_GAME_SHOT");
            if (shot.Length != 0) {
                // Captured before the close request, while the game viewport still holds its
                // drawing.
                Image frame = window.GetViewport().GetTexture().GetImage();
                string? shotDir = System.IO.Path.GetDirectoryName(shot);
                // A bare file name has no directory part, so nothing is created for it.
                if (!string.IsNullOrEmpty(shotDir))
                    System.IO.Directory.CreateDirectory(shotDir);
                GD.Print($"[window] shot -> {shot} ({frame.SavePng(shot)})");
            }

            // Set before emitting so the next frame takes the close path even if the window is
            // freed.
            _closing = true;
            window.EmitSignal(Window.SignalName.CloseRequested);
        }

        private void CheckAfterClose()
        {
            DisplayServer.WindowMode mode = DisplayServer.WindowGetMode();
            bool gameWindowGone = _window == null
                || !GodotObject.IsInstanceValid(_window)
                || !_window.IsInsideTree();

            GD.Print($"[window] after close: launcher={mode} gameWindowGone={gameWindowGone} "
                + $"process=alive");

            // Window 0 coming back from Minimized is the assertion.
            bool ok = gameWindowGone && mode != DisplayServer.WindowMode.Minimized;
            GD.Print(ok
                ? "[window] OK — launcher restored and still running."
                : "[window] FAIL — launcher not restored, or the game window is still up.");
            GetTree().Quit(ok ? 0 : 1);
        }
    }
}
