using Godot;
using Peldelix.Host;

namespace Peldelix.Launcher.Tools
{
    /// <summary>
    /// Loads <c>peldelix_hostbridge</c>, checks its ABI version and probes guest
    /// memory. Quits with 0 when all of it passes, 1 otherwise.
    /// </summary>
    public partial class HostBridgeCheck : Node
    {
        public override void _Ready()
        {
            int? version = HostBridge.TryGetRawAbiVersion();
            // Null means the library did not load. The guest memory probe still runs to print its
            // message, but the exit code is 1 either way.
            if (version == null)
            {
                GD.Print("HOST BRIDGE UNAVAILABLE — library not loadable.");
                // Also probe the guest memory path to see if it fails differently.
                var guestProbe = HostBridge.ProbeGuestMemory();
                GD.Print(guestProbe.Message);
                GetTree().Quit(1);
                return;
            }

            GD.Print($"host bridge ABI {version} (expected {248})");
            if (version != 248)
            {
                GD.Print("ABI MISMATCH — rebuild peldelix_hostbridge.");
                GetTree().Quit(1);
                return;
            }

            // Reached only with a matching ABI; the exit code follows the probe alone.
            var probe = HostBridge.ProbeGuestMemory();
            GD.Print($"guest memory: {probe.Message}");
            GD.Print(probe.Success ? "HOST BRIDGE OK" : "HOST BRIDGE FAILED");
            GetTree().Quit(probe.Success ? 0 : 1);
        }
    }
}
