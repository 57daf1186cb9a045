using Godot;
using Peldelix.Core;
using Peldelix.Entities;
using Peldelix.Host;
using Peldelix.Lighting;

namespace Peldelix.Game
{
    /// <summary>
    /// While local co-op runs, the screen splits into one view of the level per player: top and bottom,
    /// or side by side. Each is a <see cref="SubViewport"/> sharing the live level's world under its own camera.
    /// - Player one's camera copies the renderer's camera.
    /// - Player two's camera follows the guest's second player camera, smoothed along a tick line.
    /// Without a second player camera the views are freed and the shared screen returns.
    /// </summary>
    public partial class GameSplitView : CanvasLayer
    {
        /// <summary>The switch that turns the split on (on by default).</summary>
        public const string SwitchKey = "coop_split_screen";

        /// <summary>The orientation as a text switch: "horizontal" stacks the views in two rows, anything else puts
        /// them side by side.</summary>
        public const string OrientationKey = "coop_split_screen_orientation";

        /// <summary>The player picked split screen for this launch.</summary>
        public static bool Wanted => Engine_Switches.Flag(SwitchKey, true);

        /// <summary>Top and bottom instead of sideways.</summary>
        public static bool WantsStacked => Engine_Switches.String(OrientationKey, "vertical")
            .Equals("horizontal", System.StringComparison.OrdinalIgnoreCase);

        public static bool Active { get; private set; }

        readonly SubViewport[] _views = new SubViewport[2];
        readonly Camera3D[] _cameras = new Camera3D[2];

        /// <summary>Player two's camera over the guest's ticks: each emission is observed once and drawn at
        /// the frame's own time in between.</summary>
        readonly Engine_TickTimeline _secondLine = new Engine_TickTimeline(true);

        /// <summary>The container the two views stack in. Null when closed.</summary>
        Control _frame;

        bool _reported;

        public override void _Ready() => Layer = 1;

        public override void _ExitTree() => Collapse(); // frees the views and gives the 3D back to the parent viewport

        /// <summary>Keeps the split open while local co-op has a second player camera, and closes it otherwise.
        /// <paramref name="first"/> is the renderer's camera, which player one's view copies.</summary>
        public void Follow(Camera3D first)
        {
            // The second view exists only while the title runs local co-op and the split switch is
            // on. Otherwise found stays null and the split collapses.
            HostBridge.GuestCamera? found = Engine_TitleGame.Active.LocalCoop && Wanted
                ? HostBridge.GetPlayerCamera(2)
                : null;
            // A missing, default or unstated second camera closes the split on this frame. Follow
            // runs again on the next one, so the split reopens as soon as the camera comes back.
            if (found is not HostBridge.GuestCamera second || second.IsDefault
                || !GameWorld.TryStatedCamera(second, out Transform3D secondPose, out _))
            {
                Collapse();
                return;
            }

            // Open builds both views and cameras, so the code below finds them in place from here
            // on.
            if (!Active) Open();

            // The frame stacks into rows or columns while the player changes the orientation: the
            // per-view size and the camera aim below re-read `narrow`, so they follow the same flip.
            bool stacked = WantsStacked;
            // Flipping the orientation clears _reported so the new layout is logged once.
            if (_frame is BoxContainer box && box.Vertical != stacked)
            {
                box.Vertical = stacked;
                _reported = false;
            }
            // Sent every frame, not only on a flip, so Engine_Views always matches the current
            // switch.
            Engine_Views.SetStacked(stacked);

            Vector2 visible = GetViewport().GetVisibleRect().Size;
            // With a 1920x1080 rect, stacked views are 1920x540 each and side-by-side views are
            // 960x1080. Max(1, …) keeps every side at least 1 even when the rect is empty.
            Vector2I viewSize = stacked
                ? new Vector2I(Mathf.Max(1, (int)visible.X), Mathf.Max(1, (int)visible.Y / 2))
                : new Vector2I(Mathf.Max(1, (int)visible.X / 2), Mathf.Max(1, (int)visible.Y));
            foreach (SubViewport view in _views)
            {
                // Assigned only on a change, so the views are not resized every frame.
                if (view is not null && view.Size != viewSize) view.Size = viewSize;
            }

            // Views narrower than 4:3 keep the horizontal angle, the others the vertical one.
            bool narrow = viewSize.X * 3 < viewSize.Y * 4;

            // Index 0 is player one and index 1 is player two in both arrays.
            Camera3D playerOne = _cameras[0];
            if (playerOne is not null)
            {
                playerOne.GlobalTransform = first.GlobalTransform;
                // The renderer's Fov is taken as a vertical angle and turned into a 4:3 horizontal
                // one, which Aim turns back unless the view is narrow. For example, 90° vertical
                // gives about 106.3° horizontal, and a wide view gets 90° again.
                Aim(playerOne, HorizontalFromVertical(first.Fov), narrow);
            }

            Camera3D playerTwo = _cameras[1];
            if (playerTwo is not null)
            {
                // The guest gives its angle in radians; Aim and the line work in degrees.
                float secondFov = Mathf.RadToDeg(second.HorizontalFov);
                uint tick = Engine_TickClock.GuestGameTick;
                Transform3D pose = secondPose;
                float drawnFov = secondFov;
                // Compared squared against 16, so a move farther than 4 units between emissions is
                // a jump.
                const float jumpDistance = 4f;
                // While the guest frame is unchanged the line only advances to the frame's own time; a new one is
                // observed on it, or starts the line over when flagged or farther than jumpDistance from the last.
                if (!Engine_GuestFrame.Changed && !_secondLine.Empty)
                {
                    // An unchanged guest frame is not observed again. The line only moves on to
                    // the drawn frame's time.
                    pose = _secondLine.Advance(Engine_DrawnFrame.NowUsec, Engine_DrawnFrame.DrawTick);
                    drawnFov = _secondLine.DrawnScalar;
                }
                else if (!second.Flag && !_secondLine.Empty
                    && !(_secondLine.Newest.Origin.DistanceSquaredTo(secondPose.Origin) > jumpDistance * jumpDistance))
                {
                    // Observe before Advance, so the drawn pose already includes this emission.
                    _secondLine.Observe(tick, secondPose, secondFov);
                    pose = _secondLine.Advance(Engine_DrawnFrame.NowUsec, Engine_DrawnFrame.DrawTick);
                    drawnFov = _secondLine.DrawnScalar;
                }
                else
                {
                    // After a reset, this frame draws the guest's pose and angle as they are, with
                    // no smoothing.
                    _secondLine.Reset(tick, secondPose, secondFov);
                }
                playerTwo.GlobalTransform = pose;
                // An angle that is not finite or lies outside 1°–179° leaves the camera's previous
                // angle in place.
                if (float.IsFinite(drawnFov) && drawnFov >= 1f && drawnFov <= 179f) Aim(playerTwo, drawnFov, narrow);
            }

            // Logged once per open and once per orientation flip, not every frame.
            if (!_reported)
            {
                _reported = true;
                GD.Print($"[split-view] split {(stacked ? "top and bottom" : "side by side")}: {viewSize.X}x{viewSize.Y} per player, {(narrow ? "horizontal" : "vertical")} angle kept");
            }
        }

        /// <summary>Aims a view's camera at <paramref name="horizontalDegrees"/>: a <paramref name="narrow"/> view keeps
        /// the horizontal angle, the others keep the vertical angle worked out from it.</summary>
        static void Aim(Camera3D camera, float horizontalDegrees, bool narrow)
        {
            // Width holds the horizontal angle and Height the vertical one. KeepAspect is written
            // only when it changes.
            Camera3D.KeepAspectEnum keepAspect = narrow ? Camera3D.KeepAspectEnum.Width : Camera3D.KeepAspectEnum.Height;
            if (camera.KeepAspect != keepAspect) camera.KeepAspect = keepAspect;
            camera.Fov = narrow ? horizontalDegrees : VerticalFromHorizontal(horizontalDegrees);
        }

        /// <summary>The vertical angle a 4:3 view with a horizontal angle of <paramref name="horizontalDegrees"/> shows.</summary>
        static float VerticalFromHorizontal(float horizontalDegrees) => Mathf.RadToDeg(
            2f * Mathf.Atan(0.75f * Mathf.Tan(Mathf.DegToRad(horizontalDegrees) * 0.5f)));

        /// <summary>The horizontal angle a 4:3 view with a vertical angle of <paramref name="verticalDegrees"/> shows.</summary>
        static float HorizontalFromVertical(float verticalDegrees) => Mathf.RadToDeg(
            2f * Mathf.Atan(Mathf.Tan(Mathf.DegToRad(verticalDegrees) * 0.5f) / 0.75f));

        /// <summary>
        /// Builds a container holding two views over the parent's world. It then hands the drawing
        /// of the 3D level to the views.
        /// </summary>
        void Open()
        {
            Viewport parent = GetViewport();
            World3D world = parent.World3D; // the same 3D world as the level itself
            // The two views stack into a container without separation, so no seam is drawn between them.
            BoxContainer frame = new()
            {
                Name = "SplitViews",
                Vertical = WantsStacked,
                MouseFilter = Control.MouseFilterEnum.Ignore,
            };
            // Full-rect anchors make the frame cover the whole screen, so each view gets half of
            // it.
            frame.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            frame.AddThemeConstantOverride("separation", 0);
            _frame = frame;
            AddChild(_frame);

            for (int player = 0; player < 2; player++)
            {
                // Each view copies the parent's anti-aliasing, scaling, shadow atlas and LOD
                // settings, so a split view renders like the shared screen. Input is left to the
                // parent.
                SubViewport view = new()
                {
                    Name = player == 0 ? "PlayerOneView" : "PlayerTwoView",
                    World3D = world,
                    OwnWorld3D = false,
                    TransparentBg = false,
                    HandleInputLocally = false,
                    RenderTargetUpdateMode = SubViewport.UpdateMode.Always,
                    Msaa3D = parent.Msaa3D,
                    ScreenSpaceAA = parent.ScreenSpaceAA,
                    UseTaa = parent.UseTaa,
                    UseDebanding = parent.UseDebanding,
                    Scaling3DMode = parent.Scaling3DMode,
                    Scaling3DScale = parent.Scaling3DScale,
                    PositionalShadowAtlasSize = parent.PositionalShadowAtlasSize,
                    PositionalShadowAtlas16Bits = parent.PositionalShadowAtlas16Bits,
                    MeshLodThreshold = parent.MeshLodThreshold,
                };
                // All four positional shadow atlas quadrants copy the parent's subdivision too.
                for (int quadrant = 0; quadrant < 4; quadrant++)
                    view.SetPositionalShadowAtlasQuadrantSubdiv(quadrant, parent.GetPositionalShadowAtlasQuadrantSubdiv(quadrant));

                // Current marks the camera within its own SubViewport, so each view draws through
                // its own camera. The compositor is built per player index.
                Camera3D camera = new()
                {
                    Name = player == 0 ? "PlayerOneCamera" : "PlayerTwoCamera",
                    Near = 0.05f,
                    Far = 20000f,
                    KeepAspect = Camera3D.KeepAspectEnum.Width,
                    Attributes = Engine_LevelLighting.BuildCameraAttributes(),
                    Compositor = Engine_LevelLighting.BuildCompositor(player),
                    Current = true,
                };
                view.AddChild(camera);
                // Attached after the camera is in the view.
                Engine_DepthPrepassMarker.Attach(camera);

                SubViewportContainer body = new()
                {
                    Name = player == 0 ? "PlayerOne" : "PlayerTwo",
                    Stretch = true, // the view takes the container's size
                    SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                    SizeFlagsVertical = Control.SizeFlags.ExpandFill,
                    MouseFilter = Control.MouseFilterEnum.Ignore,
                };
                body.AddChild(view);
                _frame.AddChild(body);

                _views[player] = view;
                _cameras[player] = camera;
            }

            // The views draw the level now, not the parent viewport
            parent.Disable3D = true;

            // Active is set before SetSplit, so Engine_Views sees an open split.
            Active = true;
            Engine_Views.SetStacked(frame.Vertical);
            Engine_Views.SetSplit(_views[0], _views[1], _cameras[1]);
            _reported = false; // a reopen reports again
            GD.Print("[split-view] local co-op split screen: a view per player");
        }

        /// <summary>
        /// Called every frame without a second camera and on tree exit, so it must be repeatable. A
        /// second call finds nothing open and returns.
        /// </summary>
        void Collapse()
        {
            if (!Active && _frame is null) return;
            // GetViewport needs the node in the tree; outside it, only the views are freed.
            if (IsInsideTree()) GetViewport().Disable3D = false;
            // Engine_Views is cleared only if the split was opened.
            if (Active) Engine_Views.SetSplit(null, null, null);
            _frame?.QueueFree(); // its SubViewports live under it
            _frame = null;
            for (int player = 0; player < 2; player++)
            {
                // Each player's compositor is released before the camera references are dropped.
                Engine_LevelLighting.ReleaseCompositor(_cameras[player], false);
                _views[player] = null;
                _cameras[player] = null;
            }
            // Logged before Active is cleared, and only when a split was actually open.
            if (Active) GD.Print("[split-view] shared screen again");
            Active = false;
        }
    }
}
