using System.Collections.Generic;
using Godot;

namespace Peldelix.Entities;

/// <summary>
/// Halo for one highlighted entity — a silhouette shim under each mesh, drawn with the
/// entity_highlight_silhouette shader in one of eight palette slots.
/// </summary>
public static class Engine_EntityHighlight
{
    /// <summary>Halos applied this frame; reset by BeginWalk.</summary>
    public static int HighlightedThisFrame;
    /// <summary>Slot assignments actually applied by the walk.</summary>
    public static long PassChanges;
    // StringName built once rather than re-interning the literal on every meta call.
    private static StringName? _madeMeta;
    private static StringName? _slotMeta;
    private static StringName MadeMeta => _madeMeta ??= new StringName("peldelix_highlight_silhouette");
    private static StringName SlotMeta => _slotMeta ??= new StringName("peldelix_highlight_slot");
    /// <summary>Hashes seen on tagged nodes, capped.</summary>
    public static readonly HashSet<uint> SeenWords = new();

    public static void BeginWalk()
    {
        HighlightedThisFrame = 0;
    }

    /// <summary>Lit halos, pruned to live nodes.</summary>
    public static IEnumerable<Lit> Active()
    {
        List<ulong>? dead = null;
        foreach (var kvp in Lits)
        {
            if (GodotObject.InstanceFromId(kvp.Key) is Node3D n && GodotObject.IsInstanceValid(n) && n.IsInsideTree())
                yield return kvp.Value;
            else
                (dead ??= new List<ulong>()).Add(kvp.Key);
        }
        if (dead != null)
            foreach (var key in dead)
            {
                // The LitNodes entry is removed before the Lits entry because it reads the node
                // from Lits[key]. Removal waits until the loop ends because a Dictionary can't
                // change during its own foreach. As an iterator, this pruning only runs once a
                // caller enumerates to the end.
                LitNodes.Remove(Lits[key].Node);
                Lits.Remove(key);
            }
    }

    /// <param name="highlighted">Whether the entity behind this node is the targetted one.</param>
    /// <param name="colour">Player colour for the halo.</param>
    public static void Apply(Node node, bool highlighted, Color colour, uint word = 0)
    {
        // Only the first 32 distinct words are recorded, including the default 0.
        if (SeenWords.Count < 32) SeenWords.Add(word);
        // An unselected node has no work to do unless a halo hangs off it.
        if (!highlighted && (LitNodes.Count == 0 || !LitNodes.Contains(node))) return;
        var id = node.GetInstanceId();
        bool had = Lits.TryGetValue(id, out var prev);
        // Highlighting a node that isn't a Node3D, or while the highlight layer is absent, falls
        // through to the removal branch and clears any halo it had.
        if (highlighted && node is Node3D target && Engine_EntityHighlightLayer.Present)
        {
            // Counted before the slot check, so an entity skipped for lack of a slot still counts.
            HighlightedThisFrame++;
            // A node that already has a halo keeps its slot, so its colour stays the same from
            // frame to frame.
            int slot = had ? prev.Slot : FreeSlot();
            if (slot == 0) return; // all eight in use — skip rather than evict a live halo
            Lits[id] = new Lit(target, word, slot);
            LitNodes.Add(node);
            Walk(node, slot);
        }
        else
        {
            if (had)
            {
                // Hides the shims under the node before the entry is removed, while the slot meta
                // still records what to undo.
                Walk(node, 0);
                Lits.Remove(id);
            }
            LitNodes.Remove(node);
        }
    }

    /// <summary>The smallest slot no live halo holds — 1..8, 0 if all are taken.</summary>
    private static int FreeSlot()
    {
        for (int s = 1; s <= 8; s++)
        {
            bool taken = false;
            foreach (var lit in Lits.Values)
                if (lit.Slot == s) { taken = true; break; }
            if (!taken) return s;
        }
        return 0;
    }

    /// <param name="slot">The palette slot; 0 hides the halo.</param>
    private static void Walk(Node node, int slot)
    {
        // Children are walked before this node, so a shim that Fit adds here isn't visited in the
        // same pass; the meta check below covers later passes.
        foreach (var child in node.GetChildren())
            Walk(child, slot);

        if (node is not MeshInstance3D mesh) return;
        if (mesh.HasMeta(MadeMeta)) return;                        // our own shim
        if (mesh.Mesh == null) return;
        // Shadow-only meshes are never seen, so they get no halo.
        if (mesh.CastShadow == GeometryInstance3D.ShadowCastingSetting.ShadowsOnly) return;

        // Storing the slot on each mesh makes a repeat call with the same slot a no-op;
        // PassChanges counts only real changes.
        int prev = mesh.HasMeta(SlotMeta) ? mesh.GetMeta(SlotMeta).AsInt32() : 0;
        if (prev == slot) return;
        mesh.SetMeta(SlotMeta, slot);
        PassChanges++;
        Fit(mesh, slot);
    }

    private static void Fit(MeshInstance3D mesh, int slot)
    {
        var shim = Existing(mesh);

        // Slot 0 hides the shim but keeps it for reuse.
        if (slot == 0)
        {
            if (shim != null) shim.Visible = false;
            return;
        }

        shim ??= Create(mesh);
        if (shim == null) return;

        // Follows the source when its mesh resource has been swapped.
        if (shim.Mesh != mesh.Mesh) shim.Mesh = mesh.Mesh;

        // Surfaces with an alpha cutout get a textured halo material; otherwise one
        // material for the whole shim.
        {
            int surfaces = mesh.Mesh?.GetSurfaceCount() ?? 0;
            bool hasCutout = false;
            for (int s = 0; s < surfaces; s++)
            {
                var matOverride = mesh.GetSurfaceOverrideMaterial(s)
                    ?? mesh.Mesh?.SurfaceGetMaterial(s);
                if (TryGetAlphaCutout(matOverride, out _, out _))
                {
                    hasCutout = true;
                    break;
                }
            }

            // One cutout surface switches the whole shim to per-surface materials.
            if (!hasCutout)
            {
                // Clears per-surface materials left over from an earlier cutout pass.
                for (int s = 0; s < surfaces; s++) shim.SetSurfaceOverrideMaterial(s, null);
                shim.MaterialOverride = SlotMaterial(slot);
            }
            else
            {
                // Cleared because MaterialOverride would take precedence over the per-surface
                // materials set below.
                shim.MaterialOverride = null;
                for (int s = 0; s < surfaces; s++)
                {
                    var src = mesh.GetSurfaceOverrideMaterial(s)
                        ?? mesh.Mesh?.SurfaceGetMaterial(s);
                    if (TryGetAlphaCutout(src, out var albedo, out float threshold)
                        && albedo != null)
                        shim.SetSurfaceOverrideMaterial(s, AlphaSlotMaterial(slot, albedo, threshold));
                    else
                        shim.SetSurfaceOverrideMaterial(s, SlotMaterial(slot));
                }
            }
        }
        shim.Visible = true;
    }

    /// <summary>Thresholds authored above 0.9 fall back to the 0.5 mid value.</summary>
    public static float ClampCutoutThreshold(float srcThreshold)
        => srcThreshold > 0.9f
            ? 0.5f
            : srcThreshold;

    /// <summary>Alpha-cut foliage ships as a ShaderMaterial: alpha_scissor_on + albedo_tex
    /// carry the cutout. Detect by that shader state and read the texture it uses.</summary>
    public static bool TryGetAlphaCutout(Material? material, out Texture2D? albedo, out float threshold)
    {
        albedo = null;
        threshold = 0.5f;
        if (material is not ShaderMaterial sm) return false;
        var scissor = sm.GetShaderParameter(AlphaScissorParam);
        // The scissor parameter must be a Bool and true; a missing parameter fails this check.
        if (scissor.VariantType != Variant.Type.Bool || !scissor.AsBool()) return false;
        albedo = sm.GetShaderParameter(AlbedoTexParam).As<Texture2D>();
        if (albedo == null) return false;
        var t = sm.GetShaderParameter(AlphaScissorThresholdParam);
        // A threshold of any other type leaves the 0.5 default.
        if (t.VariantType == Variant.Type.Float) threshold = ClampCutoutThreshold(t.AsSingle());
        return true;
    }

    /// <summary>Halo material with the source's alpha cutout, cached per slot and texture.</summary>
    private static ShaderMaterial AlphaSlotMaterial(int slot, Texture2D albedo, float threshold)
    {
        ulong texId = albedo.GetInstanceId();
        var tableKey = (slot, texId);
        // Threshold is not part of the key, so the same slot and texture reuse the material built
        // with the first threshold seen.
        if (AlphaMaterials.TryGetValue(tableKey, out var cached)) return cached;
        var sm = new ShaderMaterial { Shader = GD.Load<Shader>(ShaderPath) };
        sm.SetShaderParameter("slot", (float)slot);
        sm.SetShaderParameter(AlbedoTexParam, albedo);
        sm.SetShaderParameter(AlphaScissorParam, true);
        sm.SetShaderParameter(AlphaScissorThresholdParam, threshold);
        AlphaMaterials[tableKey] = sm;
        return sm;
    }

    private static MeshInstance3D? Existing(MeshInstance3D mesh)
    {
        foreach (var c in mesh.GetChildren())
            if (c is MeshInstance3D mi && mi.HasMeta(MadeMeta)) return mi;
        return null;
    }

    private static MeshInstance3D? Create(MeshInstance3D mesh)
    {
        var shim = new MeshInstance3D
        {
            Name = "Highlight",
            Mesh = mesh.Mesh,
            Layers = 1u << 17,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        shim.SetMeta(MadeMeta, true);
        mesh.AddChild(shim);
        // The skeleton path is computed from the shim itself, because the mesh's relative path
        // would not resolve from one level deeper.
        if (!mesh.Skeleton.IsEmpty && mesh.GetNodeOrNull(mesh.Skeleton) is Skeleton3D skel)
        {
            shim.Skeleton = shim.GetPathTo(skel);
            shim.Skin = mesh.Skin;
        }
        return shim;
    }

    private static ShaderMaterial SlotMaterial(int slot)
    {
        // Indexed directly by slot 1..8; index 0 is never filled.
        var cached = SlotMaterials[slot];
        if (cached != null) return cached;
        var sm = new ShaderMaterial { Shader = GD.Load<Shader>(ShaderPath) };
        sm.SetShaderParameter("slot", (float)slot);
        SlotMaterials[slot] = sm;
        return sm;
    }

    /// <summary>Drop every halo.</summary>
    public static void Forget()
    {
        // Shims under live halos are hidden, then bookkeeping and cutout materials are dropped;
        // shim nodes and per-slot materials remain.
        foreach (var lit in Lits.Values)
            if (GodotObject.IsInstanceValid(lit.Node)) Walk(lit.Node, 0);
        Lits.Clear();
        LitNodes.Clear();
        AlphaMaterials.Clear();
    }

    /// <summary>One live halo: the node it rides, the targetted key's hash, and its slot.</summary>
    public readonly record struct Lit(Node3D Node, uint Word, int Slot);

    private const string ShaderPath = "res://src/Engine/entities/entity_highlight_silhouette.gdshader";
    private const string AlphaScissorParam = "alpha_scissor_on";
    private const string AlphaScissorThresholdParam = "alpha_scissor_threshold";
    private const string AlbedoTexParam = "albedo_tex";

    private static readonly Dictionary<ulong, Lit> Lits = new();
    /// <summary>Every node a halo hangs off. Lets Apply refuse unselected nodes without a
    /// tree walk.</summary>
    private static readonly HashSet<Node> LitNodes =
        new(System.Collections.Generic.ReferenceEqualityComparer.Instance);
    /// <summary>One shader material per slot, shared by every halo that takes that slot.</summary>
    private static readonly ShaderMaterial?[] SlotMaterials = new ShaderMaterial?[9];

    /// <summary>Alpha-cutout halo materials, keyed by slot and albedo texture.</summary>
    private static readonly Dictionary<(int Slot, ulong TexId), ShaderMaterial> AlphaMaterials = new();
}
