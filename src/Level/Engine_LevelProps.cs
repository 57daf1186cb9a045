using System;
using System.Collections.Generic;
using System.Text;
using Godot;
using Peldelix.Gdb;
using Peldelix.Lighting;

namespace Peldelix.Level;

/// <summary>
/// The level's static props: the supplemental databases their placements are read against, the
/// shared path and name rules of prop matching, placement transforms, and what the static
/// lighting bake takes from the props.
/// </summary>
public static partial class Engine_LevelProps
{
    /// <summary>
    /// The game-wide databases read after the level's own, in order. Each may carry a title-update
    /// overlay at the same path plus ".tu".
    /// </summary>
    public static readonly string[] SupplementalGdbPaths =
    {
        "globals/globals.gdb",
        "entity/entity.gdb",
        "speechaction/speechaction.gdb",
        "interactivecutscenes/interactivecutscenes.gdb",
        "environmentthemes/environmentthemes.gdb",
    };

    /// <summary>One static prop model and its placed instances, as the shadow and AO bake reads it.</summary>
    public sealed class StaticShadowPropBlock
    {
        public string ModelPath { get; set; } = string.Empty;
        public string ShadowModelPath { get; set; } = string.Empty;
        public PropModelClass ModelClass { get; set; }
        public bool Foliage { get; set; }
        public List<Transform3D> Instances { get; } = new();
        public List<uint> InstanceHashes { get; } = new();
        /// <summary>Per instance: 0 casts no shadow; missing entries cast.</summary>
        public List<byte> InstanceCasting { get; } = new();
    }

    /// <summary>
    /// What the static lighting bake needs from a built level, captured on the main thread so the
    /// bake can run off it.
    /// </summary>
    public sealed class StaticLightingBakeSnapshot
    {
        public string GdbPath { get; set; } = string.Empty;
        public List<StaticShadowPropBlock> PropBlocks { get; } = new();
        public HashSet<uint> LightHosts { get; } = new();
        public HashSet<string> LightHostModels { get; } = new(StringComparer.OrdinalIgnoreCase);
        public List<Engine_LevelLights.ResolvedLightInstance> ResolvedLights { get; } = new();
        public List<GhfHeights> TerrainHeights { get; } = new();
    }

    /// <summary>The supplemental databases that parse, bare path first, then under data/.</summary>
    public static List<GdbView> LoadSupplementalViews(Func<string, byte[]?> read)
    {
        var views = new List<GdbView>();
        foreach (var path in SupplementalGdbPaths)
        {
            var bytes = read(path) ?? read("data/" + path);
            if (bytes != null && GdbView.TryParseShared(bytes, out var view, out _))
                views.Add(view);
        }
        return views;
    }

    public static Transform3D BuildTransform(GdbPlacement placement) => GdbTransformMath.BuildTransform(placement);

    /// <summary>Forward slashes and lower case, so paths compare whatever their spelling.</summary>
    public static string NormalisePath(string path) => path.Replace('\\', '/').ToLowerInvariant();

    /// <summary>The last path segment, extension kept: "a\b\c.mdl" gives "c.mdl".</summary>
    public static string LeafOf(string path)
    {
        string normal = path.Replace('\\', '/');
        int slash = normal.LastIndexOf('/');
        return slash < 0 ? normal : normal[(slash + 1)..];
    }

    /// <summary>The last path segment without its extension: "a/b/c.mdl" gives "c".</summary>
    public static string NameOf(string path)
    {
        string leaf = LeafOf(path);
        int dot = leaf.LastIndexOf('.');
        return dot <= 0 ? leaf : leaf[..dot];
    }

    /// <summary>Lower-case letters and digits only: "BS_Market-Stall 02" gives "bsmarketstall02".</summary>
    public static string CompactText(string text)
    {
        var sb = new StringBuilder(text.Length);
        foreach (char c in text)
            if (char.IsLetterOrDigit(c))
                sb.Append(char.ToLowerInvariant(c));
        return sb.ToString();
    }

    /// <summary>True when the key is the stem itself or the stem followed only by digits.</summary>
    public static bool KeyIsOrNumbered(string key, string stem)
    {
        if (!key.StartsWith(stem, StringComparison.Ordinal))
            return false;
        for (int i = stem.Length; i < key.Length; i++)
            if (!char.IsDigit(key[i]))
                return false;
        return true;
    }

    /// <summary>True when the key is the stem itself or the stem with any suffix (a variant of it).</summary>
    public static bool KeyIsOrVariant(string key, string stem) => key.StartsWith(stem, StringComparison.Ordinal);

    /// <summary>
    /// Grows a batch's custom bounds to take in one instance at its new transform, so a moved
    /// instance is not culled, and hands the bounds on to the batch's shadow twin.
    /// </summary>
    public static void CoverInstance(MultiMesh batch, Transform3D transform)
    {
        if (batch.Mesh == null)
            return;
        Aabb moved = transform * batch.Mesh.GetAabb();
        Aabb current = batch.CustomAabb;
        batch.CustomAabb = current.Size == Vector3.Zero && current.Position == Vector3.Zero ? moved : current.Merge(moved);
        Engine_PropShadow.CoverBounds(batch);
    }

    /// <summary>
    /// Marks a placed node with its layer load state for the editor: the state rides as metadata,
    /// and a node that starts off is drawn see-through while shown in the editor, or hidden.
    /// </summary>
    public static void ApplyEditorLoadStateVisuals(Node3D node, GdbSaveLoadState loadState, bool visibleInEditor)
    {
        node.SetMeta("load_state", loadState.ToString());
        bool startsOff = loadState == GdbSaveLoadState.InitiallyOff;
        node.Visible = !startsOff || visibleInEditor;
        if (node is GeometryInstance3D geometry)
            geometry.Transparency = startsOff ? 0.5f : 0f;
    }
}
