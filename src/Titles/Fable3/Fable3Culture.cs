/*
 * Polls the host's current culture about twice a second from Godot's per-frame callback, passes it
 * to Engine_GameCulture.Set, and prints a line whenever Set returns true.
 */
namespace Peldelix.Titles.Fable3
{
    using System.Diagnostics.CodeAnalysis;
    using Godot;
    using Godot.Collections;
    using Godot.NativeInterop;
    using Host;
    using Peldelix.Host;
    using Peldelix.Text;
    [Godot.ScriptPathAttribute("res://src/Titles/Fable3/Fable3Culture.cs")]
    public partial class Fable3Culture : Godot.Node
    {
        private const double Period = 0.5;
        private double _since = Period; // start one period out, so the first poll happens at boot
        public override void _Process(double delta)
        {
            _since += delta;
            if (_since < Period) return;
            // Resetting to zero discards the overshoot, so after a 0.7 s frame the next poll still
            // waits a full 0.5 s.
            _since = 0;
            if (Engine_GameCulture.Set(HostBridge.GetCurrentCulture()))
                GD.Print($"[fable3-culture] the guest runs in {Engine_GameCulture.Current}");
        }
    }
}
