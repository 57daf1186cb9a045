using System.Collections.Generic;
using Godot;
using Peldelix.Core;
using Environment = Godot.Environment;

namespace Peldelix.Lighting;

/// <summary>
/// Draw-distance streaming changes the geometry around the camera while SDFGI
/// keeps lighting from what it saw before.
///
/// <para>So the refresh does NOT rebuild now: turn SDFGI off instead, so the
/// stale information stops being lit and the sky/ambient diffuse lights
/// the changed area flatly until the refresh lands. Re-enabling is what runs
/// the pending rebuild. A hysteresis hold keeps the clear and rebuild a few
/// frames apart so chunk churn cannot strobe.</para>
/// </summary>
public static class Engine_GiRefresh
{
    private const float NearMetres = 50f;
    private const double SettleSeconds = 0.6;
    private const double MaxWaitSeconds = 5.0;
    private const double MinSecondsBetween = 2.5;
    private const int OffFrames = 2;
    private static readonly List<Aabb> _arrived = new();
    /// <summary>
    /// Starts at MaxValue so the first near arrival is not held back by MinSecondsBetween. Adding
    /// delta to it leaves it huge.
    /// </summary>
    private static double _sinceRebuild = double.MaxValue;

    /// <summary>
    /// Diagnostics can disable GI as a technique rather than a startup holdoff.
    /// The arrival bookkeeping remains active so re-enabling can rebuild for
    /// streamed geometry that arrived while GI was off.
    /// </summary>
    public static bool ForcedOff;

    /// <summary>
    /// While set, GI stays off and streamed arrivals are dropped. Setting or
    /// clearing it keeps GI off for <see cref="PostHoldSettleFrameCount"/> more frames.
    /// </summary>
    public static bool HoldForWorldLoad
    {
        get => _holdForWorldLoad;
        set
        {
            // Both branches rearm the countdown: any set to true, and a true-to-false release.
            // Setting false while already false leaves it alone.
            if (_holdForWorldLoad && !value)
                _postHoldSettleFrames = PostHoldSettleFrameCount;
            else if (value)
                _postHoldSettleFrames = PostHoldSettleFrameCount;
            _holdForWorldLoad = value;
        }
    }
    private static bool _holdForWorldLoad;

    /// <summary>Frames GI stays off after a world-load hold; counted in frames, not wall-clock time.</summary>
    public const int PostHoldSettleFrameCount = 2;

    /// <summary>Frames left before the GI field is reactivated after a world-load hold.</summary>
    private static int _postHoldSettleFrames;

    /// <summary>True while the settle gate owns SDFGI off; excludes the caller's setting and normal age-pacing off-frames.</summary>
    public static bool SettlingAfterWorldLoad => _postHoldSettleFrames > 0;

    internal static void ResetWorldLoadGateForTest()
    {
        _holdForWorldLoad = false;
        _postHoldSettleFrames = 0;
    }

    private static int _offFor;

    /// <summary>Dump and diagnostics can read this; not used for gameplay.</summary>
    public static int Rebuilds;
    private static bool _pending;
    private static double _quiet;
    private static double _waiting;

    public static bool HoldingOff { get; private set; }

    public static bool AdvanceWorldLoadGate()
    {
        // ForcedOff keeps arrivals so re-enabling can rebuild for them. Only the world-load hold
        // discards them.
        if (ForcedOff || HoldForWorldLoad)
        {
            if (HoldForWorldLoad)
            {
                lock (_arrived) _arrived.Clear();
                _pending = false;
                _quiet = 0.0;
                _waiting = 0.0;
            }
            return false;
        }
        // Reached only after the hold is released. Each call consumes one frame and discards
        // arrivals, so with 2 the gate returns false on the first two calls and true on the third.
        if (_postHoldSettleFrames > 0)
        {
            lock (_arrived) _arrived.Clear();
            _pending = false;
            _quiet = 0.0;
            _waiting = 0.0;
            _postHoldSettleFrames--;
            return false;
        }
        return true;
    }

    /// <summary>
    /// A streamed static mesh just entered the scene. Buffered so the
    /// next Tick can decide whether it landed close enough to the eye to look
    /// wrong. Dynamic characters and moving platforms must not join this set:
    /// their continuous transform changes would defer lighting for the life of
    /// the object.
    /// </summary>
    public static void StaticGeometryArrived(VisualInstance3D instance)
    {
        if (!GodotObject.IsInstanceValid(instance) || !instance.IsInsideTree()) return;
        // Prefers a non-zero custom AABB, then the mesh's own; a multimesh's spans all its items.
        // Anything else yields an empty box at the local origin.
        var local = instance is MultiMeshInstance3D multimesh && multimesh.Multimesh is { } buffer
            ? buffer.CustomAabb.Size != Vector3.Zero ? buffer.CustomAabb
              : buffer.GetAabb()
            : instance is MeshInstance3D mesh
            ? mesh.CustomAabb.Size != Vector3.Zero ? mesh.CustomAabb
              : mesh.Mesh?.GetAabb() ?? new Aabb()
            : instance is GeometryInstance3D geometry
                ? geometry.CustomAabb
                : new Aabb();
        // Transforming the local box gives a world-space box that encloses it.
        var box = instance.GlobalTransform * local;
        lock (_arrived)
        {
            // Capped at 512 boxes. Further arrivals are dropped until the next Tick empties the
            // list.
            if (_arrived.Count < 512) _arrived.Add(box);
        }
    }

    /// <summary>
    /// Once per frame on the main thread. Toggles SDFGI only as the refresh
    /// gate.
    /// </summary>
    public static void Tick(Environment environment, Camera3D camera, double delta)
    {
        if (environment is null) return;
        // Modern model with SDFGI enabled.
        if (!Engine_LevelLighting.SdfgiEnabled || !Engine_LightingFrame.ModernModel)
        {
            // While SDFGI is unused, all pacing state is reset and queued arrivals are discarded,
            // so nothing stale fires once it comes back.
            HoldingOff = false;
            _pending = false;
            _waiting = 0.0;
            _quiet = 0.0;
            if (environment.SdfgiEnabled) environment.SdfgiEnabled = false;
            lock (_arrived) if (_arrived.Count > 0) _arrived.Clear();
            return;
        }
        if (!AdvanceWorldLoadGate())
        {
            if (environment.SdfgiEnabled) environment.SdfgiEnabled = false;
            return;
        }
        // GI comes back on after the gate or a disabled model. Restarting _sinceRebuild keeps the
        // next toggle at least 2.5 s after that rebuild.
        if (!HoldingOff && !environment.SdfgiEnabled)
        {
            environment.SdfgiEnabled = true;
            _sinceRebuild = 0.0;
        }
        if (HoldingOff)
        {
            // SDFGI is off from the trigger Tick. _offFor reaches 1 on the next Tick and 2 on the
            // one after, which turns SDFGI back on.
            if (++_offFor >= OffFrames)
            {
                HoldingOff = false;
                environment.SdfgiEnabled = true;
                Rebuilds++;
                GD.Print($"[gi] rebuilt after streamed geometry settled near the camera (rebuild {Rebuilds})");
            }
            return;
        }
        _sinceRebuild += delta;
        var near = false;
        lock (_arrived)
        {
            if (_arrived.Count > 0)
            {
                // Every view's camera counts. The distance is squared, from the
                // camera position to the nearest point of the box.
                foreach (var nearCamera in Peldelix.Core.Engine_Views.Cameras(camera))
                {
                    // Clamping the eye into the box gives the box's nearest point, at zero
                    // distance when the eye is inside. Comparing squares against 50 * 50 = 2500
                    // avoids a square root.
                    var eye = nearCamera.GlobalPosition;
                    foreach (var arrived in _arrived)
                        if (eye.Clamp(arrived.Position, arrived.End).DistanceSquaredTo(eye) <= NearMetres * NearMetres)
                        {
                            near = true;
                            break;
                        }
                    if (near) break;
                }
                // Boxes are consumed every Tick, whether or not one was near.
                _arrived.Clear();
            }
        }
        // A near arrival restarts the quiet timer. Frames with no near arrival count as quiet.
        if (near)
        {
            _pending = true;
            _quiet = 0.0;
        }
        else _quiet += delta;
        if (!_pending) return;
        _waiting += delta;
        // && binds tighter than ||. The toggle needs SDFGI on, 2.5 s since the last rebuild, and
        // either 0.6 s without a near arrival or 5 s pending. Near arrivals every frame keep
        // _quiet at 0, so the 5 s cap is what fires.
        if (!environment.SdfgiEnabled
            || _sinceRebuild < MinSecondsBetween
            || _quiet < SettleSeconds
               && _waiting < MaxWaitSeconds) return;
        _pending = false;
        _waiting = 0.0;
        _sinceRebuild = 0.0;
        _offFor = 0;
        HoldingOff = true;
        // Turning SDFGI off is the clear. The HoldingOff branch turns it back on, which runs the
        // rebuild.
        environment.SdfgiEnabled = false;
    }
}
