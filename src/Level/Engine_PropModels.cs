/*
 * Turns a prop's published visibility figures into Godot visibility-range settings and
 * per-instance shader fade parameters. StatedRange gathers six floats. Engine_PropDrawRange.Stamp
 * scales them from config and converts them through Describe, or TreeBand for trees, into a
 * five-float array kept as node meta. Apply later reads that meta back into the VisibilityRange
 * properties and hands any tree band to Engine_PropFade.StateBand. Engine_PropFade mirrors each
 * node's band and arrival alpha in a weak table so Copy can replay them on a replacement node, and
 * Tick advances the queued arrivals once per frame.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using Godot;
using Peldelix.AndroidRuntime;
using Peldelix.Core;
using Peldelix.Entities;
using Peldelix.Game;
using Peldelix.Models;

namespace Peldelix.Level;

/// <summary>
/// Immutable pairing of a virtual path with an archive path; it carries no logic.
/// </summary>
public readonly struct PropModelAsset
{
    public PropModelAsset(string virtualPath, string archivePath)
    {
        this.VirtualPath = virtualPath;
        this.ArchivePath = archivePath;
    }

    public string VirtualPath { get; }

    public string ArchivePath { get; }
}

/// <summary>
/// Instrumented outcome of one level's prop build — how many placements were
/// expected versus how many produced an instance, every skip named by cause,
/// and the matcher's internal provenance split out.
/// </summary>
public sealed class PropBuildStats
{
    /// <summary>
    /// Every counter is a plain settable int that callers increment. ToString joins them all into
    /// one log line.
    /// </summary>
    public int SaveEntities { get; set; }
    public int TreeBlocks { get; set; }
    public int SparseCellsFolded { get; set; }
    public int SparseBatchesSaved { get; set; }
    public int SaveTreesRanged { get; set; }
    public int SaveTreesUnstated { get; set; }

    /// <summary>
    /// Mixed-size save batches the loader split.
    /// </summary>
    public int RangeSplitBatches { get; set; }

    public int Placements { get; set; }
    public int Skeletal { get; set; }
    public int Unnamed { get; set; }
    public int NoModelHash { get; set; }
    public int UnresolvedModel { get; set; }
    public int RejectedCharacter { get; set; }
    public int DuplicateRecord { get; set; }

    /// <summary>
    /// The same mesh placed twice through one transform.
    /// </summary>
    public int DuplicateTransform { get; set; }

    public int SupplementalHits { get; set; }
    public int SupplementalModelFills { get; set; }
    public int ShellBadPosition { get; set; }
    public int Instances { get; set; }

    /// <summary>Physical blocks loaded from the file.</summary>
    public int Blocks { get; set; }

    /// <summary>Blocks instanced one MeshInstance3D apiece.</summary>
    public int SingleInstances { get; set; }

    /// <summary>Blocks carved into per-model batches.</summary>
    public int BatchedInstances { get; set; }

    /// <summary>Batchable blocks that kept their own node.</summary>
    public int SmallBlocks { get; set; }

    /// <summary>
    /// Draws spent on <see cref="SmallBlocks"/>.
    /// </summary>
    public int SmallBlockInstances { get; set; }

    /// <summary>Blocks forced single without an aggregate (no ShareKey).</summary>
    public int ForcedSingles { get; set; }

    /// <summary>Blocks the engine-level loader fed, even if the model did not resolve.</summary>
    public int EngineLevelBlocks { get; set; }
    public int EngineLevelInstances { get; set; }
    public int EngineLevelUnresolved { get; set; }
    public int EngineLevelType21Blocks { get; set; }

    /// <summary>
    /// Placements whose BLOCK name identified the model.
    /// </summary>
    public int NameMatched { get; set; }

    public int CuratedMatched { get; set; }
    public int RejectedBridge { get; set; }
    public int Companions { get; set; }
    public int Shells { get; set; }
    public int GmdSidecarsLoaded { get; set; }
    public int GmdSidecarsMissing { get; set; }

    /// <summary>
    /// Child placements emitted from a sidecar.
    /// </summary>
    public int GmdChildren { get; set; }

    /// <summary>
    /// Sidecar placements that named a model no script resolved.
    /// </summary>
    public int GmdChildrenMissing { get; set; }

    /// <summary>
    /// A save placement superseded by the QSS entity that carries the identical
    /// instance.
    /// </summary>
    public int GmdChildrenSuperseded { get; set; }

    public int FoliageBlocks { get; set; }
    public int FoliageInstances { get; set; }
    public int FoliageUnresolved { get; set; }
    public int NoModelHashWithAppearance { get; set; }
    public int EngineLevelDuplicate { get; set; }

    /// <summary>
    /// Sidecars print as loaded over loaded plus missing: 3 loaded and 1 missing gives
    /// sidecars=3/4. The bracketed error is appended only when EngineLevelError is non-empty.
    /// </summary>
    public override string ToString() => $"save={this.SaveEntities} placements={this.Placements} instances={this.Instances} " +
                                         $"blocks={this.Blocks} supplemental={this.SupplementalHits} " +
                                         $"modelfills={this.SupplementalModelFills} " +
                                         $"skipped(skeletal={this.Skeletal} unnamed={this.Unnamed} " +
                                         $"nomodel={this.NoModelHash}(of which {this.NoModelHashWithAppearance} DECLARE A MESH) " +
                                         $"unresolved={this.UnresolvedModel} character={this.RejectedCharacter} " +
                                         $"bridge={this.RejectedBridge} shellpos={this.ShellBadPosition}) " +
                                         $"namematched={this.NameMatched} curated={this.CuratedMatched} " +
                                         $"companions={this.Companions} shells={this.Shells} " +
                                         $"gmd(sidecars={this.GmdSidecarsLoaded}/{this.GmdSidecarsLoaded + this.GmdSidecarsMissing} " +
                                         $"children={this.GmdChildren} unresolved={this.GmdChildrenMissing} superseded={this.GmdChildrenSuperseded}) (" +
                                         $"duprecord={this.DuplicateRecord} duptransform={this.DuplicateTransform}) " +
                                         $"engine_level(blocks={this.EngineLevelBlocks} inst={this.EngineLevelInstances} " +
                                         $"unresolved={this.EngineLevelUnresolved} duptransform={this.EngineLevelDuplicate} " +
                                         $"type21={this.EngineLevelType21Blocks} trees={this.TreeBlocks} rangesplits={this.RangeSplitBatches}) " +
                                         $"placedtrees(ranged={this.SaveTreesRanged} unstated={this.SaveTreesUnstated}) " +
                                         $"sparsecells(folded={this.SparseCellsFolded} batchessaved={this.SparseBatchesSaved}) " +
                                         $"foliage(models={this.FoliageBlocks} inst={this.FoliageInstances} unresolved={this.FoliageUnresolved})" +
                                         (this.EngineLevelError.Length == 0 ? string.Empty : " [" + this.EngineLevelError + "]");

    /// <summary>
    /// Starts empty so the Length check in ToString has a value by default.
    /// </summary>
    public string EngineLevelError { get; set; } = string.Empty;
}

/// <summary>
/// A published visibility range, as the six floats the spec itemises.
/// </summary>
public readonly record struct StatedRange(
    float Draw,
    float Fade,
    float NearDraw,
    float NearFade,
    float Shadow,
    float Lod)
{
    /// <summary>
    /// Assembles a range from the static-band floats a block carries.
    /// </summary>
    public static StatedRange FromStatic(float[] values) =>
        new(values[13], values[14], values[18], values[19], values[16], values[17]);

    /// <summary>
    /// Assembles a range from a foliage layer's authored reach, which is a
    /// draw distance and a fade fraction and nothing else.
    /// </summary>
    public static StatedRange FromFoliage(float draw, float fade) => new(draw, fade, 0f, 0f, 0f, 0f);
}

/// <summary>
/// Applies a published instance's visibility range.
/// </summary>
public static class Engine_PropDrawRange
{
    /// <summary>
    /// Read once at type initialisation, defaulting to 2 and clamped to [0.25, 8]. A config value
    /// of 20 becomes 8, and unparsable text gives 2.
    /// </summary>
    public static readonly float EntityDistanceScale =
        ReadFloat("entity_draw_distance_scale", 2.0f, 0.25f, 8.0f);

    /// <summary>
    /// Meta key for the five-float array [begin, begin margin, end, end margin, fade mode] that
    /// ApplyStated writes onto the node.
    /// </summary>
    public const string Meta = "stated_range";

    /// <summary>Meta key of a tree's fade band.</summary>
    public const string TreeBandMeta = "tree_fade_band";

    /// <summary>
    /// Placements whose published range was absent or unusable.
    /// </summary>
    public static int Unstated;

    public const string TreeFarReachKey = "tree_far_reach";
    public static float TreeFarReach => Engine_TreeReach.TreeFarReach;

    public const string TreeFarModelMeta = "tree_far_model";

    public const string TreeLodBiasKey = "tree_lod_bias";
    public static float TreeLodBias => Engine_TreeReach.TreeLodBias;

    /// <summary>
    /// True only when tree_shadow_reach equals "stated", ignoring case. The default "full" and any
    /// read failure give false. Describe's shadow branch reads it.
    /// </summary>
    public static bool TreeShadowStated { get; internal set; } = ReadTreeShadowStated();

    /// <summary>
    /// Scaled multiplies Draw, Lod, Shadow and NearDraw by DistanceScale. FadeFloor is the smallest
    /// fade fraction any range keeps.
    /// </summary>
    public static readonly float DistanceScale = ReadFloat("prop_draw_distance_scale", 1.0f, 0.25f, 8.0f);
    public static readonly float FadeFloor = ReadFloat("prop_fade_fraction", 0.15f, 0.0f, 0.9f);

    /// <summary>
    /// Keyed by model path, so each file's header is read at most once per path, including reads
    /// that fail.
    /// </summary>
    private static readonly ConcurrentDictionary<string, PropModelClass> Classes = new();

    /// <summary>
    /// What a model's mesh file is, read from the file's own header and cached
    /// for the life of the run.
    /// </summary>
    public static PropModelClass ClassOf(string modelPath) => Classes.GetOrAdd(modelPath, static path =>
    {
        // Reads 79 bytes, and a missing or too-short header falls back to Static. Byte 77 equal to
        // 2 takes precedence as Tree. Otherwise byte 78 decides: zero is Static and any other
        // value is Repeated.
        byte[] head = Engine_BnkMeshLoader.ReadHead(path, 79);
        if (head == null || head.Length <= 78) return PropModelClass.Static;
        if (head[77] == 2) return PropModelClass.Tree;
        if (head[78] == 0) return PropModelClass.Static;
        return PropModelClass.Repeated;
    });
    
    private static float ReadFloat(string key, float fallback, float min, float max)
    {
        // Any exception, or text that is not a finite invariant-culture float, yields the
        // fallback. Every call re-reads the config.
        try
        {
            string source;
            var cfg = Engine_PeldelixConfig.Read(out source);
            string text = Engine_PeldelixConfig.String(cfg, key, string.Empty);
            return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) &&
                   float.IsFinite(v)
                ? Mathf.Clamp(v, min, max)
                : fallback;
        }
        catch (Exception)
        {
            return fallback;
        }
    }

    private static bool ReadTreeShadowStated()
    {
        try
        {
            string source;
            var cfg = Engine_PeldelixConfig.Read(out source);
            return string.Equals(Engine_PeldelixConfig.String(cfg, "tree_shadow_reach", "full"), "stated",
                StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>Stamps a child of a static-prop file with its instance's (distance, fade) and the file's class.</summary>
    public static bool Stamp(GeometryInstance3D node, StatedRange range, PropModelClass modelClass,
        PropRole role, bool hasLod, float spread)
    {
        // What the stamp WOULD write, computed before it touches anything.
        if (!Describe(Scaled(range), modelClass, role, hasLod, out float[] stated))
        {
            // Counts across all calls each placement whose scaled range Describe rejected; that
            // node gets no meta.
            Unstated++;
            return false;
        }

        // For tree Main and Lod roles that receive a band, the plain array from Describe is
        // discarded in favour of the shader band. A null band falls through to the ordinary stamp
        // below.
        if (modelClass == PropModelClass.Tree && role != PropRole.Shadow &&
            TreeBand(Scaled(range), role, hasLod, Engine_TreeReach.BillboardsDrawn) is { } band)
        {
            StampBillboard(node, Scaled(range), role, hasLod);
            // A non-positive or non-finite spread widens nothing.
            float bandRadius = spread > 0f && float.IsFinite(spread) ? spread : 0f;
            // The begin is pulled in only when band[1], the fade-in inverse, is positive, as in
            // the Lod role. Example: band begin 70 and spread 5 gives 65, and the end grows by 5.
            float bandBegin = band[1] > 0f ? Mathf.Max(0f, band[0] - bandRadius) : 0f;
            // No margins and fade mode 0, because the fade happens in the shader band and not
            // through Godot's range fade.
            stated = [bandBegin, 0f, band[3] + bandRadius, 0f, 0f];
            node.SetMeta(TreeBandMeta, band);
            node.SetMeta(Meta, stated);
            Engine_TreeReach.StampFarModel(node, role, hasLod);
            return true;
        }

        // Spread pulls the near begin closer, except for trees, and pushes the end out. Example:
        // [10,2,90,10,1] with spread 5 becomes [5,2,95,10,1].
        if (spread > 0f && !float.IsNaN(spread) && !float.IsInfinity(spread))
        {
            if (stated[0] > 0f && modelClass != PropModelClass.Tree)
                stated[0] = Mathf.Max(0f, stated[0] - spread);
            if (stated[2] > 0f)               // radius-0 props draw forever and carry no band
                stated[2] += spread;
        }
        node.SetMeta(Meta, stated);
        return true;
    }

    /// <summary>An entity's published span, widened by the caller's spread.</summary>
    public static float[] EntityRange(float distance, float fadeFactor,
        float spread = 0f)
    {
        // Bypasses Scaled, so only EntityDistanceScale applies, and the class is always Static.
        // Example: distance 100, fade 0.1, scale 2 and floor 0.15 give Draw 200, margin 15 and
        // [0,0,185,15,1]. A non-positive distance returns null.
        if (!Describe(new StatedRange(distance * EntityDistanceScale,
                Mathf.Max(fadeFactor, FadeFloor), 0f, 0f, 0f, 0f),
            PropModelClass.Static, PropRole.Main, false, out float[] stated)) return null;
        // Spread only extends the far end here; an entity has no near band to pull in.
        if (spread > 0f && !float.IsNaN(spread) && !float.IsInfinity(spread))
            stated[2] += spread;
        return stated;
    }

    /// <summary>Stamps an entity with a stated range.</summary>
    public static void StampEntity(GeometryInstance3D node, float[] stated)
    {
        // Stored as given. Length is checked only later, in ApplyStated.
        node.SetMeta(Meta, stated);
    }
    
    /// <summary>The far edge of <paramref name="stated"/>, or infinity where nothing is stamped.</summary>
    public static float Reach(float[] stated)
    {
        // Reach is the end plus its margin: [0,0,185,15,1] gives 200. Arrays shorter than four, or
        // with a non-positive end, count as unbounded.
        if (stated.Length < 4 || !(stated[2] > 0f)) return float.PositiveInfinity;
        return stated[2] + stated[3];
    }
    
    public static bool Apply(GeometryInstance3D node, Mesh mesh = null)
    {
        // A node that was never stamped keeps its existing visibility settings.
        if (!node.HasMeta(Meta)) return false;
        float[] stated = node.GetMeta(Meta).AsFloat32Array();
        // The band needs a mesh because its centre comes from the mesh AABB. It holds two triples,
        // fade-in then fade-out, in the same order TreeBand builds.
        if (mesh != null && node.HasMeta(TreeBandMeta))
        {
            float[] band = node.GetMeta(TreeBandMeta).AsFloat32Array();
            if (band is { Length: >= 6 })
            {
                (band, stated) = Engine_TreeReach.Cap(band, stated);
                Engine_PropFade.StateBand(node, new Vector4(band[0], band[1], band[2], 0f),
                    new Vector4(band[3], band[4], band[5], 0f), mesh.GetAabb().GetCenter());
            }
        }
        return ApplyStated(node, stated);
    }

    internal static (float[], float[]) CapTreeReach(float[] band, float[] stated, float reach) =>
        Engine_TreeReach.CapTreeReach(band, stated, reach);
    
    public static bool ApplyStated(GeometryInstance3D node, float[] stated)
    {
        // Fewer than five floats, such as the empty array left by a failed Describe, leaves the
        // node untouched.
        if (stated.Length < 5) return false;
        node.VisibilityRangeBegin = stated[0];
        node.VisibilityRangeBeginMargin = stated[1];
        node.VisibilityRangeEnd = stated[2];
        node.VisibilityRangeEndMargin = stated[3];
        // Fade mode is 1 when the fifth float is positive and 0 otherwise.
        node.VisibilityRangeFadeMode = (GeometryInstance3D.VisibilityRangeFadeModeEnum)(stated[4] > 0f ? 1 : 0);
        return true;
    }

    /// <summary>
    /// Only distances are scaled. Fade is raised to FadeFloor, and NearFade is left as is. Draw 100
    /// with a scale of 1.5 becomes 150.
    /// </summary>
    private static StatedRange Scaled(StatedRange r) => r with
    {
        Draw = r.Draw * DistanceScale, Lod = r.Lod * DistanceScale, Shadow = r.Shadow * DistanceScale,
        NearDraw = r.NearDraw * DistanceScale, Fade = Mathf.Max(r.Fade, FadeFloor)
    };

    private static void StampBillboard(GeometryInstance3D node, StatedRange r, PropRole role, bool hasLod)
    {
        // Set only on the role that owns the drawn mesh (Lod when a LOD exists, else Main) and
        // only with a finite positive shadow. It stores [shadow, max(draw, shadow)].
        if (!Engine_TreeReach.BillboardsDrawn || role != (hasLod ? PropRole.Lod : PropRole.Main) ||
            !float.IsFinite(r.Shadow) || r.Shadow <= 0f) return;
        node.SetMeta("classic_billboard", new[] { r.Shadow, Mathf.Max(r.Draw, r.Shadow) });
    }
    
    internal static float[] TreeBand(StatedRange r, PropRole role, bool hasLod, bool billboards)
    {
        // Returns six floats, a fade-in triple then a fade-out triple, or null when any figure is
        // non-finite.
        if (!float.IsFinite(r.Draw) || !float.IsFinite(r.Lod) || !float.IsFinite(r.Shadow)) return null;
        float stated = Mathf.Max(r.Lod, 0f);
        // The far edge is the largest of lod, draw and shadow. When billboards draw and this role
        // owns the mesh, a positive shadow replaces it.
        float far = Mathf.Max(stated, Mathf.Max(r.Draw, r.Shadow));
        bool meshOwns = role == (hasLod ? PropRole.Lod : PropRole.Main);
        if (billboards && meshOwns && r.Shadow > 0f) far = r.Shadow;
        if (role == PropRole.Main)
        {
            // Without a usable LOD, Main fades out over the last 12.5% of far. Far 80 gives
            // [0,0,1,80,0.1,1].
            if (!hasLod || stated <= 0f)
                return far > 0f
                    ? [0f, 0f, 1f, far, 1f / (0.125f * far), 1f]
                    : null;
            // With a LOD, Main ends at the lod distance instead, and its third fade-out value is
            // 2.
            return [0f, 0f, 1f, stated,
                1f / (0.125f * stated), 2f];
        }
        // The Lod role fades in from 0.875 of lod. Lod 40 and far 80 give [35,0.2,1,80,0.1,1]. It
        // returns null when far does not pass 35.
        if (stated <= 0f || far <= 0.875f * stated) return null;
        return [0.875f * stated, 1f / (0.125f * stated), 1f, far, 1f / (0.125f * far), 1f];
    }

    internal static bool Describe(StatedRange r, PropModelClass modelClass,
        PropRole role, bool hasLod, out float[] stated)
    {
        // Starts empty so that a false return leaves an array ApplyStated rejects.
        stated = [];
        if (!float.IsFinite(r.Draw) || !float.IsFinite(r.Lod) ||
            !float.IsFinite(r.Shadow)) return false;
        if (modelClass != PropModelClass.Tree)
        {
            // A non-tree range with non-positive draw has nothing to show.
            if (r.Draw <= 0f) return false;
            // The margin is half the fade fraction of draw. Draw 100 and Fade 0.2 give margin 10
            // and end 90, fully faded by 100.
            float fade = Mathf.Clamp(r.Fade, 0f, 1f) * r.Draw * 0.5f;
            float nearBegin = 0f;
            float nearFade = 0f;
            // Near band: NearDraw 20 and NearFade 0.5 give margin 5 and begin 15.
            if (r.NearDraw > 0f && float.IsFinite(r.NearDraw))
            {
                nearFade = Mathf.Clamp(r.NearFade, 0f, 1f) * r.NearDraw * 0.5f;
                nearBegin = r.NearDraw - nearFade;
            }
            stated = [nearBegin, nearFade, r.Draw - fade, fade, fade > 0f || nearFade > 0f ? 1f : 0f];
            return true;
        }
        // Trees fold shadow into draw and fail only when both draw and lod are non-positive.
        float draw = Mathf.Max(r.Draw, r.Shadow), lod = Mathf.Max(r.Lod, 0f);
        if (draw <= 0f && lod <= 0f) return false;
        float hat = Mathf.Max(lod, draw);
        switch (role)
        {
            case PropRole.Main:
                // Main ends at lod when a LOD exists, else at hat, and fades over the last 6.25%.
                // Lod 40 gives end 37.5 and margin 2.5.
                stated = hasLod
                    ? [0f, 0f, 0.9375f * lod, 0.0625f * lod, 1f]
                    : [0f, 0f, 0.9375f * hat, 0.0625f * hat, 1f];
                return stated[2] > 0f;
            case PropRole.Lod:
                // Lod begins exactly where Main ends with a LOD, so the two hand over at the same
                // distance. It fails when its end does not pass that begin.
                stated = [0.9375f * lod, 0.0625f * lod, 0.9375f * hat, 0.0625f * hat, 1f];
                return stated[2] > stated[0];
            default:
                // Shadow in stated mode uses the raw shadow. Otherwise it is twice the shadow
                // clamped to [100,150], or 120 without a shadow: shadow 60 gives 120, and 30 gives
                // 100.
                var distance = TreeShadowStated ? r.Shadow : Mathf.Clamp(r.Shadow > 0f ? r.Shadow * 2f : 120f, 100f, 150f);
                stated = [0f, 0f, distance, 0f, 0f];
                // In stated mode a non-positive shadow fails. The clamped form always succeeds.
                return !TreeShadowStated || r.Shadow > 0f;
        }
    }
}

/// <summary>
/// Drives the per-instance fade band and arrival alpha of props.
/// </summary>
public static class Engine_PropFade
{
    /// <summary>
    /// The fade-out band is 20% of the radius: radius 50 gives a band of 10.
    /// </summary>
    public const float BandShare = 0.2f;
    public const float ArrivalSeconds = 0.5f;

    /// <summary>
    /// Mirrors the shader parameters last set on a node so Copy can replay them. Banded marks a
    /// node eligible for copying.
    /// </summary>
    private sealed class Held
    {
        public bool Banded;
        public Vector4 FadeIn;
        public Vector4 FadeOut;
        public Vector3 Centre;
        public float? Alpha;
    }

    /// <summary>
    /// Since is a Stopwatch timestamp taken when the arrival began.
    /// </summary>
    private readonly record struct Arrival(GeometryInstance3D Node, GeometryInstance3D Caster, long Since);

    private static readonly StringName FadeIn = "xr_tree_fade_in";
    private static readonly StringName FadeOut = "xr_tree_fade_out";
    private static readonly StringName Centre = "xr_tree_centre";
    private static readonly StringName Alpha = "xr_fade_alpha";

    /// <summary>
    /// Entries live only as long as the node wrapper, so nothing removes them explicitly.
    /// </summary>
    private static readonly ConditionalWeakTable<GeometryInstance3D, Held> States = new();
    private static readonly List<Arrival> Arrivals = [];
    /// <summary>
    /// Starts at MaxValue so the first Tick is not mistaken for an already-ticked frame.
    /// </summary>
    private static ulong _tickedFrame = ulong.MaxValue;

    public static float Band(float radius) =>
        radius > 0f ? radius * BandShare : 0f;

    public static float DistanceFactor(float distance, float radius)
    {
        float band = Band(radius);
        // Returns 1 inside the band's inner edge and falls linearly to 0 at the radius. Radius 50
        // at distance 45 gives 5/10 = 0.5. A non-positive radius always gives 1.
        return band <= 0f ? 1f : Math.Clamp((radius - distance) / band, 0f, 1f);
    }

    /// <summary>Endpoint constants that reproduce <see cref="DistanceFactor"/> exactly.</summary>
    public static (float End, float Inverse, float Area) OutBand(float radius)
    {
        float band = Band(radius);
        // Radius 50 gives (50, 0.1, 1). A zero radius gives zeros.
        return band <= 0f ? (0f, 0f, 0f) : (radius, 1f / band, 1f);
    }

    /// <summary>Spawn-local elapsed-clock progress; 0 on or before the marker.</summary>
    public static float ArrivalFactor(double elapsedSeconds) =>
        (float)Math.Clamp(elapsedSeconds / ArrivalSeconds, 0.0, 1.0);

    public static void StateBand(GeometryInstance3D node, Vector4 fadeIn, Vector4 fadeOut,
        Vector3 centre)
    {
        // Sets the shader parameters, then records them in Held. The shadow twin receives the
        // fade-out end, fadeOut.X.
        node.SetInstanceShaderParameter(FadeOut, fadeOut);
        node.SetInstanceShaderParameter(FadeIn, fadeIn);
        node.SetInstanceShaderParameter(Centre, centre);
        Held held = States.GetOrCreateValue(node);
        held.Banded = true;
        held.FadeIn = fadeIn;
        held.FadeOut = fadeOut;
        held.Centre = centre;
        AndroidShadowTwinDither.Band(node, fadeOut.X);
    }

    /// <summary>
    /// Keeps any separate tagged shadow proxy on the identical arrival value.
    /// </summary>
    private static void StateAlpha(GeometryInstance3D node, float alpha)
    {
        node.SetInstanceShaderParameter(Alpha, alpha);
        // The shader value and the Held record stay in step, so Copy replays the same alpha.
        States.GetOrCreateValue(node).Alpha = alpha;
        AndroidShadowTwinDither.Alpha(node, alpha);
    }

    public static void SetRadius(GeometryInstance3D node, Mesh mesh, float radius)
    {
        // While the classic material is active, no band is set at all.
        if (Engine_ClassicMaterial.Active)
            return;
        (float end, float inverse, float area) = OutBand(radius);
        // The fade-in stays zeroed. A MultiMeshInstance3D gets a zero centre instead of the mesh
        // AABB centre.
        StateBand(node, default, new Vector4(end, inverse, area, 0f),
            node is MultiMeshInstance3D ? Vector3.Zero : mesh.GetAabb().GetCenter());
    }

    /// <summary>Carries another surface's authored arrival constants across a node replacement.</summary>
    public static void Copy(GeometryInstance3D from, GeometryInstance3D to)
    {
        // Nothing is copied from a node that never received a band. Alpha is copied only when it
        // had been set.
        if (!States.TryGetValue(from, out Held held) || !held.Banded)
            return;
        StateBand(to, held.FadeIn, held.FadeOut, held.Centre);
        if (held.Alpha is float alpha)
            StateAlpha(to, alpha);
    }

    /// <summary>Whether anything is still advancing toward arrival.</summary>
    public static bool Fading => Arrivals.Count != 0;

    public static void BeginArrival(GeometryInstance3D node)
    {
        // While the classic material is active or the world build is held, the node gets no alpha
        // and is not queued.
        if (Engine_ClassicMaterial.Active || GameWorld.WorldBuildHeld)
            return;
        // A MultiMeshInstance3D looks for a child named ShadowProxy, and a MeshInstance3D asks
        // Engine_ShadowProxy. Other nodes have no caster.
        GeometryInstance3D caster = node switch
        {
            MultiMeshInstance3D multi => multi.GetNodeOrNull<GeometryInstance3D>("ShadowProxy"),
            MeshInstance3D meshNode => Engine_ShadowProxy.ProxyOf(meshNode),
            _ => null
        };
        // Node and caster both start fully transparent before the entry is queued with its start
        // time.
        StateAlpha(node, 0f);
        if (caster != null)
            StateAlpha(caster, 0f);
        Arrivals.Add(new Arrival(node, caster, Stopwatch.GetTimestamp()));
    }

    /// <summary>
    /// Advances arrival factors exactly once per client frame.
    /// </summary>
    public static void Tick()
    {
        ulong frame = Engine.GetProcessFrames();
        // The frame guard makes repeated calls within one frame do nothing.
        if (frame == _tickedFrame || Arrivals.Count == 0)
            return;
        _tickedFrame = frame;
        long now = Stopwatch.GetTimestamp();
        // Walks backwards so RemoveAt does not skip the next entry.
        for (int i = Arrivals.Count - 1; i >= 0; i--)
        {
            Arrival arrival = Arrivals[i];
            // Freed nodes leave the queue without being touched.
            if (!GodotObject.IsInstanceValid(arrival.Node))
            { Arrivals.RemoveAt(i); continue; }
            double elapsed = (double)(now - arrival.Since) / Stopwatch.Frequency;
            // After 0.25 s the alpha is 0.5. At 0.5 s or later it reaches 1 and the entry is
            // removed.
            float alpha = ArrivalFactor(elapsed);
            StateAlpha(arrival.Node, alpha);
            // An invalid caster is skipped, but its entry stays until the node itself arrives.
            if (arrival.Caster is { } caster && GodotObject.IsInstanceValid(caster))
                StateAlpha(caster, alpha);
            if (alpha >= 1f)
                Arrivals.RemoveAt(i);
        }
    }
}
