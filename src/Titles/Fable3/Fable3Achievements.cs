using System;
using System.Globalization;
using System.Text;
using Godot;
using Peldelix.Achievements;
using Peldelix.Host;

namespace Peldelix.Titles.Fable3;

/// <summary>
/// The title's achievements layer: drives the achievements each frame (definitions from the
/// title's own XDBF, guest writes into unlocks) and shows each new unlock in the game's TopBox,
/// the way notices are shown. Unlocks wait while the guest is not in game.
/// </summary>
public partial class Fable3Achievements : Node
{
    /// <summary>How long an unlock stays in the TopBox.</summary>
    private const float UnlockSeconds = 5f;

    public override void _Process(double delta)
    {
        Engine_Achievements.Drive();
        int requests = Engine_Achievements.TakeUiRequests();
        if (requests > 0)
            GD.Print($"[achievements] the guest asked for the achievements UI ({requests}x)");

        if (!HostBridge.IsInGame) return;
        foreach (uint id in Engine_Achievements.TakeNewUnlocks())
        {
            var definition = Engine_Achievements.Definition(id);
            string name = definition?.Name is { Length: > 0 } named ? named : "Achievement Unlocked";
            string body = definition is { } d ? $"{name} ({d.Gamerscore.ToString(CultureInfo.InvariantCulture)}G)" : name;
            // As Fable3Notices sends it: milliseconds, then the body in Base64.
            var encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(body));
            HostBridge.PostModCommand(
                $"topbox_notice {(UnlockSeconds * 1000f).ToString("0", CultureInfo.InvariantCulture)} {encoded}");
            GD.Print($"[achievements] unlocked {id} '{name}'");
        }
    }
}
