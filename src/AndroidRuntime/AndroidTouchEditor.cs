/*
 * A full-screen editor layer that, while visible, watches touches to pick and drag one of the
 * current screen's editable touch controls, and offers a toolbar to resize or reset it, change the
 * shared opacity, and cycle, load, save or delete layout presets. _Ready builds the drawing
 * surface and toolbar once. Open fixes the screen context and clears the pick. Each toolbar action
 * writes through AndroidTouchCustomLayout or AndroidQuickSettings and then calls Refresh, which
 * rebuilds every label and button state from that stored data. Picked, _finger, _screen and
 * _presetAt are shared between the touch handling and the toolbar.
 */
using System.Linq;
using Godot;

namespace Peldelix.AndroidRuntime
{
    // Lets the player move, resize and reset the touch controls of the current
    // screen, change their opacity, and save or load layout presets.
    public partial class AndroidTouchEditor : CanvasLayer
    {
        private AndroidTouchEditorSurface _surface;
        private PanelContainer _toolbar;

        /// <summary>
        /// Supplies the settings file path; a null or empty path makes opacity steps do nothing and
        /// leaves the opacity label untouched.
        /// </summary>
        public System.Func<string> ConfigPath { get; set; }
        public System.Action OpacityWritten { get; set; }

        // Id of the control picked to move and resize; cleared when the editor opens or closes.
        internal string Picked { get; private set; }
        /// <summary>
        /// Index of the finger that made the current pick, or -1 when none is tracked; only drags
        /// from this finger move the picked control.
        /// </summary>
        private int _finger = -1;

        private Label _picked;
        private Label _preset;
        private Label _opacity;
        private TouchContext _screen = TouchContext.World;
        /// <summary>
        /// Index into PresetNames, where 0 is always "Default"; Refresh clamps it into range.
        /// </summary>
        private int _presetAt;
        private LineEdit _name;
        private Button _smaller;
        private Button _bigger;
        private Button _resetOne;
        private Button _delete;

        /// <summary>
        /// If this returns null or the enum's default value, Open falls back to TouchContext.World.
        /// </summary>
        public System.Func<TouchContext> Screen { get; set; }
        public System.Func<System.Collections.Generic.IReadOnlyList<TouchControl>> Controls { get; set; }

        public override void _Ready()
        {
            Layer = 155;
            // Always keeps input and redraws running even while the scene tree is paused.
            ProcessMode = ProcessModeEnum.Always;
            Visible = false;

            _surface = new AndroidTouchEditorSurface { Editor = this, MouseFilter = Control.MouseFilterEnum.Stop };
            _surface.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            AddChild(_surface);

            // The container ignores the mouse so only the panel itself blocks input; the rest of
            // the screen reaches the surface.
            var bottom = new CenterContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
            bottom.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            var panel = _toolbar = AndroidSeeThrough.Panel(0.55f);
            var body = new VBoxContainer();
            body.AddThemeConstantOverride("separation", 8);
            _picked = AndroidSeeThrough.Label("", 18);
            _picked.HorizontalAlignment = HorizontalAlignment.Center;
            body.AddChild(_picked);

            var size = Row(body);
            _smaller = Add(size, "Smaller", 130, () => Resize(-1));
            _bigger = Add(size, "Bigger", 130, () => Resize(1));
            _resetOne = Add(size, "Reset button", 170, ResetOne);

            // Opacity is one setting for every screen, unlike size and position.
            var glass = Row(body);
            Add(glass, "-", 70, () => StepOpacity(-0.1f));
            _opacity = AndroidSeeThrough.Label("", 18);
            _opacity.CustomMinimumSize = new Vector2(200, 50);
            _opacity.HorizontalAlignment = HorizontalAlignment.Center;
            _opacity.VerticalAlignment = VerticalAlignment.Center;
            glass.AddChild(_opacity);
            Add(glass, "+", 70, () => StepOpacity(0.1f));

            var presets = Row(body);
            Add(presets, "<", 56, () => StepPreset(-1));
            _preset = AndroidSeeThrough.Label("", 18);
            _preset.CustomMinimumSize = new Vector2(170, 50);
            _preset.HorizontalAlignment = HorizontalAlignment.Center;
            _preset.VerticalAlignment = VerticalAlignment.Center;
            _preset.ClipText = true;
            presets.AddChild(_preset);
            Add(presets, ">", 56, () => StepPreset(1));
            Add(presets, "Load", 100, LoadPreset);
            _delete = Add(presets, "Delete", 110, DeletePreset);

            var named = Row(body);
            _name = new LineEdit { PlaceholderText = "Preset name", CustomMinimumSize = new Vector2(220, 50) };
            _name.AddThemeFontSizeOverride("font_size", 18);
            named.AddChild(_name);
            Add(named, "Save preset", 190, SavePreset);

            var done = Row(body);
            Add(done, "Reset screen", 200, ResetScreen);
            Add(done, "Done", 200, Close);

            panel.AddChild(body);
            bottom.AddChild(panel);
            AddChild(bottom);
        }

        // ----- open / close -----

        public void Open()
        {
            Visible = true;
            Picked = null;
            var screen = Screen?.Invoke();
            // For example, a null result from Screen or a default TouchContext both give World.
            _screen = screen.HasValue && screen.Value != default(TouchContext) ? screen.Value : TouchContext.World;
            Refresh();
        }

        public void Close()
        {
            Visible = false;
            Picked = null;
            _finger = -1;
            _name?.ReleaseFocus();
        }

        public void AddRects(System.Collections.Generic.List<Rect2> into)
        {
            // While open, the editor reports the whole visible rect, so callers collecting
            // occupied areas treat the entire screen as covered.
            if (Visible) into.Add(GetViewport().GetVisibleRect());
        }

        // ----- touch -----

        public override void _Input(InputEvent inputEvent)
        {
            if (!Visible) return;

            // Listen, do not consume the event.
            switch (inputEvent)
            {
                case InputEventScreenTouch press:
                {
                    if (press.Pressed)
                    {
                        // A second finger is ignored while one is already tracked.
                        if (_finger >= 0) break;
                        var bar = _toolbar;
                        // Presses on the toolbar return early so tapping its buttons does not
                        // change the pick.
                        if (bar != null && bar.GetGlobalRect().HasPoint(press.Position)) return;

                        // Among all hit controls, the one with the smallest squared bounds
                        // diagonal wins, so a small control lying over a bigger one can still be
                        // picked; a press on empty space clears Picked.
                        Picked = Editable()
                            .Where(c => c.Hit(press.Position))
                            .OrderBy(c => c.Bounds.Size.LengthSquared())
                            .FirstOrDefault()?.Id;
                        _finger = Picked == null ? -1 : press.Index;
                        Refresh();
                    }
                    else if (press.Index == _finger)
                        _finger = -1;
                    break;
                }
                // Only drags from the tracked finger count; the relative pixel delta and the
                // viewport size are passed on to the layout store.
                case InputEventScreenDrag drag when drag.Index == _finger:
                    if (Picked != null)
                        AndroidTouchCustomLayout.Move(_screen, Picked, drag.Relative, GetViewport().GetVisibleRect().Size);
                    break;
            }
        }

        // Redraws the surface every frame while the editor is showing.
        public override void _Process(double delta)
        {
            if (Visible) _surface?.QueueRedraw();
        }

        /// <summary>
        /// Null Controls yields an empty sequence, which disables the resize buttons and shows the
        /// help text.
        /// </summary>
        internal System.Collections.Generic.IEnumerable<TouchControl> Editable() =>
            (Controls?.Invoke() ?? System.Array.Empty<TouchControl>()).Where(AndroidTouchCustomLayout.Editable);

        /// <summary>
        /// Falls back from Caption to Label to Id, taking the first one that is not empty.
        /// </summary>
        private static string NameOf(TouchControl control) =>
            control.Caption.Length > 0 ? control.Caption
            : control.Label.Length > 0 ? control.Label
            : control.Id;

        private void Resize(int steps)
        {
            if (Picked != null) AndroidTouchCustomLayout.Resize(_screen, Picked, steps);
            Refresh();
        }

        private void ResetOne()
        {
            if (Picked != null) AndroidTouchCustomLayout.ResetControl(_screen, Picked);
            Refresh();
        }

        private void StepOpacity(float step)
        {
            var path = ConfigPath?.Invoke();
            if (string.IsNullOrEmpty(path)) return;
            try
            {
                // Reads the stored opacity and writes it plus the step, e.g. 0.5 becomes 0.6;
                // OpacityWritten fires only if that read and write do not throw.
                AndroidQuickSettings.SetTouchOpacity(path, AndroidQuickSettings.TouchOpacity(path) + step);
                OpacityWritten?.Invoke();
            }
            catch (System.Exception exception) when (exception is System.IO.IOException or System.UnauthorizedAccessException)
            {
                GD.PrintErr("[android] touch opacity: " + exception.Message);
            }
            Refresh();
        }

        private void ResetScreen()
        {
            AndroidTouchCustomLayout.ResetScreen(_screen);
            Refresh();
        }

        // ----- layout presets -----

        private static string[] PresetNames() =>
            AndroidTouchCustomLayout.Presets.Prepend("Default").ToArray();

        private void StepPreset(int direction)
        {
            var names = PresetNames();
            // Wraps in both directions: with 3 names and _presetAt 0, a step of -1 gives (-1 % 3 +
            // 3) % 3 = 2.
            _presetAt = ((_presetAt + direction) % names.Length + names.Length) % names.Length;
            Refresh();
        }

        private void LoadPreset()
        {
            var names = PresetNames();
            // The clamp guards against the preset list having shrunk since the index was last
            // refreshed.
            AndroidTouchCustomLayout.LoadPreset(names[System.Math.Clamp(_presetAt, 0, names.Length - 1)]);
            Refresh();
        }

        private void DeletePreset()
        {
            var names = PresetNames();
            // Index 0 is "Default" and is never deleted; the selection always returns to it
            // afterwards.
            if (_presetAt > 0) AndroidTouchCustomLayout.DeletePreset(names[System.Math.Min(_presetAt, names.Length - 1)]);
            _presetAt = 0;
            Refresh();
        }

        private void SavePreset()
        {
            if (_name == null) return;
            // The raw text is saved, but the trimmed text is used to select; if it is not found,
            // IndexOf gives -1 and Max turns that into 0.
            AndroidTouchCustomLayout.SavePreset(_name.Text);
            var saved = _name.Text.Trim();
            _name.Text = "";
            _name.ReleaseFocus();
            Refresh(saved);
        }

        // ----- display -----

        internal void Refresh(string select = null)
        {
            var chosen = Editable().FirstOrDefault(c => c.Id == Picked);
            if (_picked != null)
            {
                var screen = AndroidTouchCustomLayout.ScreenName(_screen);
                // The size is shown as a whole percentage, e.g. a stored Size of 1.25 reads
                // "125%".
                _picked.Text = chosen == null
                    ? screen + ": drag a control to move it, or tap one to resize it"
                    : $"{screen}: {NameOf(chosen)}, size {AndroidTouchCustomLayout.Of(_screen, chosen.Id).Size * 100f:0}%";
            }
            // Resizing and resetting one control are only enabled while a control is picked.
            foreach (var b in new[] { _smaller, _bigger, _resetOne })
                if (b != null) b.Disabled = chosen == null;
            if (_opacity != null)
            {
                var path = ConfigPath?.Invoke();
                if (!string.IsNullOrEmpty(path))
                    try { _opacity.Text = $"Opacity {AndroidQuickSettings.TouchOpacity(path) * 100f:0}%"; }
                    catch (System.Exception exception) when (exception is System.IO.IOException or System.UnauthorizedAccessException)
                    { _opacity.Text = "Opacity"; }
            }
            var names = PresetNames();
            // An explicit selection, such as a just-saved name, overrides the current index before
            // clamping.
            if (select != null) _presetAt = System.Math.Max(0, System.Array.IndexOf(names, select));
            _presetAt = System.Math.Clamp(_presetAt, 0, names.Length - 1);
            if (_preset != null) _preset.Text = names[_presetAt];
            // Delete is disabled on "Default", matching the guard in DeletePreset.
            if (_delete != null) _delete.Disabled = _presetAt == 0;
        }

        private static HBoxContainer Row(VBoxContainer body)
        {
            // Each row is centred and added to the body in call order, which sets the toolbar's
            // top-to-bottom layout.
            var row = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
            row.AddThemeConstantOverride("separation", 8);
            body.AddChild(row);
            return row;
        }

        private static Button Add(HBoxContainer row, string text, float width, System.Action pressed)
        {
            var button = AndroidSeeThrough.Button(text, new Vector2(width, 50), 18);
            // The handler is attached before the button is returned, so callers only keep
            // references for enabling or disabling it.
            button.Pressed += pressed;
            row.AddChild(button);
            return button;
        }
    }
}
