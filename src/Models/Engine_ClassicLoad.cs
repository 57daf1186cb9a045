namespace Peldelix.Models;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using Godot;

/// <summary>
/// Asset cover for a classic level: the level's omni/spot lamps are planned and their
/// materials and shaders warmed while the guest is held, then the guest resumes only after
/// the shared material caches have gone quiet.
/// </summary>
public static class Engine_ClassicLoad
{
    private const int QuietFrames = 30;
    private const int SettleFrameLimit = 1800;
    private const int StatedFrames = 10;

    private static bool _lightsStated;
    private static int _litFrames;

    /// <summary>True while the asset cover is up.</summary>
    public static bool Holding { get; private set; }

    /// <summary>True once the settle has handed the game back.</summary>
    public static bool Released { get; private set; }

    /// <summary>True from the cover lifting until the classic caches are quiet.</summary>
    public static bool Settling { get; private set; }

    /// <summary>
    /// Freeze the held guest while settling, once its lights have been stated.
    /// </summary>
    public static bool FreezeGuest => Settling && _lightsStated;

    /// <summary>The guest scene is being given exclusive construction time.</summary>
    public static bool Unbudgeted => Holding || Settling;

    private static int _builtAtRelease;
    private static int _settleFrames;
    private static int _quiet;
    private static int _builtMark;
    private static double _pipelinesMark;
    private static long _settleSince;
    private static Node _region;
    private static bool _planned;

    public static void Begin(Node region)
    {
        // With the classic material inactive nothing is held, and End starts no settle.
        Holding = Engine_ClassicMaterial.Active;
        _region = region;
        _planned = false;
        // Clears a settle left over from an earlier level.
        Abandon();
    }

    public static void End()
    {
        if (Holding)
        {
            Settling = true;
            _lightsStated = false;
            _litFrames = 0;
            // Baseline for the count of variants built under the cover, shown in the settle log.
            _builtAtRelease = Engine_ClassicMaterial.VariantsBuilt;
            _settleFrames = 0;
            _quiet = 0;
            _builtMark = Engine_ClassicMaterial.VariantsBuilt;
            _pipelinesMark = Pipelines();
            _settleSince = Stopwatch.GetTimestamp();
        }
        // The region, the plan and the warm queue are cleared whether or not a hold was up.
        Holding = false;
        _region = null;
        _planned = false;
        Engine_ClassicLitInstances.ClearWarm();
    }

    private static readonly List<(Vector3 Origin, float Range)> _fixtures = [];

    /// <summary>
    /// One twentieth of a second in stopwatch ticks, about 50 ms of warm work per pump.
    /// </summary>
    private static readonly long WarmBudgetTicks = Stopwatch.Frequency / 20;

    /// <summary>What the held guest is still waiting on, or empty once it is ready to release.</summary>
    public static string Pump(bool worldSettled)
    {
        // Empty also comes back when nothing is held or the region was freed, so the caller sees
        // no reason to wait.
        if (!Holding || _region == null || !GodotObject.IsInstanceValid(_region))
            return string.Empty;

        // The cover lifts only once the world itself has settled, not merely after some frames.
        if (!worldSettled)
            return "the world";

        // Held until the pending transfers have finished.
        if (Engine_ClassicTransfer.PendingCount > 0)
            return $"{Engine_ClassicTransfer.PendingCount} transfer pair(s)";

        // Plan the warm work once: gather the region's placed lights, then plan the
        // light-group shapes for them and the light-group shaders for the base materials.
        if (!_planned)
        {
            // Planning waits until no shader is compiling.
            if (Engine_ClassicShaders.Compiling > 0)
                return $"{Engine_ClassicShaders.Compiling} shader(s) compiling";

            // Set before the planning calls, so the lights are gathered once per hold.
            _planned = true;

            Engine_ClassicPlacedLights.Reaches(_region, _fixtures);
            Engine_ClassicLitInstances.PlanWarm(_fixtures);
            Engine_ClassicLitInstances.PlanShaderWarm();
            GD.Print($"[classic] load warm: {Engine_ClassicLitInstances.WarmPending} light-group shape(s) " +
                $"for {_fixtures.Count} placed light(s), light-group shaders for {Engine_ClassicLitInstances.ShaderWarmPending} base material(s)");
        }

        // The base materials' shaders are warmed first, within the per-pump budget.
        Engine_ClassicLitInstances.PumpShaderWarm(WarmBudgetTicks);
        // Shape warming does not start until every base material's shaders are warmed.
        if (Engine_ClassicLitInstances.ShaderWarmPending > 0)
            return $"light-group shaders for {Engine_ClassicLitInstances.ShaderWarmPending} base material(s), {Engine_ClassicShaders.Compiling} shader(s) compiling";

        // Then the light-group shapes, within the same budget.
        Engine_ClassicLitInstances.PumpWarm(WarmBudgetTicks);
        if (Engine_ClassicLitInstances.WarmPending > 0)
            return $"{Engine_ClassicLitInstances.WarmPending} light-group shape(s), {Engine_ClassicShaders.Compiling} shader(s) compiling";
        if (Engine_ClassicShaders.Compiling > 0)
            return $"{Engine_ClassicShaders.Compiling} shader(s) compiling";

        return string.Empty;
    }

    /// <summary>Settling ends with the classic level too: the held state cannot outlive its region.</summary>
    public static void Abandon()
    {
        Settling = false;
        _lightsStated = false;
    }

    /// <summary>
    /// The frame the guest's first look waits on: the lamps' materials are compiled and in.
    /// Counts the shared variants and the renderer's pipeline totals frame over frame and
    /// resumes once nothing new registered for a number of frames in a row. A hard frame limit
    /// hands the game back even if the caches never go quiet.
    /// </summary>
    public static void PumpSettle()
    {
        if (!Settling)
            return;
        _settleFrames++;

        // The gate waits on the lights being stated for several frames in a row, and only
        // then on the cache being quiet.
        if (!_lightsStated)
        {
            // Any frame with no culled lights resets the count, so the lights must show for ten
            // frames in a row.
            _litFrames = Engine_ClassicLights.Counts.Culled > 0 ? _litFrames + 1 : 0;
            _lightsStated = _litFrames >= StatedFrames;
            // The marks follow along while the lights are not yet stated, so anything built before
            // then never counts against the quiet streak.
            _builtMark = Engine_ClassicMaterial.VariantsBuilt;
            _pipelinesMark = Pipelines();
            // The frame limit still applies here: at 1800 frames the quiet check runs and the game
            // is released even with no lights stated.
            if (_settleFrames < SettleFrameLimit)
                return;
        }

        int built = Engine_ClassicMaterial.VariantsBuilt;
        double pipelines = Pipelines();
        // Both counters must match the previous frame's, so any new variant, pipeline, compiling
        // shader or pending transfer breaks the streak.
        bool quiet = built == _builtMark && pipelines == _pipelinesMark
            && Engine_ClassicShaders.Compiling == 0 && Engine_ClassicTransfer.PendingCount == 0;
        _builtMark = built;
        _pipelinesMark = pipelines;
        // With QuietFrames at 30, the guest resumes only after 30 unchanged frames in a row.
        _quiet = quiet ? _quiet + 1 : 0;
        if (_quiet < QuietFrames && _settleFrames < SettleFrameLimit)
            return;

        // The settle frame count, the time it took and what it built go to the log.
        double seconds = (double)(Stopwatch.GetTimestamp() - _settleSince) / Stopwatch.Frequency;
        // The message depends on the quiet streak, so reaching 30 on the limit frame still logs as
        // settled.
        GD.Print(_quiet >= QuietFrames
            ? $"[classic] settled in {seconds:0.00} s ({_settleFrames} frame(s)): {built - _builtAtRelease} light-group variant(s) built for the stated lights under the cover, the guest resumes"
            : $"[classic] settle did not go quiet after {_settleFrames} frame(s) ({seconds:0.00} s): handing the game back anyway");
        Settling = false;
        _lightsStated = false;
        Released = true;
    }

    private static double Pipelines()
    {
        return Performance.GetMonitor(Performance.Monitor.PipelineCompilationsSurface)
            + Performance.GetMonitor(Performance.Monitor.PipelineCompilationsDraw)
            + Performance.GetMonitor(Performance.Monitor.PipelineCompilationsSpecialization)
            + Performance.GetMonitor(Performance.Monitor.PipelineCompilationsMesh);
    }
}
