using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Core;
using Peldelix.Models;

namespace Peldelix.Lighting;

/// <summary>Authored light flicker with interpolated walk ticks.</summary>
public partial class Engine_LightFlicker : Node
{
    public const string NodeName = "LightFlicker";
    public const float RateNormaliser = 30f;
    public const float RandomRange = 2f;
    /// <summary>
    /// A runtime tunable. Apply never uses a value below 0.005, so zero or negative here still
    /// leaves a 0.005 hysteresis.
    /// </summary>
    public static float RadiusEpsilon;
    /// <summary>
    /// These counters are shared by every instance and are only incremented; nothing here resets
    /// them.
    /// </summary>
    public static long Updates;
    public static long RadiusWrites;
    public static long RadiusCandidates;
    private readonly List<Flickering> _lights = new();
    private readonly Random _random = new();
    /// <summary>
    /// This registry is what lets the static RefreshAllBaseValues reach every live flicker node.
    /// </summary>
    private static readonly List<Engine_LightFlicker> ActiveInstances = new();
    private double _carried;
    /// <summary>
    /// Thirty random walks per simulated second, whatever the frame rate.
    /// </summary>
    private const double WalkSeconds = 1d / 30d;
    /// <summary>
    /// This caps catch-up work per frame. After a long stall the remaining backlog is dropped
    /// rather than replayed.
    /// </summary>
    private const int MaxWalkSteps = 4;

    private sealed class Flickering
    {
        public Light3D Node = null!;
        public float BaseEnergy;
        public float BaseRange;
        public float Rate;
        public float BrightnessRange;
        public float RadiusRange;
        public float Phase;
        public float PreviousPhase;
        public bool FlickersRadius;
        /// <summary>
        /// Negative means no radius has been written yet, which forces the next Apply to write one.
        /// </summary>
        public float WrittenRadiusScale;
    }

    public override void _EnterTree()
    {
        // The guard keeps a node that enters the tree twice from being listed (and refreshed)
        // twice.
        if (!ActiveInstances.Contains(this))
        {
            ActiveInstances.Add(this);
        }
    }

    public override void _ExitTree() => ActiveInstances.Remove(this);

    /// <summary>
    /// Refresh the base values of every live flicker in the tree. A rebuild
    /// (level reload, toggling modernization, or exiting test mode) changes
    /// the light energy of every authored light; the values captured when
    /// the light was added would then track the old build and write it back
    /// over the live one.
    /// </summary>
    public static void RefreshAllBaseValues()
    {
        // Iterating backwards lets RemoveAt drop a freed instance without skipping the next one.
        for (var i = ActiveInstances.Count - 1; i >= 0; i--)
        {
            var instance = ActiveInstances[i];
            if (!GodotObject.IsInstanceValid(instance))
            {
                ActiveInstances.RemoveAt(i);
                continue;
            }

            instance.RefreshBaseValues();
        }
    }

    public void RefreshBaseValues()
    {
        foreach (var flickering in _lights)
        {
            if (!GodotObject.IsInstanceValid(flickering.Node))
            {
                continue;
            }

            // Absent meta keeps the value captured in Add.
            if (flickering.Node.HasMeta("base_energy"))
            {
                flickering.BaseEnergy = (float)flickering.Node.GetMeta("base_energy").AsDouble();
            }

            if (flickering.Node.HasMeta("peldelix_authored_range"))
            {
                flickering.BaseRange = (float)flickering.Node.GetMeta("peldelix_authored_range").AsDouble();
            }

            // Clearing the written scale makes the Apply below push the new base range even if the
            // phase has not moved.
            flickering.WrittenRadiusScale = -1f;
            Apply(flickering, flickering.Phase, updateTableRadius: true);
        }
    }

    /// <summary>
    /// Register an authored <see cref="Engine_LevelLights.LightPlacement"/>
    /// as a flickering light. Returns false when the placement does not flicker.
    /// </summary>
    public bool Add(Light3D light, in Engine_LevelLights.LightPlacement placement)
    {
        // A zero or negative rate would freeze the walk, and zero for both ranges would change
        // nothing. Such placements are never tracked.
        if (placement.FlickerRate <= 0f || (placement.FlickerBrightnessRange == 0f && placement.FlickerRadiusRange == 0f))
        {
            return false;
        }

        _lights.Add(new Flickering
        {
            Node = light,
            BaseEnergy = light.LightEnergy,
            BaseRange = light is OmniLight3D omni ? omni.OmniRange
                : light is SpotLight3D spot ? spot.SpotRange
                : placement.Range,
            Rate = placement.FlickerRate,
            BrightnessRange = placement.FlickerBrightnessRange,
            RadiusRange = placement.FlickerRadiusRange,
            FlickersRadius = placement.Type == 2,
        });
        return true;
    }

    public int Count => _lights.Count;

    public override void _Process(double delta)
    {
        using var phase = Engine_FramePhases.Measure("lightflicker");
        // The eye reads materials, never light. A flicker light would give an
        // authored room and its background model different crumple depths,
        // which is FableClassicCrease's own complaint, so the pass is cut the
        // same way StaticCreaseShader cuts its source. No DrawAdvance accrual:
        // the step should not be when the switch goes back off.
        if (Engine_ClassicMaterial.Active)
        {
            return;
        }

        // World clock. The budget scales with the simulation: a
        // paused or slow-motion frame walks at its own dilated rate rather
        // than at wall time.
        _carried += Engine_DrawAdvance.Seconds(delta);
        var walks = 0;
        while (_carried >= WalkSeconds && walks < MaxWalkSteps)
        {
            _carried -= WalkSeconds;
            walks++;
            Walk();
        }

        // Hitting the cap discards leftover time. For example, a 0.25 s hitch owes 7.5 walks; 4
        // run and the rest are dropped.
        if (walks == MaxWalkSteps)
        {
            _carried = 0d;
        }

        // This is the position between the last two walks. With _carried 0.02 s, the fraction is
        // 0.6, so the phase is 60% of the way from PreviousPhase to Phase.
        var fraction = (float)Math.Clamp(_carried / WalkSeconds, 0d, 1d);
        // The radius is reconsidered only on frames where a walk moved the target, or while
        // nothing has been written yet.
        var tableGenerationChanged = walks > 0;
        foreach (var flickering in _lights)
        {
            // A registered light can be freed while this node stays in the
            // tree; freed and hidden lights are skipped.
            if (GodotObject.IsInstanceValid(flickering.Node) && flickering.Node.Visible)
            {
                Updates++;
                RadiusCandidates++;
                Apply(flickering, flickering.PreviousPhase + ((flickering.Phase - flickering.PreviousPhase) * fraction), tableGenerationChanged || flickering.WrittenRadiusScale < 0f);
            }
        }
    }

    private void Walk()
    {
        foreach (var flickering in _lights)
        {
            if (!GodotObject.IsInstanceValid(flickering.Node) || !flickering.Node.Visible)
            {
                continue;
            }

            flickering.PreviousPhase = flickering.Phase;
            // The target lies in [0, 2). Subtracting 1 below centres it on [-1, 1).
            var target = (float)(_random.NextDouble() * RandomRange);
            // The phase eases toward the target by Rate. For example, Phase 0, target 1.6 and Rate
            // 0.5 give 0.3. A Rate above 1 overshoots, which the clamp bounds.
            flickering.Phase += (target - flickering.Phase - 1f) * flickering.Rate;
            flickering.Phase = Math.Clamp(flickering.Phase, -1f, 1f);
        }
    }

    private static void Apply(Flickering light, float phase, bool updateTableRadius = true)
    {
        var visibilityFactor = Engine_LightShadowBudget.VisibilityFactorOf(light.Node);
        // For example, BaseEnergy 2, visibility 1, phase -0.5 and BrightnessRange 0.4 give 1.6. A
        // phase times range below -1 floors the energy at 0 instead of going negative.
        var energy = light.BaseEnergy * visibilityFactor * MathF.Max(1f + (phase * light.BrightnessRange), 0f);
        // Sub-0.001 changes are not written, which avoids a property write per light per frame.
        if (MathF.Abs(light.Node.LightEnergy - energy) > 0.001f)
        {
            light.Node.LightEnergy = energy;
        }

        if (!light.FlickersRadius || !updateTableRadius)
        {
            return;
        }

        // WHY: Radius changes don't require building a new signature or bumping the
        // main LightGeneration, but they do require Engine_LightTable to re-evaluate the
        // changed node. Instead of writing every frame (thousands of times) and
        // invalidating the table constantly, we only write when the radius
        // meaningfully changes (epsilon at least 0.005), always as the scaled base range times the new radius.
        var radius = MathF.Max(1f + (phase * light.RadiusRange), 0.01f);
        var epsilon = MathF.Max(RadiusEpsilon, 0.005f);
        // Hysteresis: the table is only touched once the scale has moved by at least epsilon since
        // the last write.
        if (light.WrittenRadiusScale >= 0f && MathF.Abs(radius - light.WrittenRadiusScale) < epsilon)
        {
            return;
        }

        light.WrittenRadiusScale = radius;
        // The node's own range holds the unflickered stated range. It is written, and the meta
        // generation bumped, only when the base range or RangeScale changed.
        var statedRange = light.BaseRange * Engine_LevelLights.RangeScale;
        var omni = (OmniLight3D)light.Node;
        if (MathF.Abs(omni.OmniRange - statedRange) > 0.0001f)
        {
            omni.OmniRange = statedRange;
            RadiusWrites++;
            Engine_LevelLights.BumpLightMetaGeneration();
        }
        // The flickered range reaches the light table as stated range times scale. For example, 8
        // × 1.1 = 8.8.
        Engine_LightTable.SetStatedRange(omni, statedRange * radius);
    }
}
