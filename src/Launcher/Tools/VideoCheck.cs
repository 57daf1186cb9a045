using Godot;
using System.IO;
using Peldelix.Core;
using Peldelix.Game;
using Peldelix.Host;

namespace Peldelix.Launcher.Tools;

/// <summary>
/// Starts the guest and shows a <see cref="GameVideo"/> for
/// <see cref="WatchSeconds"/>, then shuts the guest down and quits.
/// If PELDELIX_VIDEO_SHOT names a file, up to six screenshots are saved next
/// to it, starting at <see cref="ShotAtSeconds"/> (or PELDELIX_VIDEO_SHOT_AT)
/// and 1.5 s apart.
///
/// Run with <c>godot --headless res://src/tools/VideoCheck.tscn</c>;
/// plain <c>godot res://src/tools/VideoCheck.tscn</c> keeps a window open so
/// the picture can be looked at.
/// </summary>
public partial class VideoCheck : Node
{
    [Export] public double WatchSeconds { get; set; } = 40;
    [Export] public double ShotAtSeconds { get; set; } = 14;

    double _elapsed;
    bool _driving;
    bool _shotTaken;
    int _shots;
    string _shot = string.Empty;

    public override void _Ready()
    {
        _shot = OS.GetEnvironment("PELDELIX_VIDEO_SHOT");
        if (double.TryParse(OS.GetEnvironment("PELDELIX_VIDEO_SHOT_AT"),
                            out double at) && at > 0)
            ShotAtSeconds = at;

        var gameData = Engine_GameData.Resolve();
        // A missing ABI version reads as 0 and fails the check.
        if (gameData.Length == 0 || HostBridge.TryGetAbiVersion().GetValueOrDefault() != 248)
        {
            GD.Print("no game data, or host bridge ABI mismatch.");
            GetTree().Quit(1);
            return;
        }

        GD.Print("[video-check] initialising guest...");
        var init = HostBridge.Initialize(gameData, System.Array.Empty<string>());
        GD.Print("[video-check] " + init.Message);
        if (!init.Success)
        {
            GetTree().Quit(1);
            return;
        }

        // Set only after a successful initialise, so Step never runs on a guest that failed to
        // start.
        _driving = true;
        AddChild(new GameVideo { Name = "GameVideo" });
    }

    public override void _Process(double delta)
    {
        if (!_driving) return;
        // Elapsed time only advances on frames where the guest actually stepped.
        if (!HostBridge.Step())
        {
            // The guest left run_engine early; it still gets a clean shutdown.
            GD.Print("[video-check] guest stopped: " + HostBridge.HostedStatus);
            Finish();
            return;
        }
        _elapsed += delta;
        // Shots fall due at ShotAtSeconds plus 1.5 s per shot already taken, so the default 14
        // gives 14, 15.5, 17, 18.5, 20 and 21.5 s; at most one is saved per frame, and a late
        // frame delays the rest.
        if (_shot.Length > 0 && _shots < 6
            && _elapsed >= ShotAtSeconds + _shots * 1.5)
            TakeShot();
        if (_elapsed >= WatchSeconds)
            Finish();
    }

    void TakeShot()
    {
        var image = GetViewport().GetTexture().GetImage();
        var dir = Path.GetDirectoryName(_shot) ?? string.Empty;
        if (dir.Length > 0)
            Directory.CreateDirectory(dir);
        // "out/v.png" becomes "out/v_0.png", "out/v_1.png" and so on.
        var path = Path.Combine(dir,
            $"{Path.GetFileNameWithoutExtension(_shot)}_{_shots}{Path.GetExtension(_shot)}");
        image.SavePng(path);
        GD.Print($"[video-check] shot {_shots} at {_elapsed:F1}s -> {path}");
        _shots++;
    }

    void Finish()
    {
        // Cleared first so no further Step or Finish runs while the quit is pending.
        _driving = false;
        GD.Print("[video-check] shutdown: " + HostBridge.Shutdown().Message);
        GetTree().Quit(0);
    }
}
