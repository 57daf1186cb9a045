using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Godot;

namespace Peldelix.AndroidRuntime;

// The pad, as the player means it. "A" is the controller's button; what it *triggers* is only ever read from this table.
public sealed record PadControl(string Name, uint Bit, string Role);

public static class AndroidPadRemap
{
    /// <summary>
    /// Array positions are the indices stored in _source. LT and RT have no bit because they are
    /// analog and read from the trigger values.
    /// </summary>
    public static readonly PadControl[] Controls =
    {
        new("A", 1u << 12, "Use"),             new("B", 1u << 13, "Magic"),
        new("X", 1u << 14, "Melee"),           new("Y", 1u << 15, "Ranged"),
        new("LB", 1u << 8, "View"),            new("RB", 1u << 9, ""),
        new("LT", 0, "Lock"),                  new("RT", 0, "Spells"),
        new("Back", 1u << 5, "Emotes"),        new("Start", 1u << 4, "Menu"),
        new("LS", 1u << 6, "Left stick click"), new("RS", 1u << 7, "Camera mode"),
        new("Up", 1u << 0, "Item"),            new("Down", 1u << 1, "Item"),
        new("Left", 1u << 2, "Item"),          new("Right", 1u << 3, "Item"),
    };

    public const string FileName = "android-controller-map.json";

    /// <summary>
    /// _source[hand] is the index of the physical control that drives Controls[hand]. It stays a
    /// permutation, so each physical control drives exactly one control.
    /// </summary>
    private static int[] _source = Identity();

    // While set, all buttons and triggers read as released. Set by the remap menu while it is open.
    public static bool Suppress { get; set; }

    /// <summary>
    /// True only when every control is driven by itself.
    /// </summary>
    public static bool IsDefault => _source.Select((s, i) => s == i).All(same => same);

    // The physical control currently producing CONTROL.
    public static string SourceOf(string control) => Controls[_source[Index(control)]].Name;

    // CONTROL now fires when PHYSICAL is pressed; PHYSICAL's old job goes to CONTROL's old hand. One hand does one job.
    public static void Assign(string control, string physical)
    {
        // Index throws ArgumentException for a name not in Controls.
        int target = Index(control), named = Index(physical);
        // Always found, because _source is a permutation.
        int displaced = Array.IndexOf(_source, named);
        // The control already reads from this physical input, so nothing moves.
        if (displaced == target) return; // already there

        // Example from default: Assign("A", "B") gives _source[0] = 1 and _source[1] = 0, so A and
        // B swap.
        _source[displaced] = _source[target];
        _source[target] = named;
    }

    public static void Reset() => _source = Identity();

    // Applied to the freshly read button mask and trigger values by overwriting them.
    public static void Apply(ref uint buttons, ref uint leftTrigger, ref uint rightTrigger)
    {
        // Everything reads as released, even at the default mapping.
        if (Suppress) { buttons = 0; leftTrigger = rightTrigger = 0; return; }
        if (IsDefault) return;

        // Copies are needed because the outputs overwrite the same variables the inputs came from.
        uint live = buttons, lt = leftTrigger, rt = rightTrigger;
        buttons = 0; leftTrigger = rightTrigger = 0;

        for (int hand = 0; hand < Controls.Length; hand++)
        {
            var fires = Controls[_source[hand]];
            var becomes = Controls[hand];

            // A trigger passes its raw value on; a button reads as either 0 or 255.
            uint amount = fires.Name switch
            {
                "LT" => lt,
                "RT" => rt,
                _ => (live & fires.Bit) != 0 ? (uint)255 : 0u,
            };

            // A button driving a trigger reads as fully pulled at 255. A trigger driving a button
            // presses it only above TriggerPressed: 31 presses, 30 does not.
            if (becomes.Name == "LT") leftTrigger = Math.Max(leftTrigger, amount);
            else if (becomes.Name == "RT") rightTrigger = Math.Max(rightTrigger, amount);
            else if (amount > TriggerPressed) buttons |= becomes.Bit;
        }
    }

    // A trigger driving a button counts as pressed above this value.
    public const uint TriggerPressed = 30;

    /// <summary>
    /// Triggers are missing here because they arrive as axis motion. Unlisted buttons return null
    /// and are ignored.
    /// </summary>
    public static string? Physical(JoyButton button) => button switch
    {
        JoyButton.A => "A", JoyButton.B => "B", JoyButton.X => "X", JoyButton.Y => "Y",
        JoyButton.LeftShoulder => "LB", JoyButton.RightShoulder => "RB",
        JoyButton.Back => "Back", JoyButton.Start => "Start",
        JoyButton.LeftStick => "LS", JoyButton.RightStick => "RS",
        JoyButton.DpadUp => "Up", JoyButton.DpadDown => "Down", JoyButton.DpadLeft => "Left", JoyButton.DpadRight => "Right",
        _ => null,
    };

    public static void Load(string path)
    {
        // Starts from the default, so a missing or empty file leaves the identity map.
        Reset();
        try
        {
            if (!File.Exists(path)) return;
            var stored = JsonSerializer.Deserialize(File.ReadAllText(path), AndroidJsonContext.Default.DictionaryStringString);
            if (stored is null) return;
            // Unknown names are skipped. Entries go through Assign in file order, so the map stays
            // a permutation even with duplicates.
            foreach (var (control, physical) in stored)
                if (Known(control) && Known(physical)) Assign(control, physical);
        }
        // IOException covers the read; JsonException is what Deserialize raises — and unlike the missing-file case this one deserves to be heard.
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        { GD.PrintErr($"[android] controller map: {error.Message}"); Reset(); }
    }

    // Default writes nothing at all: a file recording "A is A" is noise the next reader has to discount.
    public static void Save(string path)
    {
        // A file left from an earlier mapping is deleted once the mapping is back at the default.
        if (IsDefault) { if (File.Exists(path)) File.Delete(path); return; }

        var stored = new Dictionary<string, string>();
        for (int i = 0; i < Controls.Length; i++)
            if (_source[i] != i) stored[Controls[i].Name] = Controls[_source[i]].Name;
        File.WriteAllText(path, JsonSerializer.Serialize(stored, AndroidJsonContext.Default.DictionaryStringString));
    }

    private static bool Known(string name) => Array.FindIndex(Controls, c => c.Name == name) >= 0;
    private static int Index(string name) =>
        Array.FindIndex(Controls, c => c.Name == name) is >= 0 and int i ? i : throw new ArgumentException($"Unknown controller input: {name}", nameof(name));
    private static int[] Identity() => Enumerable.Range(0, Controls.Length).ToArray();
}

// Tap a row, press the controller's button. The change takes effect at once and is written beside the config file. At default no file
// is written.
public partial class AndroidPadRemapMenu : CanvasLayer
{
    public Func<string?>? ConfigPath { get; set; }

    private readonly List<(PadControl Control, Button Row)> _rows = new();
    private string? _capturing;
    private Label? _hint;

    public override void _Ready()
    {
        // Draws above canvas layers with lower numbers.
        Layer = 160;
        // Keeps the menu taking input while the scene tree is paused.
        ProcessMode = ProcessModeEnum.Always;
        Visible = false;

        var root = new CenterContainer { MouseFilter = Control.MouseFilterEnum.Stop };
        root.SetAnchorsPreset(Control.LayoutPreset.FullRect);

        var panel = AndroidSeeThrough.Panel(0.55f);
        var column = new VBoxContainer();
        column.AddThemeConstantOverride("separation", 10);
        column.AddChild(AndroidSeeThrough.Label("Controller buttons", 22));
        _hint = AndroidSeeThrough.Label("", 16);
        column.AddChild(_hint);

        // Two columns: sixteen rows in one is a whole screen.
        var grid = new GridContainer { Columns = 2 };
        grid.AddThemeConstantOverride("h_separation", 10);
        grid.AddThemeConstantOverride("v_separation", 8);
        foreach (var control in AndroidPadRemap.Controls)
        {
            var row = AndroidSeeThrough.Button("", new(340, 46), 18);
            row.Alignment = HorizontalAlignment.Left;
            string name = control.Name;
            // The lambda captures the name, which is what Capture and Assign expect.
            row.Pressed += () => Capture(name);
            grid.AddChild(row);
            _rows.Add((control, row));
        }
        column.AddChild(grid);

        var actions = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.End };
        actions.AddThemeConstantOverride("separation", 10);
        var reset = AndroidSeeThrough.Button("Reset to default", new(220, 52), 20); reset.Pressed += ResetAll;
        var ok = AndroidSeeThrough.Button("Done", new(160, 52), 20); ok.Pressed += Close;
        actions.AddChild(reset); actions.AddChild(ok);
        column.AddChild(actions);

        panel.AddChild(column);
        root.AddChild(panel);
        AddChild(root);
    }

    public void Open()
    {
        Visible = true;
        _capturing = null;
        // The game sees no buttons or triggers while the menu is open, and Close lifts this.
        AndroidPadRemap.Suppress = true;
        Refresh();
    }

    public void Close() { Visible = false; _capturing = null; AndroidPadRemap.Suppress = false; }

    /// <summary>
    /// While visible, the menu claims the whole visible viewport.
    /// </summary>
    public void AddRects(List<Rect2> into) { if (Visible) into.Add(GetViewport().GetVisibleRect()); }

    /// <summary>
    /// Tapping the row that is already waiting cancels the capture.
    /// </summary>
    private void Capture(string control) { _capturing = _capturing == control ? null : control; Refresh(); }

    // Input rather than UnhandledInput: the whole point is capturing a button the game would otherwise answer with.
    public override void _Input(InputEvent inputEvent)
    {
        if (!Visible || _capturing is null) return;

        // Only presses count, never releases. A trigger counts once it is pulled more than
        // halfway.
        string? physical = inputEvent switch
        {
            InputEventJoypadButton { Pressed: true } press => AndroidPadRemap.Physical(press.ButtonIndex),
            InputEventJoypadMotion motion when motion.Axis == JoyAxis.TriggerLeft && motion.AxisValue > 0.5f => "LT",
            InputEventJoypadMotion motion when motion.Axis == JoyAxis.TriggerRight && motion.AxisValue > 0.5f => "RT",
            _ => null,
        };
        if (physical is null) return;

        AndroidPadRemap.Assign(_capturing, physical);
        _capturing = null;
        Save();
        Refresh();
        // Keeps the captured press from reaching anything else.
        GetViewport().SetInputAsHandled();
    }

    private void ResetAll() { AndroidPadRemap.Reset(); _capturing = null; Save(); Refresh(); }

    private void Save()
    {
        // The map lives in the same directory as the config file.
        var dir = ConfigPath?.Invoke();
        // With no config path nothing is written, but the new mapping still applies for this
        // session.
        if (string.IsNullOrEmpty(dir)) return;
        // Write errors are only logged, and the in-memory mapping stays in effect.
        try { AndroidPadRemap.Save(Path.Combine(Path.GetDirectoryName(dir) ?? "", AndroidPadRemap.FileName)); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { GD.PrintErr($"[android] controller map: {error.Message}"); }
    }

    private void Refresh()
    {
        if (_hint is not null) _hint.Text = _capturing is null
            ? "Tap a button, then press the one on your controller that should do it."
            : $"Press the controller button for {_capturing} (tap it again to cancel).";
        foreach (var (control, row) in _rows)
        {
            // A control with an empty role, such as RB, shows its name alone.
            string role = control.Role.Length > 0 ? $" ({control.Role})" : "";
            row.Text = _capturing == control.Name
                ? $"{control.Name}{role}:  press a button..."
                : $"{control.Name}{role}:  {AndroidPadRemap.SourceOf(control.Name)}";
        }
    }
}
