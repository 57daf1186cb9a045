using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Game;

namespace Peldelix.AndroidRuntime;

/// Census of light/instance pairs in the live scene. For each mesh instance it counts the omni and
/// spot lights whose volumes reach it. From those counts it derives how many draws the per-light
/// surface loop issues. The counting math is kept apart from the scene walk so it can be tested
/// without Godot.
public static class AndroidLightPairCensus
{
    /// Default cap on lights of one type counted per instance.
    public const int MaxPerType = 8;

    /// World-space AABB of an omni light's full range. It is a symmetric box, so it is slightly
    /// conservative.
    public static Aabb OmniBox(Transform3D at, float range) =>
        at * new Aabb(new Vector3(-range, -range, -range), new Vector3(range, range, range) * 2f);

    /// Spot light volume: a box around the cone from the light origin down -Z for the range. Its
    /// radius is the tangent of the cone angle times the range. An angle of 90 degrees or more
    /// falls back to the omni box.
    public static Aabb SpotBox(Transform3D at, float range, float angleDegrees)
    {
        // The tangent grows without bound near 90 degrees, so wide cones use the omni box instead.
        if (angleDegrees > 89.99f) return OmniBox(at, range);
        // Example: 45 degrees and range 10 give radius 10, a local box 20 by 20 by 10.
        float radius = MathF.Tan(Mathf.DegToRad(angleDegrees)) * range;
        // Z spans from -range to 0, so the box covers only the side the cone points to.
        return at * new Aabb(new Vector3(-radius, -radius, -range), new Vector3(radius * 2f, radius * 2f, range));
    }

    /// Whether a light counts in the census. Hidden lights are left out. Distance-faded lights
    /// whose fade has fully ended at the camera's distance are left out too.
    public static bool InBuffer(bool visible, bool fadeEnabled, float fadeBegin, float fadeLength, float cameraDistance) =>
        visible && (!fadeEnabled || cameraDistance <= fadeBegin + fadeLength);

    /// <summary>
    /// Running totals for one Count call. PerLight is replaced with an array sized to the light
    /// list.
    /// </summary>
    public sealed class Tally
    {
        public int Instances;
        public int Surfaces;
        public int Batches;
        // Instances lit by at least one counted light, by type.
        public int WithOmni;
        public int WithSpot;
        public int WithAny;
        public int WithLive;
        // Sum over instances of the per-type light count.
        public int OmniPairs;
        public int SpotPairs;
        public int LivePairs;
        // Surfaces times lights, summed over instances.
        public long LoopCalls;
        // Same sum with a floor of one call per type.
        public long LoopCallsWithFillers;
        /// <summary>
        /// The index is the per-instance count clamped to 4. Slot 0 counts instances with no light
        /// of that type.
        /// </summary>
        public readonly int[] OmniHistogram = new int[5]; // counts of 4 or more fold into slot 4
        public readonly int[] SpotHistogram = new int[5];
        public int[] PerLight = [];
    }

    /// Counts the per-type lights for each instance. A light reaches an instance when its cull mask
    /// shares a bit with the instance's layers and its box intersects the instance's box. At most
    /// maxPerType lights of each type are counted per instance. PerLight[i] counts the instances
    /// that light i was counted for.
    public static Tally Count(IReadOnlyList<LightBox> lights, IReadOnlyList<InstanceBox> instances,
        int maxPerType = MaxPerType)
    {
        // PerLight shares its indexes with lights.
        var tally = new Tally { PerLight = new int[lights.Count] };
        foreach (InstanceBox instance in instances)
        {
            int omni = 0, spot = 0, live = 0;
            for (int i = 0; i < lights.Count; i++)
            {
                LightBox light = lights[i];
                if ((light.CullMask & instance.Layers) == 0u) continue;
                if (!light.Box.Intersects(instance.Box)) continue;
                // The cap is per type, and lights past it are skipped in list order, so which
                // lights count depends on that order. Skipped lights add nothing to live or
                // PerLight.
                if (light.Spot ? spot >= maxPerType : omni >= maxPerType) continue; // over the per-type cap
                if (light.Spot) spot++; else omni++;
                if (light.Live) live++;
                tally.PerLight[i]++;
            }
            tally.Instances++;
            tally.Surfaces += instance.Surfaces;
            if (instance.Batch) tally.Batches++;
            if (omni > 0) tally.WithOmni++;
            if (spot > 0) tally.WithSpot++;
            if (omni + spot > 0) tally.WithAny++;
            if (live > 0) tally.WithLive++;
            tally.OmniPairs += omni;
            tally.SpotPairs += spot;
            tally.LivePairs += live;
            tally.OmniHistogram[Math.Min(omni, 4)]++;
            tally.SpotHistogram[Math.Min(spot, 4)]++;
            // The long cast keeps the product from overflowing int. Example: 3 surfaces, 2 omni
            // and 1 spot give 9 calls.
            tally.LoopCalls += (long)instance.Surfaces * (omni + spot);
            // Each type costs at least one pass per surface, so 3 surfaces with no lights still
            // give 6.
            tally.LoopCallsWithFillers += (long)instance.Surfaces * (Math.Max(omni, 1) + Math.Max(spot, 1));
        }
        return tally;
    }

    /// Walks the live tree and reports the tally.
    /// Lights are the visible omni and spot lights that are within fade distance and in the frustum.
    /// Instances are the visible GeometryInstance3D nodes on layer 1 that are not shadow-only, have
    /// a mesh and lie in the frustum.
    /// Lights under GameEntities.Current are also reported separately as entity-hosted.
    /// The busiest lights, up to top, are listed by instance count.
    public static System.Collections.Generic.Dictionary<string, object?> Describe(Node root, Camera3D camera, int top = 12)
    {
        Godot.Collections.Array<Plane> frustum = camera.GetFrustum();
        Vector3 eye = camera.GlobalPosition;
        var lights = new List<LightBox>();
        var ranges = new List<float>();
        var entityHosted = new List<bool>();
        int offBuffer = 0, entityOnly = 0;
        // A freed entity root is treated as absent, so no light counts as entity-hosted.
        Node? entityRoot = GameEntities.Current is { } held && GodotObject.IsInstanceValid(held) ? held : null;
        // With owned set to false, nodes without an owner are found too.
        foreach (Node child in root.FindChildren("*", "Light3D", true, false))
        {
            // Directional lights have no range box and are skipped.
            if (child is not Light3D light || light is DirectionalLight3D) continue;
            bool hosted = entityRoot != null && entityRoot.IsAncestorOf(light);
            // This is counted before the type and buffer checks, so it includes hosted lights that
            // are later dropped. entityInBuffer counts only the kept ones.
            if (hosted) entityOnly++;
            float range; Aabb box;
            if (light is OmniLight3D omni) { range = omni.OmniRange; box = OmniBox(light.GlobalTransform, range); }
            else if (light is SpotLight3D spot) { range = spot.SpotRange; box = SpotBox(light.GlobalTransform, range, spot.SpotAngle); }
            else continue;
            // Hidden, fully faded or off-frustum lights count in offBuffer and nowhere else.
            if (!InBuffer(light.IsVisibleInTree(), light.DistanceFadeEnabled, light.DistanceFadeBegin, light.DistanceFadeLength,
                    eye.DistanceTo(light.GlobalPosition)) || !Inside(frustum, box)) { offBuffer++; continue; }
            Color c = light.LightColor;
            // A light is live only with positive energy and at least one positive color channel.
            bool live = light.LightEnergy > 0f && (c.R > 0f || c.G > 0f || c.B > 0f);
            // lights, ranges and entityHosted are filled together and must keep the same indexes.
            lights.Add(new LightBox(light.Name, light is SpotLight3D, box, light.LightCullMask, live));
            ranges.Add(range);
            entityHosted.Add(hosted);
        }
        var instances = new List<InstanceBox>();
        foreach (Node child in root.FindChildren("*", "GeometryInstance3D", true, false))
        {
            if (child is not GeometryInstance3D geo) continue;
            // Only instances on render layer 1 (bit 0) count.
            if (!geo.IsVisibleInTree() || (geo.Layers & 1u) == 0u) continue;
            if (geo.CastShadow == GeometryInstance3D.ShadowCastingSetting.ShadowsOnly) continue;
            // Other GeometryInstance3D kinds yield no mesh and are skipped.
            Mesh? mesh = geo is MeshInstance3D mi ? mi.Mesh : geo is MultiMeshInstance3D mm ? mm.Multimesh?.Mesh : null;
            Aabb box = geo.GlobalTransform * geo.GetAabb();
            if (mesh == null || !Inside(frustum, box)) continue;
            // A mesh with no surfaces still counts as one surface. MultiMesh instances count as
            // batches.
            instances.Add(new InstanceBox(box, geo.Layers, Math.Max(1, mesh.GetSurfaceCount()), geo is MultiMeshInstance3D));
        }
        Tally tally = Count(lights, instances);
        int liveOmni = 0, liveSpot = 0, entityInBuffer = 0, entityLive = 0, entityPairs = 0;
        for (int i = 0; i < lights.Count; i++)
        {
            if (entityHosted[i])
            {
                entityInBuffer++;
                if (lights[i].Live) entityLive++;
                entityPairs += tally.PerLight[i];
            }
            if (!lights[i].Live) continue;
            if (lights[i].Spot) liveSpot++; else liveOmni++;
        }
        var order = new List<int>(lights.Count);
        for (int i = 0; i < lights.Count; i++) order.Add(i);
        // This sorts by instance count, highest first. Ties have no fixed order, since List.Sort
        // is unstable.
        order.Sort((a, b) => tally.PerLight[b].CompareTo(tally.PerLight[a]));
        var busiest = new List<string>();
        // top must not be negative. A value above the light count lists all lights.
        foreach (int i in order.GetRange(0, Math.Min(top, order.Count)))
        {
            LightBox l = lights[i];
            busiest.Add($"{l.Name} {(l.Spot ? "spot" : "omni")} range={ranges[i]:0.0} live={l.Live} instances={tally.PerLight[i]}" + (entityHosted[i] ? " entity-hosted" : string.Empty));
        }
        // The floor of one avoids division by zero. With no surfaces, both ratios come out 0.
        double surfaces = Math.Max(1, tally.Surfaces);
        return new System.Collections.Generic.Dictionary<string, object?>
        {
            ["lightsInBuffer"] = lights.Count,
            ["liveOmni"] = liveOmni,
            ["liveSpot"] = liveSpot,
            ["lightsOffBuffer"] = offBuffer,
            ["entityHostedLights"] = entityOnly,
            ["entityHostedInBuffer"] = entityInBuffer,
            ["entityHostedLive"] = entityLive,
            ["entityHostedPairs"] = entityPairs,
            ["instances"] = tally.Instances,
            ["batches"] = tally.Batches,
            ["surfaces"] = tally.Surfaces,
            ["withOmni"] = tally.WithOmni,
            ["withSpot"] = tally.WithSpot,
            ["withAny"] = tally.WithAny,
            ["withLive"] = tally.WithLive,
            ["omniPairs"] = tally.OmniPairs,
            ["spotPairs"] = tally.SpotPairs,
            ["livePairs"] = tally.LivePairs,
            ["omniHistogram0to4"] = tally.OmniHistogram,
            ["spotHistogram0to4"] = tally.SpotHistogram,
            ["callsPerDraw"] = Math.Round(tally.LoopCalls / surfaces, 3),
            ["callsPerDrawWithFillers"] = Math.Round(tally.LoopCallsWithFillers / surfaces, 3),
            ["stableLightCounts"] = Peldelix.Lighting.Engine_StableLightCounts.Enabled,
            ["busiest"] = busiest,
        };
    }

    /// Conservative inside-or-intersecting test. It returns true unless the box lies wholly outside
    /// one plane.
    private static bool Inside(Godot.Collections.Array<Plane> planes, Aabb box)
    {
        Vector3 center = box.GetCenter();
        Vector3 extent = box.Size * 0.5f;
        foreach (Plane plane in planes)
        {
            // This is the half-extent of the box projected on the plane normal. Example: extent
            // (1,2,3) and normal (0,0,1) give 3.
            float radius = Mathf.Abs(plane.Normal.X) * extent.X + Mathf.Abs(plane.Normal.Y) * extent.Y +
                           Mathf.Abs(plane.Normal.Z) * extent.Z;
            // The positive side of each plane is treated as outside. The box is culled only when
            // its center lies farther out than that radius.
            if (plane.DistanceTo(center) > radius) return false;
        }
        return true;
    }

    public readonly record struct LightBox(string Name, bool Spot, Aabb Box, uint CullMask, bool Live);
    public readonly record struct InstanceBox(Aabb Box, uint Layers, int Surfaces, bool Batch);
}
