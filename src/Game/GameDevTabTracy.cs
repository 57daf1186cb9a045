/*
 * Builds the developer tab that drives a host-side capture of the game's profiler: buttons start,
 * stop, save and discard a capture, and a frame strip and a scrolling timeline show what it holds.
 * When the profiler is not enabled, the constructor only shows an explanation and returns, and
 * Refresh returns at once. Refresh reads the capture status, sets the buttons and status text, and
 * reloads the frames and timeline rows. The buttons also call Refresh after each action. Saving
 * runs as a background task, and Refresh polls it, keeping every button disabled until it
 * completes. A static instance lets Reveal zoom the timeline from elsewhere, and TimelineView
 * publishes the range the timeline currently shows.
 */
using System;
using System.Threading.Tasks;

using Peldelix.Core;
using Peldelix.Host;

using Godot;
using Godot.Bridge;
using Godot.Collections;

namespace Peldelix.Game;

/// <summary>
/// The guest profiler's tab: what the running game has captured, frame by frame and zone by zone.
/// </summary>
public partial class GameDevTabTracy : GameDevTab
{
    // While following, the timeline keeps this many of the newest frames in view.
    private const int FollowFrames = 3;

    public override string Title => "Tracy";
    public override double RefreshSeconds => 0.25;

    private readonly Label _status = Readout();
    private readonly Label _advanced = Readout();
    private readonly Button _start = new() { Text = "Start capture" };
    private readonly Button _stop = new() { Text = "Stop" };
    private readonly Button _save = new() { Text = "Save .tracy" };
    private readonly Button _discard = new() { Text = "Discard" };
    private readonly Button _folder = new() { Text = "Open captures folder" };
    private readonly CheckBox _follow = new() { Text = "Follow", ButtonPressed = true };
    private readonly CheckBox _guest = new()
    {
        Text = "Guest stacks",
        ButtonPressed = true,
        TooltipText = "Sample the recompiled game's threads' call stacks into the capture, " + "250 times a second, each as its own timeline.",
    };
    /// <summary>
    /// The value is in megabytes. StartCapture turns it into bytes, so the default 2048 becomes
    /// 2,147,483,648.
    /// </summary>
    private readonly SpinBox _limit = new() { MinValue = 256, MaxValue = 65536, Step = 256, Value = 2048, Suffix = "MB cap" };
    private readonly GameDevTracyFrames _frames = new();
    private readonly GameDevTracyTimeline _timeline = new();

    /// <summary>
    /// Set only at the end of the enabled constructor path. It is cleared in _ExitTree only while
    /// it still refers to the tab that is leaving, so a newer tab stays registered.
    /// </summary>
    private static GameDevTabTracy? s_instance;

    /// <summary>
    /// The visible range of the timeline, by game clock. Null until the timeline's view
    /// has changed once.
    /// </summary>
    public static (long, long)? TimelineView { get; private set; }

    public GameDevTabTracy()
    {
        // This path builds no buttons and wires no events, so the tab holds only the heading and
        // the note.
        if (!GameTracy.Enabled)
        {
            Section(GameTracy.Unavailable ? "Tracy is unavailable" : "Tracy is off");
            var note = Readout();
            note.Text = GameTracy.Unavailable
                ? "`tracy` is on, but the profiler's library could not be loaded, so nothing is captured\n"
                  + "this session — crash captures included. The game runs without it.\n\n"
                  + "On Windows an antivirus quarantining TracyClient.dll is the usual cause: restore it, or\n"
                  + "reinstall, and start the game again."
                : Engine_Platform.IsAndroid
                    ? "The game's own profiler is not running in this session.\n\n"
                      + "It starts with the game when `tracy` is on in the runtime peldelix.toml, read once at\n"
                      + "launch, and when the Android game host starts it (GameTracy.Start).\n\n"
                      + "Everything stays inside the game: no network, no other programs."
                    : "The game's own profiler is not running in this session.\n\n"
                      + "Turn on `tracy` in the launcher (Settings → Developer) and start the game again: it is\n"
                      + "read once at launch. `tracy_advanced` adds CPU sampling with call stacks and context\n"
                      + "switches for the game's threads (on Windows the launcher then asks to run as\n"
                      + "Administrator).\n\n"
                      + "Everything stays inside the game: no network, no other programs.";
            AddChild(note);
            return;
        }

        var buttons = new HBoxContainer();
        buttons.AddThemeConstantOverride("separation", 8);
        foreach (Control control in new Control[] { _start, _stop, _save, _discard, _folder, _limit, _guest, _follow })
            buttons.AddChild(control);
        // Android sandboxes the app: there is no captures folder to show in a shell.
        _folder.Visible = !Engine_Platform.IsAndroid;
        AddChild(buttons);

        AddChild(_status);
        AddChild(_advanced);
        AddChild(_frames);
        var scroll = new ScrollContainer { SizeFlagsVertical = Control.SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        scroll.AddChild(_timeline);
        AddChild(scroll);

        _start.Pressed += StartCapture;
        _stop.Pressed += () => { HostTracy.Stop(); Refresh(); };
        _save.Pressed += SaveCapture;
        _discard.Pressed += () => { HostTracy.Discard(); _frames.Clear(); _timeline.ReloadRows(); Refresh(); };
        _folder.Pressed += () => OS.ShellOpen(GameTracy.CapturesDirectory);
        _follow.Toggled += on => { _frames.Follow = on; if (on) Refresh(); };
        _frames.UserMoved += LetGo;
        _timeline.UserMoved += LetGo;
        // The view is padded by a fiftieth of the frame's span on each side, and by at least 1. A
        // frame from 1,000,000 to 17,000,000 gives a pad of 320,000 and a view of 680,000 to
        // 17,320,000. LetGo stops following so the next Refresh does not move the view away.
        _frames.FrameSelected += (start, end, _) =>
        {
            LetGo();
            long pad = Math.Max(1, (end - start) / 50);
            _timeline.SetView(start - pad, end + pad);
        };
        _advanced.Text = AdvancedNote();
        // Assigned after all controls are wired, so Reveal only reaches a fully built tab.
        s_instance = this;
        // Keep the published range on whatever the timeline is zoomed to.
        _timeline.ViewChanged += () => TimelineView = (_timeline.ViewStart, _timeline.ViewEnd);
    }

    /// <summary>
    /// Zooms the timeline on a stretch of the game clock, with a margin on each side, and
    /// brings this tab to the front.
    /// </summary>
    public static void Reveal(long start, long end)
    {
        if (s_instance == null)
            return;
        s_instance.LetGo();
        // The margin is a tenth of the span, at least 1. A range of 100 to 200 shows 90 to 210.
        // For spans under 10, integer division gives 0 and the minimum of 1 applies.
        long pad = Math.Max(1, (end - start) / 10);
        s_instance._timeline.SetView(start - pad, end + pad);
        // The tab is brought forward only when its parent is a TabContainer, and its child index
        // is used as the tab index.
        if (s_instance.GetParent() is TabContainer tabs)
            tabs.CurrentTab = s_instance.GetIndex();
    }

    public override void _ExitTree()
    {
        if (ReferenceEquals(s_instance, this))
            s_instance = null;
    }

    private void LetGo()
    {
        // The checkbox is cleared without firing Toggled, so no Refresh runs. For that reason the
        // frame strip's Follow is cleared by hand on the next line.
        _follow.SetPressedNoSignal(false);
        _frames.Follow = false;
    }

    private void StartCapture()
    {
        // The cast to long comes before the multiplication, so the maximum of 65536 MB
        // (68,719,476,736 bytes) does not overflow int arithmetic.
        long limit = (long)_limit.Value * 1024 * 1024;
        // Any result other than true counts as a failure, and the tab's state is left unchanged.
        if (HostTracy.Start(limit, GameTracy.Advanced, _guest.ButtonPressed) is not true)
        {
            _status.Text = "the capture did not start (Tracy's client is not running, or a capture is live)";
            return;
        }
        // A new capture drops the previous save message and the old frames, and turns following
        // back on.
        _lastSave = string.Empty;
        _frames.Clear();
        _follow.ButtonPressed = true;
        _frames.Follow = true;
        _timeline.ReloadRows();
        Refresh();
    }

    /// <summary>
    /// Non-null from SaveCapture until the Refresh after the task completes, which reports its
    /// outcome and clears it.
    /// </summary>
    private Task<bool>? _saving;
    private string _savingPath = string.Empty;
    private string _lastSave = string.Empty;

    /// <summary>
    /// The state seen by the last Refresh, and the number of refreshes since the rows were last
    /// reloaded during a growing capture.
    /// </summary>
    private HostTracy.CaptureState _shownState = HostTracy.CaptureState.None;
    private int _rowsAge;

    private void SaveCapture()
    {
        _savingPath = GameTracy.NewCapturePath("capture");
        string path = _savingPath;
        // The task captures the local copy of the path.
        _saving = Task.Run(() => HostTracy.Save(path));
        Refresh();
    }

    public override void Refresh()
    {
        if (GameTracy.Enabled is false)
            return;

        // While the save runs, the status is not queried. Passing the state None with busy
        // disables every button and makes the limit uneditable.
        if (_saving is { IsCompleted: false })
        {
            _status.Text = "saving " + _savingPath + " …";
            SetButtons(HostTracy.CaptureState.None, busy: true);
            return;
        }
        if (_saving is { } done)
        {
            // Turned into a message that stays under the status until the next capture starts.
            _lastSave = done.Result ? "saved " + _savingPath : "could not save " + _savingPath;
            _saving = null;
        }

        var status = HostTracy.GetStatus();
        var state = status.Capture;
        SetButtons(state, busy: false);
        _status.Text = Describe(status) + (_lastSave.Length != 0 ? "\n" + _lastSave : string.Empty);
        if (state == HostTracy.CaptureState.None)
        {
            // Recorded so that when a capture next appears, its state differs and the rows are
            // reloaded.
            _shownState = state;
            return;
        }

        bool growing = state is HostTracy.CaptureState.Connecting or HostTracy.CaptureState.Live;
        // Reload the rows when the state changes or none are shown, and every eighth refresh while the capture grows.
        if (state != _shownState || _timeline.RowCount is 0 || (growing && ++_rowsAge >= 8))
        {
            _rowsAge = 0;
            _timeline.ReloadRows();
        }
        _shownState = state;
        _timeline.Origin = status.FirstNs;
        _frames.Reload();

        // Following keeps the newest FollowFrames frames in view. Otherwise a growing capture only
        // marks the timeline for redraw and keeps the user's view.
        if (_follow.ButtonPressed && _frames.Newest(FollowFrames) is (var a, var b))
            _timeline.SetView(a, b);
        else if (growing)
            _timeline.Invalidate();
    }

    private void SetButtons(HostTracy.CaptureState state, bool busy)
    {
        // Start and the settings work only when no capture is live. Stop works only while live.
        // Save works only on a stopped capture. Discard works on any capture that exists but is
        // not live.
        bool live = state is HostTracy.CaptureState.Connecting or HostTracy.CaptureState.Live;
        _start.Disabled = busy || live;
        _stop.Disabled = busy || !live;
        _save.Disabled = busy || state != HostTracy.CaptureState.Stopped;
        _discard.Disabled = busy || state == HostTracy.CaptureState.None || live;
        _limit.Editable = !busy && !live;
        // Sampling is a start-time choice: stop and start again to change it.
        _guest.Disabled = busy || live;
    }

    private static string Describe(HostTracy.Status status)
    {
        string state = status.Capture switch
        {
            HostTracy.CaptureState.None => "no capture — Start records from now until Stop",
            HostTracy.CaptureState.Connecting => "starting",
            HostTracy.CaptureState.Live => "LIVE",
            _ => status.Failure != 0 ? $"stopped (the stream ended: failure {status.Failure})" : "stopped",
        };
        if (status.Capture == HostTracy.CaptureState.None)
            return state;

        // Integer division, so the figure is in whole megabytes. A limit of zero or less leaves
        // out the "of … MB" part.
        string cap = status.MemoryLimit > 0 ? $" of {status.MemoryLimit / (1024 * 1024)} MB" : string.Empty;
        // The elapsed time is clamped at zero, so a last timestamp before the first never shows as
        // negative.
        return $"{state}   ·   {status.Frames:N0} frames   ·   {status.Zones:N0} zones   ·   {GameDevTracyTimeline.FormatNs(Math.Max(0, status.LastNs - status.FirstNs))}   ·   {status.Samples:N0} samples   ·   context switches {(status.ContextSwitches != 0 ? "yes" : "no")}   ·   Worker {status.MemoryBytes / (1024 * 1024)} MB{cap}";
    }

    private static string AdvancedNote()
    {
        // Called once from the constructor, so the note reflects the settings read at launch.
        if (GameTracy.Advanced is false)
            return "advanced data off (tracy_advanced): zones, plots, frames, messages and GPU only";
        if (OperatingSystem.IsWindows())
            return GameElevatedLaunch.IsAdministrator()
                ? "advanced data on: sampling with call stacks and context switches (running as Administrator)"
                : "advanced data on, but the game is not running as Administrator — Windows leaves sampling and context switches empty";
        return "advanced data on: sampling with call stacks; context switches need kernel.perf_event_paranoid at -1";
    }
}
