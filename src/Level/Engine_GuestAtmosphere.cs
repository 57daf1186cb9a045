using System;
using Godot;
using Peldelix.Core;
using Peldelix.Entities;
using Peldelix.Host;

namespace Peldelix.Level;

/// <summary>
/// The guest's atmosphere, read once a frame off the classic frame: the scene flag (float 39),
/// the mist strength (float 143), the wind vector (floats 144-147) and the tree rate (float 147).
/// </summary>
public static class Engine_GuestAtmosphere
{
    /// <summary>
    /// Index 147 is the last lane read, so a frame shorter than 148 floats counts as no scene.
    /// </summary>
    private const int Floats = 148;
    private const int SceneLane = 39;
    private const int MistStrengthLane = 143;
    private const int WindLane = 144;

    private static readonly float[] _frame = new float[Floats];
    private static ulong _readFrame = ulong.MaxValue;

    /// <summary>The volume's strength: 1 is wide open, 0 shut off. Left 1 when the scene is down.</summary>
    public static float MistStrength { get; private set; } = 1f;

    public static bool SceneUp { get; private set; }
    public static Vector4 Wind { get; private set; }
    public static float TreeSpeed { get; private set; }
    public static float TreeClock { get; private set; }

    /// <summary>
    /// Where the trees' swaying sits now, advanced by the tree speed over the clock in
    /// <see cref="StepTrees"/>.
    /// </summary>
    public static float TreePhase { get; private set; }

    private static float _phaseClock = float.NaN;
    private static double _smoothedGuestSeconds = double.NaN;

    /// <summary>
    /// One step of the smoothed guest clock: it runs on the world delta and is pulled toward the
    /// guest's reading by a bounded amount, snapping to it when the two are over half a second apart.
    /// </summary>
    public static double StepInterpolatedSeconds(ref double smoothed, double rawGuestSeconds, float worldDelta)
    {
        if (!double.IsFinite(rawGuestSeconds))
        {
            return smoothed;
        }

        if (!double.IsFinite(smoothed) || Math.Abs(rawGuestSeconds - smoothed) > 0.5)
        {
            smoothed = rawGuestSeconds;
            return smoothed;
        }

        if (worldDelta <= 0f)
        {
            return smoothed;
        }

        double advanced = smoothed + worldDelta;
        // The pull lets the clock run at 0.65 to 1.5 times the world delta, so it never steps back
        // except on a snap. E.g. smoothed 10.0, guest 10.1, delta 0.016: advanced 10.016, pull
        // 0.084 × 0.096 clamped to 0.008, result 10.024.
        double pull = Math.Clamp((rawGuestSeconds - advanced) * Math.Min(1.0, worldDelta * 6.0), -worldDelta * 0.35, worldDelta * 0.5);
        smoothed = advanced + pull;
        return smoothed;
    }

    /// <summary>
    /// Advances the tree phase by the tree speed over the elapsed clock, and records the clock.
    /// </summary>
    public static void StepTrees(float time)
    {
        // A fresh run, or the clock looping back, starts the phase over.
        if (float.IsNaN(_phaseClock) || time < _phaseClock)
        {
            TreePhase = 0f;
            _phaseClock = 0f;
        }

        // Speed is integrated over the elapsed time rather than multiplied by the clock, so a
        // change of tree speed alters the rate without jumping the phase.
        TreePhase += TreeSpeed * (time - _phaseClock);
        _phaseClock = time;

        TreeClock = time;
    }

    public static float Seconds()
    {
        // Before the guest has ticked this reads the engine's own milliseconds.
        double damp = Engine_DrawnFrame.GuestSeconds;
        return double.IsFinite(damp) ? (float)damp : (float)(Time.GetTicksMsec() / 1000d);
    }

    /// <summary>
    /// The smoothed guest clock.
    /// </summary>
    public static float InterpolatedSeconds(float worldDelta)
    {
        double t = Engine_DrawnFrame.GuestSeconds;
        if (!double.IsFinite(t))
        {
            // Clearing it makes the first finite reading afterwards snap rather than be pulled.
            _smoothedGuestSeconds = double.NaN;
            return (float)(Time.GetTicksMsec() / 1000d);
        }

        return (float)StepInterpolatedSeconds(ref _smoothedGuestSeconds, t, worldDelta);
    }

    public static void Take(float[] frame)
    {
        _readFrame = Engine.GetProcessFrames();
        SceneUp = frame[SceneLane] != 0f;
        MistStrength = SceneUp ? frame[MistStrengthLane] : 1f;
        // Float 147 serves twice: clamped to 0..10 as the tree rate, and unclamped as the wind's
        // W.
        TreeSpeed = SceneUp ? Mathf.Clamp(frame[147], 0f, 10f) : 0f;
        Wind = new Vector4(frame[WindLane], frame[145], frame[146], frame[147]);
    }

    /// <summary>
    /// Reads the guest frame at most once per process frame.
    /// </summary>
    public static void Read()
    {
        // Several callers may read in one frame; only the first reaches the host.
        if (_readFrame == Engine.GetProcessFrames()) return;

        if (HostBridge.GetClassicFrame(_frame) < (uint)Floats)
        {
            // Stamping the frame on a short read too keeps it from being retried within the same
            // frame.
            _readFrame = Engine.GetProcessFrames();
            SceneUp = false;
            MistStrength = 1f;
            Wind = Vector4.Zero;
            TreeSpeed = 0f;
            return;
        }

        Take(_frame);
    }
}
