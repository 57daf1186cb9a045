/*
 * Builds a panel of buttons that post front-end action strings through HostBridge. Each frame it
 * rewrites a status label from the bridge's running state, init markers, loading screen and level
 * change. A pressed button's action is remembered so the next refresh shows it. _Process writes to
 * the label that _Ready creates, so _Ready must run first.
 */
using System.Collections.Generic;
using Godot;
using Peldelix.Host;


namespace Peldelix.Titles.Fable2;

/// <summary>
/// In-game debug menu: posts the real guest actions a front end
/// would — no synthetic clicks of the guest's own UI.
/// </summary>
public partial class DebugMenu : Control
{
    private Label _status;
    private string _lastAction = string.Empty;

    public override void _Ready()
    {
        // Both anchors sit on the right edge and the offsets are negative, so the panel is 276 px
        // wide (-300 to -24), 24 px in from the top-right corner, and grows leftward.
        var panel = new PanelContainer { AnchorLeft = 1f, AnchorRight = 1f, GrowHorizontal = Control.GrowDirection.Begin, OffsetLeft = -300f, OffsetRight = -24f, OffsetTop = 24f };
        var box = new VBoxContainer();
        box.AddChild(new Label { Text = "Peldelix Debug Menu" });
        _status = new Label { Text = "guest running: ..." };
        box.AddChild(_status);
        box.AddChild(new HSeparator());
        var buttons = new VBoxContainer();
        foreach (var (text, action) in MenuEntries())
        {
            // FocusMode None stops a click from giving the button keyboard focus.
            var button = new Button { Text = text, FocusMode = Control.FocusModeEnum.None };
            // The foreach variables are fresh on each pass, so each lambda posts its own entry's
            // action.
            button.Pressed += () => Post(action);
            buttons.AddChild(button);
        }
        box.AddChild(buttons);
        panel.AddChild(box);
        AddChild(panel);
    }

    public override void _Process(double delta)
    {
        var markers = HostBridge.GetInitMarkers();
        var loading = HostBridge.GetLoadingScreen();
        var level = HostBridge.GetLevelChange();
        // The loading and level parts appear only when the bridge returns a value. The last-action
        // line appears only after a first Post, since _lastAction starts empty.
        _status.Text =
            $"guest running: {HostBridge.IsRunning}   front end: 0x{HostBridge.FrontEndState():X}\n" +
            $"init: gdb={markers.GdbManager:X} inGame={markers.InGame} game=0x{markers.GameMode:X} fe=0x{markers.FrontEndMode:X}\n" +
            $"world active: {HostBridge.WorldIsActive()}" +
            (loading is { } l ? $"   loading: mgr=0x{l.Manager:X} screen=0x{l.Screen:X} fade={l.Fade:F2} req={l.Requested} done={l.Done}" : "   loading: none") +
            (level is { } lc ? $"   level: {lc.World}/{lc.Level} state={lc.State} full={lc.FullLoad}" : "") +
            (_lastAction.Length > 0 ? $"\nlast action: {_lastAction}" : "");
    }

    private void Post(string action)
    {
        HostBridge.PostFrontEndAction(action);
        _lastAction = action;
        GD.Print($"[debug-menu] posted '{action}'");
    }

    /// <summary>
    /// Pairs of (button label, posted action): "Load Save 1" shows as the label and posts
    /// "LoadSave:1".
    /// </summary>
    private static IEnumerable<(string, string)> MenuEntries()
    {
        yield return ("New Game (Male)", "New Game");
        yield return ("New Game (Female)", "New Game Female");
        yield return ("Load Save 0", "LoadSave:0");
        yield return ("Load Save 1", "LoadSave:1");
        yield return ("Load Save 2", "LoadSave:2");
    }
}
