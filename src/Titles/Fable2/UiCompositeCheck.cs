using System;
using Godot;

namespace Peldelix.Titles.Fable2
{
    /// <summary>
    /// Development proof that the HUD renders over the 3D world.
    ///
    /// It sets up a coloured backdrop and a camera, reveals the HUD, logs how
    /// the HUD's layer and sub-viewport are wired, then writes a screenshot
    /// and quits.
    /// </summary>
    public partial class UiCompositeCheck : Node3D
    {
        private GameUi _ui;
        /// <summary>
        /// Frames counted since the first _Process with a built GameUi; the reveal waits for frame
        /// 5 and the capture for frame 12.
        /// </summary>
        private int _frames;

        public override void _Ready()
        {
            var world = new MeshInstance3D { Name = "Backdrop" };
            // A gameplay-shaped backdrop. It stands in for the level's
            // sky-dome, which is not black, so a black backdrop would hide
            // a failure.
            world.Mesh = new QuadMesh { Size = new Vector2(40f, 24f) };
            world.MaterialOverride = new StandardMaterial3D
            {
                AlbedoColor = new Color(0.15f, 0.30f, 0.55f),
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            };
            // The camera sits at the origin looking down -Z, so the quad is 12 units straight
            // ahead, well inside the 0.05 to 1000 clip range.
            world.Position = new Vector3(0f, 0f, -12f);
            AddChild(world);

            var camera = new Camera3D { Name = "WorldCamera", Near = 0.05f, Far = 1000f };
            AddChild(camera);
            // Without this the main viewport may have no current camera and draw nothing behind
            // the HUD.
            camera.MakeCurrent();

            _ui = new GameUi { Name = "GameUi" };
            AddChild(_ui);
        }

        public override void _Process(double delta)
        {
            // The short-circuit leaves the counter untouched while _ui is null.
            if (_ui == null || ++_frames < 5)
            {
                return;
            }
            if (!_ui.IsRevealed)
            {
                _ui.Reveal();
                Report();
                // Returning here gives the revealed HUD later frames to lay out and draw before
                // anything is captured.
                return;
            }
            if (_frames >= 12)
            {
                Capture();
            }
        }

        /// <summary>
        /// The four facts that distinguish "wired" from "working":
        /// container visibility and size, the sub-viewport's render mode and
        /// alpha, and which camera the sub-viewport actually found. Without
        /// a current camera it renders nothing at all.
        /// </summary>
        private void Report()
        {
            // These paths must match the node names GameUi builds, or both lookups come back null
            // and the report says so.
            var viewport = _ui.GetNodeOrNull<SubViewport>("UiLayer/UiView/UiViewport");
            var container = _ui.GetNodeOrNull<SubViewportContainer>("UiLayer/UiView");
            GD.Print($"[ui-composite] built={_ui.IsBuilt} revealed={_ui.IsRevealed}");
            GD.Print(container == null
                ? "[ui-composite] NO CONTAINER — GameUi did not build its layer"
                : $"[ui-composite] container visible={container.Visible} size={container.Size} " +
                  $"stretch={container.Stretch}");
            if (viewport == null)
            {
                GD.Print("[ui-composite] NO SUB-VIEWPORT");
                return;
            }
            GD.Print($"[ui-composite] viewport size={viewport.Size} " +
                     $"update={viewport.RenderTargetUpdateMode} " +
                     $"ownWorld={viewport.OwnWorld3D} transparent={viewport.TransparentBg}");
            var camera = viewport.GetCamera3D();
            GD.Print(camera == null
                ? "[ui-composite] NO CURRENT CAMERA in the sub-viewport — this renders nothing"
                : $"[ui-composite] current camera '{camera.Name}' proj={camera.Projection} " +
                  $"size={camera.Size} pos={camera.GlobalPosition}");
        }

        private async void Capture()
        {
            // The environment variable overrides the output path; the /tmp path is used only when
            // it is unset.
            var target = System.Environment.GetEnvironmentVariable("PELDELIX_UI_SHOT") ?? "/tmp/ui_composite.png";
            // Two completed draws pass before the read, so the grabbed texture holds a frame drawn
            // after the reveal.
            await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
            await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
            var img = GetViewport().GetTexture().GetImage();
            GD.Print(img.SavePng(target) == Error.Ok ? "wrote " + target : "screenshot failed");
            // Quits with exit code 0 whether or not the PNG was written; only the log line tells
            // the two apart.
            GetTree().Quit(0);
        }
    }
}
