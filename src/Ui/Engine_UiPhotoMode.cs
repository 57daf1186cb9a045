/*
 * Builds and drives a Photo Mode overlay made of two 3D node groups: a settings panel with eight
 * adjustable rows and command buttons, and a controls help dialog. Build must run first, because
 * it creates every label, icon and hit box that ShowSettings, RefreshDevice, SetStatus and
 * ActionAt later repaint or query. ShowSettings recolors the rows and moves the selection band to
 * match a settings object. RefreshDevice rewrites the help text when the input device changes, and
 * SetHelpOpen swaps which group is visible. ActionAt turns a point into a command index using
 * rectangles recorded during Build, and checks only the help dialog's button while help is open.
 */
using Godot;
 using Peldelix.Core;
using Peldelix.Game;

namespace Peldelix.Ui
{
    public partial class Engine_UiPhotoMode : Node3D
    {
        public const float Width = 460;
        public const float Height = 592;
        public const float HelpHeight = 384;
        static readonly Color Ink = new(.16f,.12f,.08f,1), SelectedInk = new(.45f,.13f,.07f,1);
        readonly MeshInstance3D[] _names = new MeshInstance3D[8], _values = new MeshInstance3D[8], _help = new MeshInstance3D[7];
        /// <summary>
        /// Indices 0 to 15 are the row arrows, two per row, with the left arrow at 2*row and the
        /// right arrow at 2*row+1. Indices 16 to 20 are the panel commands, and 21 is the help
        /// dialog's Back button.
        /// </summary>
        readonly Rect2[] _hitBoxes = new Rect2[22];

        // The first row begins below the title. Rows have equal spacing.
        const float FirstRowY = 152, RowStep = 32;
        Engine_UiTheme _theme;
        Node3D _panel, _helpDialog;
        MeshInstance3D _status, _band;
        /// <summary>
        /// Starts at -1 so the first RefreshDevice call compares against a value it has not stored
        /// yet.
        /// </summary>
        int _inputGeneration = -1;

        /// <summary>
        /// Like the other two device lists in RefreshDevice, this list has exactly seven rows, one
        /// for each help label.
        /// </summary>
        static string[] TouchHelp() => [
            "Left thumb  Move     Drag  Look",
            "Raise / Lower  Up and down",
            "D-pad  Choose and adjust a setting",
            "Take photo  Saves to Pictures / Peldelix",
            "Hide UI  A clear view; tap to bring it back",
            "Reset  Back to where the camera was",
            "Back  Exit Photo Mode"
        ];

        public bool HelpOpen { get; private set; }

        public void Build(Engine_UiTheme theme)
        {
            _theme = theme;
            _panel = new Node3D { Name = "PhotoSettings" };
            _helpDialog = new Node3D { Name = "PhotoControlsHelp" };
            AddChild(_panel);
            AddChild(_helpDialog);
            Frame(_panel, Height);
            _band = Engine_UiTheme.SelectionBand(new Vector2(Width - 36, 30));
            _panel.AddChild(_band);
            Label("Photo Mode", 28, new Vector2(0, 230), Width - 80, 1, SelectedInk);
            Label("Game paused", 16, new Vector2(0, 200), Width - 80, 1);
            // Row y values step down from FirstRowY: row 0 sits at 152 and row 7 at 152 - 7*32 =
            // -72. Each arrow hit box is 36 by 30 and is centered vertically on its row.
            for (int row = 0; row < 8; row++)
            {
                float y = FirstRowY - row * RowStep;
                _names[row] = Label(Engine_PhotoMode.Settings[row], 19, new Vector2(-190, y), 192);
                _values[row] = Label("", 18, new Vector2(110, y), 126, 1);
                Label("<", 20, new Vector2(RowStep, y), 30, 1);
                Label(">", 20, new Vector2(188, y), 30, 1);
                _hitBoxes[row * 2] = new Rect2(14, y - 15, 36, 30);
                _hitBoxes[row * 2 + 1] = new Rect2(170, y - 15, 36, 30);
            }
            Action(16, "a_img", "Take photo", new Vector2(-170, -132));
            Action(17, "x_img", "Reset", new Vector2(24, -132));
            Action(18, "y_img", "Hide UI", new Vector2(-170, -174));
            Action(19, "b_img", "Back", new Vector2(24, -174));
            Action(20, "back.img", "Controls", new Vector2(-85, -216));
            _status = Label("Photos: Pictures / Peldelix", 13, new Vector2(0, -254), Width - 80, 1);
            Frame(_helpDialog, HelpHeight);
            Label("Controls", 26, new Vector2(0, 140), Width - 80, 1, SelectedInk, _helpDialog);
            for (int row = 0; row < _help.Length; row++)
                _help[row] = Label("", 16, new Vector2(-184, 94 - row * 28), 368, 0, parent: _helpDialog);
            Action(21, "b_img", "Back to Photo Mode", new Vector2(-145, -132), _helpDialog, 260);
            // RefreshDevice paints into _help, so it runs after the help labels exist.
            // SetHelpOpen(false) then starts with the panel shown and the dialog hidden.
            RefreshDevice();
            SetHelpOpen(false);
        }

        // Scales the native message frame so it fills the dialog.
        void Frame(Node3D parent, float height)
        {
            // Throws instead of going on without the frame art, because the sizing below depends
            // on the art's measured bounds.
            Node3D frame = _theme.Art("MsgFrame", 0, false, true) ?? throw new System.InvalidOperationException("The native menu parchment is unavailable.");
            frame.Name = "NativePhotoDialog";
            parent.AddChild(frame);
            Rect2 bounds = Engine_UiPointer.CanvasBounds(frame) ??
                throw new System.InvalidOperationException("The native menu parchment has no visible artwork.");
            // The offset is measured before scaling, from the art's visible center to the parent's
            // position. Negating it and multiplying by the new scale leaves the frame Width by
            // height and centered on the parent's origin.
            Vector2 offset = bounds.GetCenter() - new Vector2(parent.GlobalPosition.X, parent.GlobalPosition.Y);
            frame.Scale = new Vector3(Width / bounds.Size.X, height / bounds.Size.Y, 1);
            frame.Position = new Vector3(-offset.X * frame.Scale.X, -offset.Y * frame.Scale.Y, 0);
        }

        MeshInstance3D Label(string text, int size, Vector2 at, float width, int align = 0,
            Color? color = null, Node3D parent = null)
        {
            // Labels sit at z 10, in front of the selection band at z 5. The parent defaults to
            // the settings panel.
            MeshInstance3D label = _theme.Label(text, size, color ?? Ink, align, boxWidth: width);
            label.Position = new Vector3(at.X, at.Y, 10);
            (parent ?? _panel).AddChild(label);
            return label;
        }

        // Tagged native icons make each command's owner clear during controller and keyboard play.
        void Action(int action, string tag, string text, Vector2 at, Node3D parent = null, float width = 145)
        {
            // Both the markup entry and its texture are required, and a missing one aborts Build.
            var icon = Engine_UiTextMarkup.Find(tag) ??
                throw new System.InvalidOperationException("The native Photo Mode button artwork is unavailable.");
            Texture2D iconTexture = _theme.Textures?.Invoke(icon.Texture + ".tex") ??
                throw new System.InvalidOperationException("The native Photo Mode button artwork is unavailable.");
            (parent ?? _panel).AddChild(new MeshInstance3D {
                Mesh = new QuadMesh { Size = new Vector2(36, 36) },
                MaterialOverride = Engine_UiTheme.IconMaterial(iconTexture, 1f),
                Position = new Vector3(at.X + 18, at.Y, 10), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
            });
            Label(text, 18, at + new Vector2(43, 0), width, parent: parent);
            // The hit box covers both icon and text. With the default width of 145 it is 188 wide
            // and 38 tall, and it starts 3 units left of the icon.
            _hitBoxes[action] = new Rect2(at.X - 3, at.Y - 19, width + 43, 38);
        }

        public void ShowSettings(Engine_PhotoMode settings)
        {
            for (int row = 0; row < 8; row++)
            {
                Color color = row == settings.Selected ? SelectedInk : Ink;
                _theme.Paint(_names[row], Engine_PhotoMode.Settings[row], 19, color, boxWidth: 192);
                _theme.Paint(_values[row], settings.Display(row), 18, color, 1, boxWidth: 126);
                // Values wider than the 126-unit box shrink uniformly, so a 252-wide value gets
                // scale 0.5. Max with 1 avoids dividing by zero on an empty value, and narrower
                // values keep scale 1.
                _values[row].Scale = Vector3.One * Mathf.Min(1, 126 / Mathf.Max(_values[row].GetAabb().Size.X, 1));
            }
            // The band uses the same row spacing as Build, so Selected 3 gives y = 152 - 96 = 56.
            _band.Position = new Vector3(8, FirstRowY - settings.Selected * RowStep, 5);
        }

        public void RefreshDevice()
        {
            // Skips repainting while the input mode generation is unchanged.
            if (_inputGeneration == Engine_UiInputMode.Generation)
                return;
            _inputGeneration = Engine_UiInputMode.Generation;
            string[] rows = Engine_UiInputMode.Touch ? TouchHelp() : Engine_UiInputMode.KeyboardMouse ? [
                "WASD  Move     Hold RMB  Look",
                "Q / E  Lower / raise     Wheel  Zoom",
                "Shift  Faster     Ctrl  Slower",
                "Arrows  Select / adjust", "PgUp / PgDn  Change filter",
                "Enter  Take photo     R  Reset",
                "H  Hide UI     F11  Exit Photo Mode"
            ] : [
                "<left.img> Move      <right.img> Look",
                "<lefttrigger.img> Lower      <righttrigger.img> Raise",
                "L3  Hold for faster movement", "<dpad.img> Select / adjust",
                "<leftbutton.img> / <rightbutton.img> Change filter",
                "<a_img> Take photo      <x_img> Reset",
                GamePhotoMode.PadComboOpens ? "<y_img> Hide UI     L3 + R3  Exit Photo Mode" : "<y_img> Hide UI     <b_img> Exit Photo Mode"
            ];
            // Each device list must hold at least _help.Length rows, or this indexing fails.
            for (int row = 0; row < _help.Length; row++) _theme.Paint(_help[row], rows[row], 16, Ink, boxWidth: 368);
        }

        public void SetHelpOpen(bool open)
        {
            HelpOpen = open;
            _panel.Visible = !open;
            _helpDialog.Visible = open;
        }

        // Anchors the settings panel at the left like native menus. Help keeps the scene's centered anchor.
        public void Layout(float canvasWidth)
        {
            // Puts the panel's left edge 20 units in from the canvas's left edge. A 1920-wide
            // canvas gives x = -960 + 20 + 230 = -710.
            Position = new Vector3(-canvasWidth / 2 + 20 + Width / 2, 0, 0);
            // Cancels the parent's offset so the help dialog stays at the centered origin.
            _helpDialog.Position = new Vector3(-Position.X, 0, 0);
        }

        public void SetStatus(string text) => _theme.Paint(_status, text, 13, SelectedInk, 1, boxWidth: 380);

        // Native hit regions map mouse clicks to command rows instead of treating Photo Mode as a controller-only scene.
        public int ActionAt(Vector2 point)
        {
            if (HelpOpen)
                return _hitBoxes[21].HasPoint(point - new Vector2(_helpDialog.Position.X, _helpDialog.Position.Y)) ? 21 : -1;
            // Returns the first matching index. Box 21 is skipped here because its dialog is
            // hidden while the panel is shown.
            for (int action = 0; action < 21; action++) if (_hitBoxes[action].HasPoint(point)) return action;
            return -1;
        }
    }
}
