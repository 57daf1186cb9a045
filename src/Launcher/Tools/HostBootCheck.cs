using System;
using Godot;
using Peldelix.Core;
using Peldelix.Host;
using Environment = System.Environment;

namespace Peldelix.Launcher.Tools
{
    /// <summary>
    /// Calls <c>HostBridge.Start(gameDataPath, ...)</c> and then expects
    /// <c>IsRunning == true</c>. Godot is the host process and the bridge
    /// calls in. The guest must stay alive for <see cref="WatchSeconds"/>.
    /// </summary>
    public partial class HostBootCheck : Node
    {
        /// <summary>
        /// How long the guest must stay alive before we declare the host
        /// boundary working.
        /// </summary>
        [Export] public double WatchSeconds { get; set; } = 30.0;

        private double _elapsed;
        private bool _started;

        private string _dataRoot = string.Empty;

        public override void _Ready()
        {
            // ABI handshake first. If this fails, nothing else about the
            // bridge is trustworthy — check it before touching anything that
            // allocates, blits, or dispatches.
            int? abi = HostBridge.TryGetRawAbiVersion();
            // A null version, meaning the library did not load, fails here the same as a wrong
            // number.
            if (abi != 248)
            {
                GD.Print($"host bridge ABI {(abi?.ToString() ?? "unavailable")}, " +
                    $"expected {248} — rebuild peldelix_hostbridge.");
                GetTree().Quit(1);
                return;
            }

            _dataRoot = Engine_GameData.Resolve();
            // An empty path means no game data was found.
            if (_dataRoot.Length == 0)
            {
                GD.Print("no game data found; set PELDELIX_GAME_DATA or stage assets/Fable2/game.");
                GetTree().Quit(1);
                return;
            }

            GD.Print($"host bridge ABI {abi}");
            GD.Print($"game directory: {_dataRoot}");

            // Anything but exactly "1" is a dry run that exits 0, so a run without the flag passes
            // without booting.
            if (Environment.GetEnvironmentVariable("PELDELIX_HOST_BOOT") != "1")
            {
                GD.Print("DRY RUN — set PELDELIX_HOST_BOOT=1 to actually boot the guest in this process.");
                GD.Print("(booting starts the game; it runs headless — no window of its own)");
                GetTree().Quit(0);
                return;
            }

            var start = HostBridge.Start(_dataRoot, Array.Empty<string>());
            GD.Print($"start: {start.Message}");
            if (!start.Success)
            {
                GetTree().Quit(1);
                return;
            }

            // Only set after a successful start; until then _Process does nothing.
            _started = true;
        }

        public override void _Process(double delta)
        {
            if (!_started)
                return;

            // Elapsed time counts from the first frame after start, not from launch.
            _elapsed += delta;

            // Running is checked before the timeout, so a guest that stops on the last frame still
            // fails. Join comes before reading the exit code.
            if (!HostBridge.IsRunning)
            {
                var joined = HostBridge.Join();
                GD.Print($"guest stopped after {_elapsed:F1}s: {joined.Message}");
                GD.Print($"exit code {HostBridge.ExitCode}");
                GD.Print("HOST BOOT FAILED — guest did not stay running");
                GetTree().Quit(1);
            }
            else if (_elapsed >= WatchSeconds)
            {
                GD.Print($"guest still running after {_elapsed:F1}s: {HostBridge.Status}");
                GD.Print("HOST BOOT OK — the guest is alive inside Godot's process");
                GD.Print("(no external shutdown yet — the guest exits with this process)");
                GetTree().Quit(0);
            }
        }
    }
}
