/*
 * Applies per-frame entity appearance states to Godot mesh nodes and remembers what each node last
 * received, so a repeated identical state costs one comparison. Apply is the main path: it counts
 * the state for the walk, sets visibility and transparency, writes capped and classic tint
 * instance parameters, mirrors them to a ClothBody child, and picks a shared overlay material from
 * a two-bit mask of saturation-mask and fade-depth flags. Applied, Tints, Overlays and Masked are
 * shared static state keyed by node identity. BeginWalk should run before a walk's Apply calls,
 * and Forget or ForgetAll drop held entries.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Godot;
using Peldelix.Core;
using Peldelix.Host;
using Peldelix.Lighting;
using Peldelix.Models;

namespace Peldelix.Entities;

public static class Engine_EntityAppearance
{
    /// <summary>
    /// Last effective appearance per node, compared by reference; entries are only added for states
    /// that are not constructed.
    /// </summary>
    private static readonly Dictionary<MeshInstance3D, HostBridge.EntityAppearance> Applied = new(ReferenceEqualityComparer.Instance);

    private static readonly StringName TintParameter = "entity_tint";

    private static readonly StringName NoAlphaDepthParameter = "entity_no_alpha_depth";

    /// <summary>
    /// Modern (capped) and classic tints last written per node; Classic stays null until the
    /// classic material path has written one.
    /// </summary>
    private static readonly Dictionary<GeometryInstance3D, (Vector4 Modern, Vector4? Classic)> Tints = new(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// Nodes currently drawn with the saturation-mask flag, kept so a mid-session switch flip can
    /// find them.
    /// </summary>
    private static readonly HashSet<MeshInstance3D> Masked = new(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// Overlay bitmask last set on each node; a node whose bits drop to zero is removed rather than
    /// stored as zero.
    /// </summary>
    private static readonly Dictionary<MeshInstance3D, int> Overlays = new(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// Cached overlay materials indexed by the bitmask: slots 1 to 3 are used, and slot 0 stays
    /// null because no overlay means no material.
    /// </summary>
    private static readonly ShaderMaterial[] OverlayMaterials = new ShaderMaterial[4];

    private static readonly StringName ClassicTintParameter = "ps_g_StandardMaterialTintColour";

    /// <summary>
    /// Per cloth child, whether each tint parameter holds a written tint; a weak table, so entries
    /// don't keep freed cloth nodes alive.
    /// </summary>
    private static readonly ConditionalWeakTable<GeometryInstance3D, ClothTint> ClothTints = new();

    /// <summary>
    /// Upper bound on each RGB lane of the modern tint only; the classic tint gets the raw lanes.
    /// </summary>
    private const float SceneCeilingTint = 7.96875f;

    private const int OverlayMask = 1;

    private const int OverlayDepth = 2;

    /// <summary>
    /// Switch state seen at the last sync; overlays are moved only when the live value differs from
    /// it.
    /// </summary>
    private static bool _lastSaturationMaskActive;

    /// <summary>
    /// Mirrors Masked.Count, refreshed wherever the set changes.
    /// </summary>
    public static int MaskedCount
    {
        get;
        private set;
    }

    /// <summary>
    /// Opacities at or above this are drawn fully opaque, so 0.9995 gives transparency 0.
    /// </summary>
    private const float OpaqueFrom = 0.9990f;

    /// <summary>
    /// Faded nodes below 1/255 opacity (about 0.0039) do not get the depth overlay.
    /// </summary>
    private const float InvisibleBelow = 1f / 255f;

    /// <summary>
    /// Counts for the current walk.
    ///
    /// - <see cref="StatedThisWalk"/> is every entity appearance that
    ///   carried state. Externally constructed ones are not counted.
    /// - <see cref="FadedThisWalk"/> were drawn below full opacity.
    /// - <see cref="HiddenThisWalk"/> were not drawn.
    /// </summary>
    public static int StatedThisWalk;

    public static int FadedThisWalk;

    public static int HiddenThisWalk;

    /// <summary>
    /// Zeroes the walk counters and catches up any saturation-mask switch flip before the walk's
    /// Apply calls run.
    /// </summary>
    public static void BeginWalk()
    {
        StatedThisWalk = 0;
        FadedThisWalk = 0;
        HiddenThisWalk = 0;
        SyncSaturationMaskState();
    }

    /// <summary>
    /// Moves every held mask node between the two overlay variants when the
    /// active enhancement set's SaturationMask puzzle switch flips
    /// mid-session.
    ///
    /// Cost is one cached-resource swap per masked node, and only on the frame
    /// the set changes; ordinary frames compare one bool.
    /// </summary>
    public static void SyncSaturationMaskState()
    {
        bool active = Engine_PostFxParams.IsSaturationMaskActive;
        if (active == _lastSaturationMaskActive)
        {
            return;
        }

        _lastSaturationMaskActive = active;
        if (Masked.Count == 0)
        {
            return;
        }

        // Freed nodes are collected and removed after the loop, since the set can't be changed
        // while it is enumerated.
        List<MeshInstance3D> freed = null;
        foreach (MeshInstance3D node in Masked)
        {
            if (!GodotObject.IsInstanceValid(node))
            {
                (freed ??= new List<MeshInstance3D>()).Add(node);
                continue;
            }

            Overlays.TryGetValue(node, out int stored);
            // Only the mask bit changes and a depth bit is kept: a stored 2 becomes 3 when the
            // switch turns on, and 3 goes back to 2 when it turns off.
            int updated = active ? stored | OverlayMask : stored & ~OverlayMask;
            if (updated != stored)
            {
                node.MaterialOverlay = OverlayMaterial(updated);
                if (updated == 0)
                {
                    Overlays.Remove(node);
                }
                else
                {
                    Overlays[node] = updated;
                }
            }
        }

        if (freed != null)
        {
            foreach (MeshInstance3D node in freed)
            {
                Masked.Remove(node);
                Overlays.Remove(node);
            }

            MaskedCount = Masked.Count;
        }
    }

    /// <summary>
    /// True for any appearance that carries state, the same states Apply counts and holds.
    /// </summary>
    public static bool NeedsOwnNode(in HostBridge.EntityAppearance look)
    {
        return !look.IsConstructed;
    }

    /// <summary>
    /// The modern tint for this appearance node, capped at the scene
    /// ceiling; identity when no appearance was applied to it.
    /// </summary>
    public static Vector4 GetModernTint(MeshInstance3D node)
    {
        if (!Applied.TryGetValue(node, out HostBridge.EntityAppearance look))
        {
            return Vector4.One;
        }

        // Same capping as Apply's modern tint: lanes (10, 0.5, 2) give (7.96875, 0.5, 2, 1).
        return new Vector4(
            Mathf.Min(look.TintLanes.X, SceneCeilingTint),
            Mathf.Min(look.TintLanes.Y, SceneCeilingTint),
            Mathf.Min(look.TintLanes.Z, SceneCeilingTint),
            1.0f);
    }

    /// <summary>
    /// Whether the appearance last applied to this node was submitted; a node
    /// without an applied appearance counts as submitted.
    /// </summary>
    public static bool IsSubmitted(MeshInstance3D node)
    {
        return !Applied.TryGetValue(node, out HostBridge.EntityAppearance look) || look.Submitted;
    }

    /// <summary>
    /// The fade the appearance node last took. HasDepth tells the caller
    /// whether the depth overlay is set on the node.
    /// </summary>
    public static (float Transparency, bool HasDepth) FadeOf(MeshInstance3D node)
    {
        if (!Applied.TryGetValue(node, out HostBridge.EntityAppearance look))
        {
            return (0.0f, false);
        }

        // Transparency is recomputed from the held opacity rather than read from the node.
        return (
            TransparencyFor(Mathf.Clamp(look.Opacity, 0.0f, 1.0f)),
            Overlays.TryGetValue(node, out int overlay) && (overlay & OverlayDepth) != 0);
    }

    private static float TransparencyFor(float opacity)
    {
        // The negated comparison also maps NaN to full opacity; 0.4 gives 0.6, while 0.9995 gives
        // 0.
        if (!(opacity < OpaqueFrom))
        {
            return 0.0f;
        }

        return 1.0f - opacity;
    }

    /// <summary>
    /// Copies the node's transparency and tints to its ClothBody child. A
    /// tint the cloth held is reset to identity once the node no longer has one.
    /// </summary>
    public static void MirrorToCloth(GeometryInstance3D node)
    {
        if (node.GetNodeOrNull("ClothBody") is not GeometryInstance3D cloth)
        {
            return;
        }

        cloth.Transparency = node.Transparency;
        var hadTint = Tints.TryGetValue(node, out var tint);
        // GetOrCreateValue gives both flags false the first time this cloth is seen.
        ClothTint hand = ClothTints.GetOrCreateValue(cloth);
        hand.Modern = MirrorTint(cloth, TintParameter, hadTint ? tint.Modern : null, hand.Modern);
        // The classic tint is only mirrored while the classic material path is active; otherwise
        // its held flag stays as it was.
        if (Engine_ClassicMaterial.Active)
        {
            hand.Classic = MirrorTint(cloth, ClassicTintParameter, hadTint ? tint.Classic : null, hand.Classic);
        }
    }

    /// <summary>
    /// Writes the tint if there is one, else resets the parameter to identity only when a tint was
    /// held, so an untinted cloth isn't rewritten on every call; returns the new held flag.
    /// </summary>
    private static bool MirrorTint(GeometryInstance3D cloth, StringName parameter, Vector4? tint, bool held)
    {
        if (tint is { } v)
        {
            cloth.SetInstanceShaderParameter(parameter, v);
            return true;
        }

        if (held)
        {
            cloth.SetInstanceShaderParameter(parameter, Vector4.One);
        }

        return false;
    }

    public static void Apply(MeshInstance3D node, in HostBridge.EntityAppearance look, bool principal)
    {
        // Only the visual part of the incoming state is used; every equality check and stored
        // value below works on it.
        HostBridge.EntityAppearance effective = look.VisualOnly;

        // With no node held, a constructed state would be dropped by the next check anyway; this
        // skips the lookup.
        if (Applied.Count == 0 && effective.IsConstructed)
        {
            return;
        }

        bool known = Applied.TryGetValue(node, out HostBridge.EntityAppearance applied);

        // A constructed state on a node that holds nothing needs no change.
        if (!known && effective.IsConstructed)
        {
            return;
        }

        // Counting comes before the equality check, so unchanged nodes still count toward the walk
        // totals.
        bool draw = effective.Drawn(principal);
        if (!effective.IsConstructed)
        {
            StatedThisWalk++;
            if (!draw)
            {
                HiddenThisWalk++;
            }
            else if (effective.Opacity < OpaqueFrom)
            {
                FadedThisWalk++;
            }
        }

        // Unchanged state means the node already shows it, so every write is skipped.
        if (known && applied == effective)
        {
            return;
        }

        // A freed node can't be written, so its held state is dropped instead.
        if (!GodotObject.IsInstanceValid(node))
        {
            Applied.Remove(node);
            Tints.Remove(node);
            return;
        }

        float opacity = Mathf.Clamp(effective.Opacity, 0.0f, 1.0f);
        // A hidden node gets transparency 0, which keeps the depth-overlay test below false for
        // it.
        node.Transparency = draw ? TransparencyFor(opacity) : 0.0f;
        node.Visible = draw;

        // Tints are rewritten only for a new node or changed lanes.
        if (!known || applied.TintLanes != effective.TintLanes)
        {
            Vector4 modern = new(
                Mathf.Min(effective.TintLanes.X, SceneCeilingTint),
                Mathf.Min(effective.TintLanes.Y, SceneCeilingTint),
                Mathf.Min(effective.TintLanes.Z, SceneCeilingTint),
                1.0f);
            Engine_InstanceParams.Set(node, TintParameter, modern);
            Vector4? classic = null;
            // The classic path writes the uncapped lanes; otherwise a classic tint written earlier
            // is carried over so MirrorToCloth keeps mirroring it.
            if (Engine_ClassicMaterial.Active)
            {
                classic = new Vector4(effective.TintLanes.X, effective.TintLanes.Y, effective.TintLanes.Z, 1.0f);
                node.SetInstanceShaderParameter(ClassicTintParameter, classic.Value);
            }
            else if (Tints.TryGetValue(node, out var held))
            {
                classic = held.Classic;
            }

            Tints[node] = (modern, classic);
        }

        // An unknown node counts as previously false, so a false flag on a new node writes
        // nothing.
        if (effective.NoAlphaDepthWrites != (known && applied.NoAlphaDepthWrites))
        {
            Engine_InstanceParams.Set(node, NoAlphaDepthParameter, effective.NoAlphaDepthWrites);
        }

        // A constructed state resets the node, then clears what was held, so its next constructed
        // state takes the early return above; with Tints gone, MirrorToCloth resets held cloth
        // tints to identity.
        if (effective.IsConstructed)
        {
            Applied.Remove(node);
            Tints.Remove(node);
        }
        else
        {
            Applied[node] = effective;
        }

        MirrorToCloth(node);

        // Hidden nodes leave the mask set even when the state asks for the mask.
        bool masked = draw && effective.SaturationMask;
        if (masked != Masked.Contains(node))
        {
            if (masked)
            {
                Masked.Add(node);
            }
            else
            {
                Masked.Remove(node);
            }

            MaskedCount = Masked.Count;
        }

        // Runs here so _lastSaturationMaskActive is current before the overlay bits are built from
        // it.
        SyncSaturationMaskState();

        // Marks nodes drawn faded but not nearly invisible: opacity 0.5 gives transparency 0.5 and
        // qualifies, while 0.002 sets transparency but falls under InvisibleBelow.
        bool vanished = node.Transparency > 0.0f && opacity >= InvisibleBelow;
        // The bits are disjoint, so the sum acts as a bitwise or: masked with the switch on at
        // opacity 0.5 gives 3, the combined shader.
        int overlay = (masked && _lastSaturationMaskActive ? OverlayMask : 0) + (vanished ? OverlayDepth : 0);
        Overlays.TryGetValue(node, out int stored);
        if (overlay != stored)
        {
            node.MaterialOverlay = OverlayMaterial(overlay);
            if (overlay == 0)
            {
                Overlays.Remove(node);
            }
            else
            {
                Overlays[node] = overlay;
            }
        }
    }

    /// <summary>
    /// Scale 2 doubles each basis axis; 1, non-finite or non-positive scales return the placement
    /// unchanged.
    /// </summary>
    public static Transform3D Scaled(Transform3D placed, in HostBridge.EntityAppearance look)
    {
        const float identity = 1.0f;
        float uniform = look.Scale;
        if (uniform == identity || !float.IsFinite(uniform) || uniform <= 0.0f)
        {
            return placed;
        }

        placed.Basis = placed.Basis.Scaled(new Vector3(uniform, uniform, uniform));
        return placed;
    }

    /// <summary>
    /// Materials are built on first use per bitmask and shared by every node with the same bits.
    /// </summary>
    private static ShaderMaterial OverlayMaterial(int overlay)
    {
        if (overlay == 0)
        {
            return null;
        }

        ref ShaderMaterial material = ref OverlayMaterials[overlay];
        // Depth variants take render priority -128, so Godot sorts them ahead of overlays at the
        // default priority.
        return material ??= new ShaderMaterial
        {
            Shader = GD.Load<Shader>(overlay switch
            {
                OverlayMask => "res://src/Engine/entities/entity_saturation_mask.gdshader",
                OverlayDepth => "res://src/Engine/entities/entity_fade_depth.gdshader",
                _ => "res://src/Engine/entities/entity_fade_depth_mask.gdshader",
            }),
            RenderPriority = (overlay & OverlayDepth) != 0 ? -128 : 0,
        };
    }

    /// <summary>
    /// Drops everything held for a node.
    /// </summary>
    public static void Forget(MeshInstance3D node)
    {
        // Drops one node's held entries, updating MaskedCount only when the node was masked.
        Applied.Remove(node);
        Tints.Remove(node);
        Overlays.Remove(node);
        if (Masked.Remove(node))
        {
            MaskedCount = Masked.Count;
        }
    }

    /// <summary>
    /// Full reset of every node held and of <see cref="MaskedCount"/>.
    /// </summary>
    public static void ForgetAll()
    {
        Applied.Clear();
        Tints.Clear();
        Masked.Clear();
        Overlays.Clear();
        MaskedCount = 0;
        // With the switch state reset to false, the next sync that sees it on records a flip; with
        // Masked empty there is nothing to move.
        _lastSaturationMaskActive = false;
    }

    /// <summary>
    /// Per-cloth flags read and written by MirrorToCloth, true while that tint parameter holds a
    /// written tint rather than identity.
    /// </summary>
    private sealed class ClothTint
    {
        public bool Modern;

        public bool Classic;
    }
}
