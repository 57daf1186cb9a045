using System.Collections.Generic;
using Godot;

namespace Peldelix.Game;

public partial class GameDevMenu : CanvasLayer
{
    // True while a focused line edit owns keyboard input — GameKeycode
    // checks this so a bind can be typed or FORCED into the menu without
    // feeding the same keypress to the game.
    public static bool KeyboardCaptured { get; private set; }
    // True while the menu WINDOW is showing. The window grabs input, so
    // KeyboardCaptured never trips — this covers mouse AND keyboard for
    // the hotkeys that must not reach the game. Static for the same
    // reason KeyboardCaptured is: checked before the menu node has
    // stopped receiving events.
    public static bool WindowOpen { get; private set; }
    private TabContainer _container;
    private Window _window;
    private readonly List<GameDevTab> _tabs = new();
    private readonly Dictionary<GameDevTab, double> _sinceRefresh = new();

    public override void _Ready()
    {
        Layer = 127;
        // This is done at ready, not when the window is built, so it runs even if the menu is
        // never opened.
        GameDevErrorLog.Install();
        // Inspect a paused engine
        ProcessMode = ProcessModeEnum.Always;
    }

    // ——— Window ———
    // Its own OS window, not an in-game panel: a borderless WINDOW
    // filling the game window hides there's a game at all. Real frame
    // above it.
    private void EnsureWindow()
    {
        // A window freed elsewhere fails IsInstanceValid and is built again.
        if (_window != null && GodotObject.IsInstanceValid(_window)) return;
        _tabs.Clear();
        _sinceRefresh.Clear();
        // Size follows the game's visible area, with a floor. 1920x1080 gives 1152x648, while
        // 1280x720 gives 768x432, which is raised to 900x560.
        var screen = (Vector2I)GetViewport().GetVisibleRect().Size;
        _window = new Window
        {
            Title = "Dev menu   ·   F6 close   ·   F5 spot check",
            Visible = false,
            Unresizable = false,              // native frame above us
            Transient = false,
            Exclusive = false,                // the game stays usable...
            WrapControls = false,             // ...and nothing traps Tab
            MinSize = new Vector2I(520, 320), // or shrinks till it's unusable
            Size = new Vector2I(System.Math.Max(900, (int)(screen.X * 0.6f)),
                                System.Math.Max(560, (int)(screen.Y * 0.6f))),
            Position = new Vector2I(40, 60),
        };
        // The native close button goes through Close so both static flags are cleared.
        _window.CloseRequested += Close;
        _window.WindowInput += @event =>
        {
            // With the menu window focused, keys reach it instead of the game's _Input, so F6 must
            // close it here too.
            if (IsToggle(@event)) { Close(); _window.SetInputAsHandled(); }
        };
        AddChild(_window);

        // Window background. A container can't draw its own colour — a
        // matching Panel paints the container's exact rect, and both
        // track the window size.
        var backdrop = new Panel
        {
            AnchorLeft = 0, AnchorTop = 0, AnchorRight = 1, AnchorBottom = 1,
        };
        var dim = new StyleBoxFlat { BgColor = new Color(0.05f, 0.06f, 0.07f, 0.94f) };
        backdrop.AddThemeStyleboxOverride("panel", dim);
        // This is added before the margin container so it draws underneath the tabs.
        _window.AddChild(backdrop);
        // Margins INSIDE the real window always limit dev menu's size properly.
        var fitted = new MarginContainer
        {
            AnchorLeft = 0, AnchorTop = 0, AnchorRight = 1, AnchorBottom = 1,
        };
        // Buffer between edges of window and content
        fitted.AddThemeConstantOverride("margin_left", 10);
        fitted.AddThemeConstantOverride("margin_right", 10);
        fitted.AddThemeConstantOverride("margin_top", 6);
        fitted.AddThemeConstantOverride("margin_bottom", 8);
        _window.AddChild(fitted);
        _container = new TabContainer { SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        fitted.AddChild(_container);
        
        // The order of these calls is the order the tabs are shown in.
        Add(new GameDevTabFrame());
        Add(new GameDevTabPhases());
        Add(new GameDevTabGpu());
        Add(new GameDevTabThreads());
        // Guest-contributed debug tabs (central AA: content registers,
        // never edits the launcher). Same "resource that describes
        // itself" shape as the engine's built-ins so everything here is
        // guest-agnostic — which is what lets an arbitrary game ship
        // without me having to guess what it would want to show.
        foreach (var tab in Peldelix.Core.Engine_TitleGame.Active.GuestDevTabs())
            Add(tab);
        Add(new GameDevTabNetwork());
        Add(new GameDevTabMemory());
        Add(new GameDevTabMonitors());
        Add(new GameDevTabScene());
        // The red-row collection (Bl) — runtime errors and load issues.
        // Recording is unconditional; this is presentation only.
        Add(new GameDevTabErrors());
        Add(new GameDevTabLog());
        // Live cvars (Ca): one Slider per exposed cvar, built from the
        // registry's typed limits at open. NOT in Rebuild() — the list is
        // stable ('cvar expose' mid-session is the documented exception).
        Add(new GameDevTabCvars());
        Add(new GameDevTabTracy());
        // The four engine-side analytical tabs — only when the engine build
        // actually carries ZoneSink. Absent => section omitted, not empty.
        if (GameTracy.Enabled)
        {
            Add(new GameDevTabTracyZones());
            Add(new GameDevTabTracySamples());
            Add(new GameDevTabTracyPlots());
            Add(new GameDevTabTracyLocks());
        }
    }

    // Name = title: TabContainer shows the node NAME, and a renamed
    // duplicate would need naming twice for no reason.
    private void Add(GameDevTab tab)
    {
        tab.Name = tab.Title;
        _tabs.Add(tab);
        // Refresh at next opening (tabs being not yet fitted into window)
        _sinceRefresh[tab] = double.MaxValue;
        _container.AddChild(tab);
    }

    private static bool IsToggle(InputEvent @event) =>
        @event is InputEventKey k && k.Pressed && !k.Echo
        && k.Keycode == Key.F6;

    public bool IsOpen => _window is not null && _window.Visible;
    private bool Open => IsOpen;

    private void Close()
    {
        if (_window == null) return;
        _window.Hide();
        WindowOpen = false;
        KeyboardCaptured = false;
    }

    // F6 and nothing else.
    public override void _Input(InputEvent @event)
    {
        if (!IsToggle(@event)) return;
        Toggle();
        // F6 is consumed here so it never reaches the game.
        GetViewport().SetInputAsHandled();
    }

    public void Toggle()
    {
        EnsureWindow();
        if (_window == null) return;
        if (Open) { Close(); return; } // close handled by X button too
        _window.Show();
        WindowOpen = true;
        // Everything shows real values when opened. Otherwise it sits
        // frozen until the next refresh tick (half a second), which
        // reads as broken.
        foreach (var tab in _tabs) _sinceRefresh[tab] = double.MaxValue;
    }

    // A free while the WINDOW is up would leave KeyboardCaptured stuck
    // and typing dead in the game.
    public override void _ExitTree()
    {
        KeyboardCaptured = false;
    }

    // ——— Refresh ———
    // Cadence comes from the tab (RefreshSeconds), not from in here.
    public override void _Process(double delta)
    {
        if (!Open || _container == null) return;
        // Capture check FIRST, or a 'w' in a bind box steers.
        var focus = _window.HasFocus() ? _window.GuiGetFocusOwner() : null;
        // This is recomputed every frame while the menu is open, and is false whenever the menu
        // window lacks focus. Close clears it because this stops running once the window hides.
        KeyboardCaptured = focus is LineEdit || focus is TextEdit;
        // Tick EVERY tab, not just the visible one — spot-check runs in
        // the background.
        foreach (var each in _tabs) each.Tick(delta);
        // With no current tab, or a page that is not a GameDevTab, the refresh is skipped.
        if (_container.GetCurrentTabControl() is not GameDevTab tab) return;
        // Only the visible tab accumulates time, and a hidden tab keeps its count until it is
        // shown again. MaxValue plus a frame's delta stays MaxValue, so a reset tab refreshes on
        // its first visible frame.
        var since = _sinceRefresh[tab] + delta;
        if (since >= tab.RefreshSeconds)
        {
            // This resets to zero rather than subtracting the interval. At 0.5 s and 16 ms frames,
            // a refresh lands every 32 frames, about 0.51 s.
            since = 0;
            tab.Refresh();
        }
        _sinceRefresh[tab] = since;
    }
}
