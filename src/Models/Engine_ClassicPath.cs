using System;
using System.Collections.Generic;
using Godot;

namespace Peldelix.Models;

/// <summary>
/// The classic drawing path: shader materials plus an ordered behavior stack.
/// The host supplies the piece Godot cannot express - the equirect sky sphere -
/// but every behavior reads the host's own values, so the scene is not invented.
/// </summary>
public static class Engine_ClassicPath
{
    /// <summary>
    /// Call once after the classic materials exist. It is a no-op unless the
    /// classic materials are active.
    /// </summary>
    public static void Ensure(Node host)
    {
        // Without the classic materials nothing is added, and Pump checks the same flag, so the
        // whole path stays idle.
        if (!Engine_ClassicMaterial.Active)
        {
            return;
        }

        if (Engine_ClassicShadows.Instance == null)
        {
            host.AddChild(new Engine_ClassicShadows { Name = "ClassicShadows" });
        }

        if (Engine_ClassicSpotShadows.Instance == null)
        {
            host.AddChild(new Engine_ClassicSpotShadows { Name = "ClassicSpotShadows" });
        }

        if (Engine_ClassicShadowSpheres.Instance == null)
        {
            host.AddChild(new Engine_ClassicShadowSpheres());
        }

        if (Engine_ClassicMist.Instance == null)
        {
            host.AddChild(new Engine_ClassicMist { Name = "ClassicMist" });
        }

        if (Level.Engine_ClassicSkyDome.Instance == null)
        {
            host.AddChild(new Level.Engine_ClassicSkyDome());
        }

        if (Engine_ClassicParticles.Instance == null)
        {
            host.AddChild(new Engine_ClassicParticles { Name = "ClassicParticles" });
        }

        if (Level.Engine_ClassicWeather.Instance == null)
        {
            host.AddChild(new Level.Engine_ClassicWeather());
        }

        if (Engine_ClassicDisplacement.Instance == null)
        {
            host.AddChild(new Engine_ClassicDisplacement());
        }

        if (Engine_ClassicDecals.Instance == null)
        {
            host.AddChild(new Engine_ClassicDecals());
        }

        if (Engine_ClassicBillboards.Instance == null)
        {
            host.AddChild(new Engine_ClassicBillboards());
        }

        if (Engine_ClassicFur.Instance == null)
        {
            host.AddChild(new Engine_ClassicFur());
        }

        if (Fx.Engine_FxMeshTwins.Instance == null)
        {
            host.AddChild(new Fx.Engine_FxMeshTwins());
        }
    }

    /// <summary>The rain and the lightning, over one quad per engine.</summary>
    private static void PumpWeather(Node host, Camera3D camera, Vector2 viewport)
    {
        // Two views only when a second view exists and has a camera; otherwise the passed camera
        // drives a single layer.
        bool two = Engine_ClassicViews.Count > 1 && Engine_ClassicViews.Camera(1) != null;
        // With two views, the first layer follows view 0's camera and the first viewport's size.
        // It falls back to the passed camera and window size when either is missing.
        Camera3D lead = two ? Engine_ClassicViews.Camera(0) ?? camera : camera;
        Vector2 size = two ? Peldelix.Core.Engine_Views.FirstViewport?.Size ?? viewport : viewport;
        Level.Engine_ClassicWeather.Instance?.Pump(lead, size);

        if (!two)
        {
            // Back to one view, the second layer is freed, so a later split starts a fresh one.
            Level.Engine_ClassicWeather.Second?.QueueFree();
            return;
        }

        Level.Engine_ClassicWeather second = Level.Engine_ClassicWeather.Second;
        if (second == null)
        {
            // A second weather layer made here is not pumped until the next frame. The sky below
            // pumps its new second dome in the frame it is made.
            host.AddChild(new Level.Engine_ClassicWeather { View = 1 });
        }
        else
        {
            second.Pump(Engine_ClassicViews.Camera(1), Peldelix.Core.Engine_Views.SecondViewport?.Size ?? viewport);
        }
    }

    /// <summary>
    /// Every view speaks to the same sky. A mirrored view needs it too: without
    /// its own, that view's far trees draw through it against the colour clear.
    /// </summary>
    private static void PumpSky(Node host, Camera3D camera)
    {
        Level.Engine_ClassicSkyDome.Instance?.Pump(camera);
        // The sun and moon glare and the stars hang under the first dome; one set serves both views.
        if (Level.Engine_ClassicSkyDome.Instance is { } dome) Level.Engine_ClassicSkyElements.Update(dome, camera);
        // The pattern also binds the second view's camera. A missing camera counts as one view and
        // frees the second dome.
        if (Engine_ClassicViews.Count < 2 || Engine_ClassicViews.Camera(1) is not { } other)
        {
            Level.Engine_ClassicSkyDome.Second?.QueueFree();
            return;
        }

        Level.Engine_ClassicSkyDome? second = Level.Engine_ClassicSkyDome.Second;
        if (second == null)
        {
            // Created and pumped in the same frame.
            second = new Level.Engine_ClassicSkyDome { View = 1 };
            host.AddChild(second);
        }

        second.Pump(other);
    }

    /// <summary>
    /// Refresh the device packets and run every routed behavior, then publish them
    /// to the shader. `viewport` is the window size for the flat 2D accumulate.
    /// </summary>
    public static void Pump(Node host, Camera3D? camera, Vector2 viewport)
    {
        if (!Engine_ClassicMaterial.Active)
        {
            return;
        }

        // Views begin first, since later steps in this frame read Engine_ClassicViews for their
        // cameras.
        Engine_ClassicViews.Begin(camera);
        // Registration comes before every write and before the Publish at the end of this frame.
        Engine_ClassicConstants.EnsureRegistered();

        using (Core.Engine_FramePhases.Measure("classic.feed"))
        {
            Engine_ClassicFeed.Pump(camera);
            Engine_ClassicLights.Pump(camera);
            // Every view's constants in one block, after the feed settles, so a
            // drawn list that names one pulls values that are already current.
            Engine_ClassicViews.WriteHostRegisters();
        }

        using (Core.Engine_FramePhases.Measure("classic.mist"))
        {
            // Mist reads the feed's strength and clock, so it must follow the feed pump.
            Engine_ClassicMist.Instance?.Pump(
                Engine_ClassicFeed.GlobalMistStrength, Engine_ClassicFeed.Seconds);
        }

        using (Core.Engine_FramePhases.Measure("classic.lit"))
        {
            Engine_ClassicLitInstances.Pump();
            Engine_ClassicSpotShadows.Instance?.Place();

            // Settle the loading-padding camera back to the player a beat after load.
            Engine_ClassicLoad.PumpSettle();
        }

        // Behaviors that need the live camera run before the materials pump, so
        // the placement they write (the billboard quad) lands this frame rather
        // than the next.
        if (camera != null)
        {
            using (Core.Engine_FramePhases.Measure("classic.particles"))
            {
                Engine_ClassicParticles.Instance?.Pump(camera);
                Fx.Engine_FxMeshTwins.Instance?.Pump(camera);

                Engine_ClassicDisplacement.Instance?.Pump(camera, viewport);
                Engine_ClassicDecals.Instance?.Pump(camera);
                // Shadow spheres follow view 0's camera when it exists, like the first weather
                // layer.
                Engine_ClassicShadowSpheres.Instance?.Pump(Engine_ClassicViews.Camera(0) ?? camera);
            }

            PumpWeather(host, camera, viewport);

            using (Core.Engine_FramePhases.Measure("classic.billboards"))
            {
                Engine_ClassicBillboards.Instance?.Pump(camera);
            }

            using (Core.Engine_FramePhases.Measure("classic.fur"))
            {
                Engine_ClassicFur.Instance?.Pump(camera);
            }
        }

        using (Core.Engine_FramePhases.Measure("classic.water"))
        {
            // Water and the transfer run even with no camera; every camera-bound step is skipped
            // on such a frame.
            Level.Engine_ClassicWater.Pump(viewport);
        }

        using (Core.Engine_FramePhases.Measure("classic.transfer"))
        {
            Engine_ClassicTransfer.PumpPending();
        }

        if (camera != null)
        {
            using (Core.Engine_FramePhases.Measure("classic.shadows"))
            {
                // A shadow node that is gone since Ensure is put back here. Its pump below still
                // goes through Instance.
                if (Engine_ClassicShadows.Instance == null)
                {
                    host.AddChild(new Engine_ClassicShadows { Name = "ClassicShadows" });
                }

                // With no sun from the feed, shadows are not pumped this frame.
                if (Engine_ClassicFeed.TrySun(out _, out Vector3 direction, out _))
                {
                    Engine_ClassicShadows.Instance?.Pump(camera, direction);
                }
            }

            using (Core.Engine_FramePhases.Measure("classic.sky"))
            {
                PumpSky(host, camera);
            }
        }

        using (Core.Engine_FramePhases.Measure("classic.publish"))
        {
            // Publish comes after every behavior so it sends this frame's values.
            Engine_ClassicConstants.Publish();

            // The baked grids, with the slots registered before them.
            Engine_ClassicVertexBakes.Flush();
            // Both flushes come last, so rows written by this frame's behaviors reach the row
            // texture this frame.
            Engine_ClassicPrtRows.Flush();
        }
    }

    /// <summary>Load a captured feed onto the host registers for offline verification.</summary>
    public static bool LoadReplay(string path, out string error)
    {
        // This throws if the element is not an array or holds a non-number. The catch below turns
        // that into the error text.
        static float[] Floats(System.Text.Json.JsonElement element)
        {
            List<float> values = new();
            foreach (System.Text.Json.JsonElement item in element.EnumerateArray())
            {
                // Values are narrowed from double to float; values beyond float range become
                // infinity.
                values.Add((float)item.GetDouble());
            }

            return values.ToArray();
        }

        // Empty on success; filled only when false is returned.
        error = string.Empty;

        try
        {
            using System.Text.Json.JsonDocument document =
                System.Text.Json.JsonDocument.Parse(System.IO.File.ReadAllText(path));
            System.Text.Json.JsonElement root = document.RootElement;

            // Only 'frame' is required. A missing 'lights' or 'mists' loads as an empty array.
            if (!root.TryGetProperty("frame", out System.Text.Json.JsonElement frame))
            {
                error = "no 'frame' array";
                return false;
            }

            // The feed replay is set before the optional arrays parse. A bad 'lights' or 'mists'
            // returns false with this already set, while lights and mist keep their earlier
            // replays.
            Engine_ClassicFeed.Replay = Floats(frame);
            Engine_ClassicLights.Replay = root.TryGetProperty("lights", out System.Text.Json.JsonElement lights)
                ? Floats(lights)
                : Array.Empty<float>();
            Engine_ClassicMist.Replay = root.TryGetProperty("mists", out System.Text.Json.JsonElement mists)
                ? Floats(mists)
                : Array.Empty<float>();
            return true;
        }
        catch (Exception exception)
        {
            // Read and parse failures come back as text; nothing is thrown to the caller.
            error = exception.Message;
            return false;
        }
    }

    /// <summary>
    /// One status line. A missing particle, decal, weather or fx instance reports zero, and fur or
    /// billboards report off.
    /// </summary>
    public static string Status()
    {
        (long total, long fresh) = Engine_ClassicFeed.Counts;
        (int lightCapacity, int liveLights) = Engine_ClassicLitInstances.Counts;
        (int built, int fallback) = Engine_ClassicMaterial.Counts;
        (int groups, int particles, int skipped) =
            Engine_ClassicParticles.Instance?.Counts ?? (0, 0, 0);
        (int pending, double compiling) = Engine_ClassicShaders.BuildCounts;
        return $"[classic] status: feed {fresh}/{total} frames, lights {Engine_ClassicLights.Lights.Count}, " +
               $"compositions {pending} ({compiling:0} ms compiling), " +
               $"lit instances {liveLights}/{lightCapacity}, mists {Engine_ClassicMist.Volumes.Count}, " +
               $"particles {particles} in {groups} groups ({skipped} displacement skipped; " +
               $"surfaces {Engine_ClassicParticles.InPlaceUploads} rewritten in place, " +
               $"{Engine_ClassicParticles.Rebuilds} rebuilt), " +
               $"water surfaces {Level.Engine_ClassicWater.Count}, materials {built} built / {fallback} fell back, tree ambients {Engine_ClassicTransfer.TreeAmbients}, " +
               $"sun casters {Engine_ClassicCasters.Shown}/{Engine_ClassicCasters.Count} in reach, " +
               $"rain {(Level.Engine_ClassicWeather.Instance?.Raining ?? false ? "on" : "off")}, " +
               $"snow blocks {Level.Engine_ClassicWeather.Instance?.SnowBlocks ?? 0}, " +
               $"displacement groups {Engine_ClassicDisplacement.Drawn}, decals {Engine_ClassicDecals.Instance?.Drawn ?? 0}, " +
               $"billboards {Billboards()}, fur {Fur()}, fx meshes {Fx.Engine_FxMeshTwins.Instance?.Drawn ?? 0}, " +
               $"roofs {Level.Engine_ClassicRoofs.Roofs.Count} of {Level.Engine_ClassicRoofs.Count} buildings";
    }

    private static string Fur()
    {
        Engine_ClassicFur? instance = Engine_ClassicFur.Instance;
        if (instance == null)
        {
            return "off";
        }

        (int furred, int shells) = instance.Counts;
        return $"{furred} furred, {shells} shells";
    }

    private static string Billboards()
    {
        Engine_ClassicBillboards? instance = Engine_ClassicBillboards.Instance;
        if (instance == null)
        {
            return "off";
        }

        (int models, int placements, int captured) = instance.Counts;
        return $"{captured} placements of {models} models, {placements} captured (B {Engine_ClassicBillboards.Brightness:0.###})";
    }
}
