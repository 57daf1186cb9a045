using Godot;
using Peldelix.Core;
using Peldelix.Game;
using Xunit;

namespace Peldelix.Tests;

/// <summary>
/// Game: the pad remap as the game input reads it from the settings and applies it to a pad's
/// presses, the handheld rumble's pulses, and the mouse look drawn ahead of the guest's camera.
/// </summary>
public sealed class GameTests : IDisposable
{
    const uint ButtonA = 0x1000, ButtonB = 0x2000, ButtonX = 0x4000, ButtonY = 0x8000, ButtonLB = 0x0100;

    // The remap tables are the program's own statics: every test leaves them at their defaults.
    public void Dispose() => Engine_PadRemap.ReadAll(new Dictionary<string, string>());

    static (uint Buttons, uint Left, uint Right) Press(int player, uint buttons, uint left = 0, uint right = 0)
    {
        Engine_PadRemap.For(player).Apply(ref buttons, ref left, ref right);
        return (buttons, left, right);
    }

    [Fact]
    public void PadRemapFromSettingsMovesPressesOntoTheirNewButtons()
    {
        Engine_PadRemap.ReadAll(new Dictionary<string, string>
        {
            ["padmap_a"] = "B",
            ["padmap_rt"] = "A",
            ["padmap2_x"] = "Y",
        });

        // Player one: A is now driven by B only, and A drives the right trigger fully.
        Assert.Equal((ButtonA | ButtonB, 0u, 0u), Press(1, ButtonB));
        Assert.Equal((0u, 0u, 255u), Press(1, ButtonA));
        // Player two has his own table; player one's X stays X.
        Assert.Equal((ButtonX | ButtonY, 0u, 0u), Press(2, ButtonY));
        Assert.Equal((ButtonX, 0u, 0u), Press(1, ButtonX));
    }

    [Fact]
    public void PadRemapUnbindsOnNoneAndKeepsTheDefaultForAnUnknownName()
    {
        Engine_PadRemap.ReadAll(new Dictionary<string, string>
        {
            ["padmap_x"] = "none",
            ["padmap_y"] = "bogus",
        });

        Assert.Equal(0u, Press(1, ButtonX).Buttons);
        Assert.Equal(ButtonY, Press(1, ButtonY).Buttons);
    }

    [Fact]
    public void PadRemapPressesADigitalButtonFromATriggerOnlyPastTheThreshold()
    {
        Engine_PadRemap.ReadAll(new Dictionary<string, string> { ["padmap_lb"] = "LT" });

        Assert.Equal(0u, Press(1, 0, left: Engine_PadRemap.TriggerPressed).Buttons);
        Assert.Equal(ButtonLB, Press(1, 0, left: Engine_PadRemap.TriggerPressed + 1).Buttons);
        // The trigger itself still drives the left trigger with its analogue value.
        Assert.Equal(31u, Press(1, 0, left: 31).Left);
    }

    [Fact]
    public void HandheldRumblePulsesWhileTheMotorRunsAndStopsWhenSilenced()
    {
        var rumble = new Engine_HandheldRumble();

        Assert.Equal(Engine_HandheldRumble.Verdict.Pulse, rumble.Observe(0, 65535, 1000));
        Assert.Equal(1f, rumble.Amplitude);
        // The pulse still runs: nothing new until it has lasted its 200 ms.
        Assert.Equal(Engine_HandheldRumble.Verdict.Unchanged, rumble.Observe(0, 65535, 1100));
        Assert.Equal(Engine_HandheldRumble.Verdict.Pulse, rumble.Observe(0, 65535, 1200));
        // A new level renews the pulse at once.
        Assert.Equal(Engine_HandheldRumble.Verdict.Pulse, rumble.Observe(32768, 0, 1250));
        // Levels under one quantum are silence.
        Assert.Equal(Engine_HandheldRumble.Verdict.Stop, rumble.Observe(100, 200, 1300));
        Assert.False(rumble.Running);
        Assert.Equal(Engine_HandheldRumble.Verdict.Unchanged, rumble.Silence());
    }

    [Fact]
    public void MouseLookDrawsTheOutstandingTurnAboutThePivotAndHandsBackWhatWasAbsorbed()
    {
        var look = new Engine_MouseLook();
        // Mode 1 (yaw only), a pivot 2 m ahead, 30 degrees posted and none absorbed yet.
        look.Observe(30, 30, 0, 0, 0, 0, 1f, new Vector3(2f, 0f, 0f), 1, 0f, 0);
        var drawn = Transform3D.Identity;

        Transform3D ahead = look.DrawAhead(drawn);

        // Turned 30 degrees to the right about the point 2 m ahead: the camera swings left of it
        // and keeps looking at it.
        Vector3 pivot = new(0f, 0f, -2f);
        Assert.True(ahead.Origin.DistanceTo(pivot) is > 1.999f and < 2.001f);
        Assert.True(ahead.Origin.X < 0f);
        Vector3 forward = -ahead.Basis.Z;
        Assert.True(forward.AngleTo(pivot - ahead.Origin) < 0.001f);

        // The guest absorbs 20 of the 30 degrees: they are handed back once, and 10 stay owed.
        var (about, adopted) = look.Observe(30, 30, 20, 0, 0, 0, 1f, new Vector3(2f, 0f, 0f), 1, 0f, 0);
        Assert.Equal((20.0, 0.0), (about, adopted));
        Assert.Equal(10.0, look.Outstanding);
        Assert.Equal((0.0, 0.0), look.Observe(30, 30, 20, 0, 0, 0, 1f, new Vector3(2f, 0f, 0f), 1, 0f, 0));
    }

    [Fact]
    public void Fable3KeyActionsAnswerToTheShellDefaultsOfTheirName()
    {
        GameInput.KeyAction[] fable3 = Peldelix.Titles.Fable3.Fable3Input.Instance.KeyActions;

        // A Fable III config that stored a shell default's keys reads them as that action's default.
        foreach (GameInput.KeyAction shell in GameInput.DefaultKeyActions)
            foreach (GameInput.KeyAction action in fable3)
                if (action.Name == shell.Name)
                    Assert.True(action.IsDefault(shell.Defaults), shell.Name);
    }

    [Fact]
    public void GlyphPackSettingForgetsTheLoadedPackOnlyWhenItChanges()
    {
        var read = typeof(GameInput).GetMethod("ReadControllerSettings",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;
        void Read(string pack) => read.Invoke(null, new object[] { new Dictionary<string, string> { ["glyph_pack"] = pack } });

        Read("first");
        int generation = Peldelix.Ui.Engine_UiGlyphPack.Generation;
        Read("first");
        Assert.Equal(generation, Peldelix.Ui.Engine_UiGlyphPack.Generation);
        Read("second");
        Assert.Equal(generation + 1, Peldelix.Ui.Engine_UiGlyphPack.Generation);
        Read(string.Empty);
    }
}
