using Godot;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Peldelix.Core;
using Peldelix.AndroidRuntime;


namespace Peldelix.Fx;

public sealed partial class Engine_FxDriver : Node
{
    /// <summary>Every live FableFx, in registration order. Static so a
    /// FableFx registers with no node plumbing — the point is that a
    /// system needs zero wiring.</summary>
    static readonly List<FableFx> Systems = new();

    /// <summary>Live driver — the single stepper while it's in the
    /// tree.</summary>
    static Engine_FxDriver _current;

    /// <summary>Number of systems stepped in the last frame; 0 on a
    /// frame where the device was lost.</summary>
    public static int Stepped;

    public static bool Present =>
        _current != null && GodotObject.IsInstanceValid(_current)
                         && _current.IsInsideTree();

    internal static void Register(FableFx fx)
    {
        // A duplicate Register would otherwise step the same system twice per frame.
        if (!Systems.Contains(fx))
            Systems.Add(fx);
        // Pick the stepper that matches the driver's presence now, so a late registration is
        // neither stepped twice nor left unstepped.
        fx.SetProcess(!Present);
    }

    internal static void Unregister(FableFx fx) => Systems.Remove(fx);

    /// <summary>Show/hide every FableFx at once.</summary>
    public static void SetAllVisible(bool visible)
    {
        foreach (var fx in Systems)
            if (GodotObject.IsInstanceValid(fx))
                fx.Visible = visible;
    }

    public override void _EnterTree()
    {
        _current = this;
        SetSelfStepping(false);
    }

    public override void _ExitTree()
    {
        // A driver that is not the live one must not clear the slot or turn self-stepping back on.
        if (_current != this)
            return;
        _current = null;
        SetSelfStepping(true);
    }

    /// <summary>Which of the two steppers runs. On while the driver
    /// isn't around — then something has to. Off while it is, or two
    /// processes would step every system.</summary>
    static void SetSelfStepping(bool on)
    {
        // Walk backwards so RemoveAt never shifts an entry not yet visited.
        for (int i = Systems.Count - 1; i >= 0; i--)
        {
            var fx = Systems[i];
            if (!GodotObject.IsInstanceValid(fx))
            {
                Systems.RemoveAt(i);
                continue;
            }
            fx.SetProcess(on);
        }
    }

    public override void _Process(double delta)
    {
        if (Engine_RdHealth.IsDeviceLost)
        {
            // Reset so a lost-device frame reads 0, not the previous frame's count.
            Stepped = 0;
            return;
        }

        // Begun after the lost-check so a lost-device frame records no
        // `fablefx` scope at all.
        using var _ = FableFx.FrameWork.BeginFrame();
        using var fxScope = Engine_FramePhases.Measure("fablefx");

        var cam = GetViewport()?.GetCamera3D();
        // With no valid camera, systems get null for the camera, position and transform.
        Vector3? camPos = null;
        Transform3D? camXform = null;
        if (cam != null && GodotObject.IsInstanceValid(cam))
        {
            camPos   = cam.GlobalPosition;
            camXform = cam.GlobalTransform;     // one read per frame
            // Before any system steps.
            FableFx.PrepareFrame(cam);
        }

        Stepped = 0;
        FableFx.LapAt = Stopwatch.GetTimestamp();
        var advance = Engine_DrawAdvance.Seconds(delta);
        for (int i = 0; i < Systems.Count; i++)
        {
            var fx = Systems[i];
            if (!GodotObject.IsInstanceValid(fx))
            {
                // Step back so the system that shifted into slot i is not skipped.
                Systems.RemoveAt(i--);
                continue;
            }
            fx.Step(advance, cam, camPos, camXform);
            Stepped++;
        }
        FableFx.FrameWork.Lap(1, ref FableFx.LapAt);

        AndroidFxLightLimit.Tick(cam, delta);
    }
}
