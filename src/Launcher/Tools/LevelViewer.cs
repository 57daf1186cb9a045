/*
 * Configures the viewer from environment variables, builds the camera and an outlined HUD caption,
 * then mounts the game data banks. If the banks are already mounted, OnMounted is called directly.
 * Otherwise it runs through the asset Mounted event. A missing data root, a missing asset autoload
 * or a failed mount ends the run with exit code 1 through QuitViewer.
 */
using System;
using Godot;
using Peldelix.Assets;
using Peldelix.Core;
using Peldelix.Entities;
using Peldelix.Level;
using Peldelix.Lighting;
using Peldelix.Models;

namespace Peldelix.Launcher.Tools;

/// <summary>
/// The level renderer: sets up the camera and the caption, mounts the game
/// data and shows the level once the banks are mounted.
/// </summary>
public partial class LevelViewer : Node3D
{
    bool _historyReset;
    private Camera3D _camera = null!;
    private Label _caption = null!;
    private Node3D _region = null!;
    private MeshInstance3D? _labHero;
    private bool _orbiting;

    public override void _Ready()
    {
        _shotPath = OS.GetEnvironment("PELDELIX_LEVEL_SHOT");
        GD.Print("[level-viewer] depth pre-pass "
            + ProjectSettings.GetSetting("rendering/driver/depth_prepass/enable"));
        // The period is taken only when the value parses as a positive integer. For example, "30"
        // sets it to 30, while "0", "-5" or "abc" leave _reportPeriod at its default.
        if (int.TryParse(OS.GetEnvironment("PELDELIX_EXPOSURE_DUMP"),
                out int reportPeriod) && reportPeriod > 0)
        {
            _reportPeriod = reportPeriod;
        }
        if (int.TryParse(OS.GetEnvironment("PELDELIX_LEVEL_WARMUP"),
                out int warmupFrames) && warmupFrames > 0)
        {
            ShotWarmupFrames = warmupFrames;
        }
        // Only the exact value "0" turns both prop shadows and shadow proxies off. Any other
        // value, including none, leaves them as they are.
        if (OS.GetEnvironment("PELDELIX_LEVEL_SHADOW_PROXY") == "0")
        {
            Engine_PropShadow.Enabled = false;
            Engine_ShadowProxy.Enabled = false;
        }
        // An unset or empty PELDELIX_LEVEL keeps the current LevelName.
        string wantLevel = OS.GetEnvironment("PELDELIX_LEVEL") ?? "";
        if (wantLevel.Length > 0) LevelName = wantLevel;
        // Far is 20000 and Near is 0.05, a ratio of 400000 between the planes.
        _camera = new Camera3D
        {
            Name = "Camera",
            Current = true,
            Near = 0.05f,
            Far = 20000f,
            Attributes = Engine_LevelLighting.BuildCameraAttributes(),
            Compositor = Engine_LevelLighting.BuildCompositor(0),
        };
        AddChild(_camera);
        Engine_DepthPrepassMarker.Attach(_camera);

        var hud = new CanvasLayer { Name = "Hud" };
        AddChild(hud);
        _caption = new Label
        {
            Name = "Caption",
            Position = new Vector2(12, 8),
            AutowrapMode = TextServer.AutowrapMode.Off,
        };
        _caption.AddThemeColorOverride("font_color", new Color(0.92f, 0.93f, 0.96f));
        _caption.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0));
        _caption.AddThemeConstantOverride("outline_size", 4);
        hud.AddChild(_caption);
        // Placeholder text shown while the banks are being mounted.
        _caption.Text = "mounting banks...";

        if (Engine_ClassicMaterial.Active)
        {
            // An empty value skips the replay. A failed load is only printed, and the classic path
            // is still set up afterwards.
            string replay = OS.GetEnvironment("PELDELIX_CLASSIC_FRAME");
            if (replay.Length > 0)
            {
                GD.Print(Engine_ClassicPath.LoadReplay(replay, out string replayError)
                    ? "[level-viewer] classic frame replayed from " + replay
                    : "[level-viewer] classic frame NOT loaded from " + replay + ": " + replayError);
            }
            Engine_ClassicPath.Ensure(this);
            string shadowMaps = OS.GetEnvironment("PELDELIX_CLASSIC_SHADOWMAPS");
            // Any value other than these three leaves MapMode unchanged.
            if (shadowMaps is "capture" or "black" or "white")
            {
                Engine_ClassicShadows.MapMode = shadowMaps;
            }
        }
        LabReady();

        string dataRoot = Engine_GameData.Resolve();
        // The viewer quits here, before any asset events are subscribed.
        if (dataRoot.Length == 0)
        {
            GD.PrintErr("[level-viewer] no game data found; set PELDELIX_GAME_DATA.");
            QuitViewer(1);
            return;
        }
        var assets = Engine_GameAssets.Instance;
        if (assets is null)
        {
            GD.PrintErr("[level-viewer] Engine_GameAssets autoload is not present.");
            QuitViewer(1);
            return;
        }
        // Both handlers are attached before the state checks below, so a mount that is already in
        // progress still reports back through these events.
        assets.Mounted += (count) => { OnMounted(count); };
        assets.MountFailed += (reason) =>
        {
            GD.PrintErr("[level-viewer] could not mount " + dataRoot + ": " + reason);
            QuitViewer(1);
        };
        // There are three cases: already mounted calls OnMounted now, idle starts a mount, and
        // mounting in progress waits for the events.
        if (assets.IsMounted)
        {
            OnMounted(assets.FileCount);
        }
        else if (!assets.IsMounting)
        {
            assets.Mount(dataRoot);
        }
    }

    /// <summary>
    /// The compositor is released with its buffers disabled before the tree quits, the same way
    /// _ExitTree releases it.
    /// </summary>
    private void QuitViewer(int exitCode)
    {
        Engine_LevelLighting.ReleaseCompositor(_camera, disableBuffers: true);
        GetTree().Quit(exitCode);
    }

    public override void _ExitTree()
    {
        Engine_LevelLighting.ReleaseCompositor(_camera, disableBuffers: true);
    }

    // ======================================================================
    // Assets
    // ======================================================================

    private int _framesRendered;
    /// <summary>
    /// Splits on ';', trims each part and drops parts that end up empty. For example, "a.glb;
    /// ;b.glb " becomes ["a.glb", "b.glb"], and an all-blank string gives an empty array.
    /// </summary>
    internal static string[] ParseHeroPreviewParts(string paths) =>
        paths.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    private bool _classicLoaded;
    private long _classicLoadFrom;
    private int _framesWaited;
    private int _classicFramesWaited;

    double _cpuSum, _gpuSum, _setupSum;
    int _timed;
    bool _requested;
    int _reportPeriod;
    long _frames;
    bool _fogOff;
    private System.Collections.Generic.List<(Vector3 position, float yawDeg, float rightM, float upM)>?
        _tourSpots;
    private byte[]? _maskBytes;

    int _landscapePrinted;

    private bool _labSkyOff, _labBillboardsOff, _labFogOff;
}
