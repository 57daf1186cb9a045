using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Godot;
using Peldelix.Core;

namespace Peldelix.Ui;

public static class Engine_UiTimeline
{
    private static readonly StringName DiffuseTexName = "diffuse_tex";
    private static readonly StringName OpacityName = "opacity";
    private static readonly StringName Uv1OffsetName = "uv1_offset";

    private static readonly StringName Uv1ScaleName = "uv1_scale";

    private static readonly uint PositionXId = Id("position.x");

    private static readonly uint PositionYId = Id("position.y");

    private static readonly uint ScaleXId = Id("scale.x");

    private static readonly uint ScaleYId = Id("scale.y");

    private static readonly uint OpacityId = Id("opacity");

    private static readonly uint RotationZId = Id("rotation.z");

    private static readonly uint ScaleVId = Id("scalev");

    private static readonly uint TimeOffsetId = Id("timeoffset");

    private static readonly uint EndTimeId = Id("endtime");

    /// <summary>
    /// The last UV extent written per material. Weakly keyed, so an entry leaves with its material; writing
    /// the same extent again changes nothing.
    /// </summary>
    private static readonly ConditionalWeakTable<ShaderMaterial, StrongBox<float>> _uvExtents = [];

    /// <summary>
    /// Only the low 27 bits of the hash are kept, so an attribute id from a document matches only
    /// if it was masked the same way.
    /// </summary>
    private static uint Id(string name) => Engine_GameHash.Sdbm(name) & 0x07FFFFFFu;

    /// <summary>
    /// The track an animation keyframes, or <see cref="Target.Other"/> for an attribute this timeline does not
    /// write.
    /// </summary>
    public static Target TargetOf(uint attributeId) => attributeId switch
    {
        var id when id == PositionXId => Target.PositionX,
        var id when id == PositionYId => Target.PositionY,
        var id when id == ScaleXId => Target.ScaleX,
        var id when id == ScaleYId => Target.ScaleY,
        var id when id == OpacityId => Target.Opacity,
        var id when id == RotationZId => Target.RotationZ,
        var id when id == ScaleVId => Target.UvScaleV,
        _ => Target.Other,
    };

    /// <summary>
    /// <paramref name="stated"/> is 1-based; 0 or less asks for the element's first non-master slide, which is
    /// also returned when fewer slides than stated exist.
    /// </summary>
    public static BgfSlide PlayingSlide(Engine_BgfDocument document, int element, int stated = 0)
    {
        // A stated value of 0 or less counts as the first slide.
        var target = stated > 0 ? stated : 1;
        var seen = 0;
        BgfSlide first = null;
        foreach (var slide in document.Slides)
        {
            if (slide.OwnerElement != element || slide.IsMaster)
                continue;
            // The first non-master slide is kept as the fallback. When the element has no
            // non-master slides at all, the result is null.
            first ??= slide;
            if (++seen == target)
                return slide;
        }
        return first;
    }

    /// <summary>
    /// Every writable track in an element's own subtree. When the element's slides activate animations, only
    /// those animations are returned.
    /// </summary>
    public static IEnumerable<(BgfAnimation Animation, Target Target)> Tracks(Engine_UiScreen screen, int element)
    {
        var owned = new HashSet<int>();
        foreach (var slide in screen.Document.Slides)
        {
            if (slide.OwnerElement != element)
                continue;
            foreach (var entry in slide.Entries)
                foreach (var animation in entry.ActivatedAnimations ?? [])
                    if (animation >= 0)
                        owned.Add(animation);
        }

        for (var i = 0; i < screen.Document.Animations.Length; i++)
        {
            var animation = screen.Document.Animations[i];
            // An animation is skipped when it is not active on load, has no keys, or animates a
            // node outside the element's subtree.
            if (!animation.ActiveOnLoad || animation.Keys.Length == 0 || !InSubtree(screen, animation.ElementOrdinal, element))
                continue;
            // With no activated animations at all, every track in the subtree plays.
            if (owned.Count > 0 && !owned.Contains(i))
                continue;
            var target = TargetOf(animation.AttributeId);
            if (target != Target.Other)
                yield return (animation, target);
        }
    }

    /// <summary>
    /// Visibility windows of the nodes under an element: each node's own time offset and end time, overridden by
    /// the playing slide's commands for that node. Only windows that start after 0 or end before the slide's end
    /// are returned.
    /// </summary>
    public static List<Window> Windows(Engine_UiScreen screen, int element, BgfSlide playing, bool ownTimeline = false)
    {
        var result = new List<Window>();
        // With no playing slide, windows are measured against an end of 1000.
        var fallbackEnd = playing?.EndTime ?? 1000;
        // With its own timeline, nodes under another slide owner inside this subtree are left to that owner.
        HashSet<int> owners = null;
        if (ownTimeline)
        {
            // This holds every slide owner, including the element itself. UnderNestedOwner stops
            // before the element, so the element never excludes its own nodes.
            owners = [];
            foreach (var slide in screen.Document.Slides)
                owners.Add(slide.OwnerElement);
        }
        foreach (var node in screen.Nodes)
        {
            // The element itself has no window; only its descendants do.
            if (node.Ordinal == element || !InSubtree(screen, node.Ordinal, element))
                continue;
            // The check starts at the node's parent, so a node that owns slides itself still gets
            // a window.
            if (owners != null && UnderNestedOwner(node, element, owners))
                continue;
            // A missing offset or end leaves that side unbounded (int.MinValue or int.MaxValue).
            var start = node.Element.TryGetAttribute(TimeOffsetId, out var offset) ? offset.AsInt() : int.MinValue;
            var end = node.Element.TryGetAttribute(EndTimeId, out var term) ? term.AsInt() : int.MaxValue;
            foreach (var entry in playing?.Entries ?? [])
            {
                if (entry.ElementOrdinal != node.Ordinal)
                    continue;
                foreach (var command in entry.Commands ?? [])
                {
                    // When a node has several commands, the last one for each id wins.
                    if (command.Id == TimeOffsetId) start = command.AsInt();
                    else if (command.Id == EndTimeId) end = command.AsInt();
                }
            }
            // With a slide end of 1000, a window of 0..1000 is dropped, while 200..1000 or 0..600
            // is kept.
            if (start > 0 || end < fallbackEnd)
                result.Add(new Window(node.Ordinal, start, end));
        }
        return result;
    }

    /// <summary>
    /// Writes one node's axis for the given track. Opacity is a percentage, scaleV a fraction; any other track
    /// writes nothing.
    /// </summary>
    public static void Write(Node3D node, Target target, float value)
    {
        switch (target)
        {
            case Target.PositionX:
                // Position is a value type, so the modified copy must be assigned back.
                node.Position = node.Position with { X = value };
                break;
            case Target.PositionY:
                node.Position = node.Position with { Y = value };
                break;
            case Target.ScaleX:
                Engine_UiBasisScale.SetX(node, value);
                break;
            case Target.ScaleY:
                Engine_UiBasisScale.SetY(node, value);
                break;
            case Target.RotationZ:
                Engine_UiSceneBuilder.SetLiveRotationZ(node, value);
                break;
            case Target.Opacity:
                // An opacity of 50 is written as 0.5.
                SetOpacity(node, value * 0.01f);
                break;
            case Target.UvScaleV:
                SetUvScaleV(node, value);
                break;
        }
    }

    /// <summary>
    /// True when the node sits under a timeline owner nested inside this element's own subtree. The walk stops at
    /// the element itself.
    /// </summary>
    private static bool UnderNestedOwner(UiNode node, int root, HashSet<int> owners)
    {
        for (var parent = node.Parent; parent != null && parent.Ordinal != root; parent = parent.Parent)
        {
            if (owners.Contains(parent.Ordinal))
                return true;
        }
        return false;
    }

    public static bool InSubtree(Engine_UiScreen screen, int element, int root)
    {
        // An out-of-range ordinal is never in any subtree. An element counts as inside its own
        // subtree.
        UiNode node = element >= 0 && element < screen.Nodes.Length ? screen.Nodes[element] : null;
        for (; node != null; node = node.Parent)
        {
            if (node.Ordinal == root)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Sets the node material's UV1 rect to the given vertical extent, keeping the current rect's bottom edge:
    /// <c>offset.y' = offset.y + scale.y - max(extent - 1/texHeight, 0)</c>, <c>scale.y' = max(extent - 1/texHeight, 0)</c>.
    /// An extent equal to the last one written for the material is skipped.
    /// </summary>
    private static void SetUvScaleV(Node node, float extent)
    {
        if (node is not MeshInstance3D { MaterialOverride: ShaderMaterial material })
            return;
        // A new entry starts at NaN, so the first write never matches. A NaN extent is never
        // skipped.
        var last = _uvExtents.GetValue(material, _ => new StrongBox<float>(float.NaN));
        if (last.Value == extent)
            return;
        last.Value = extent;
        var uvScale = material.GetShaderParameter(Uv1ScaleName).AsVector2();
        var uvOffset = material.GetShaderParameter(Uv1OffsetName).AsVector2();
        var texture = material.GetShaderParameter(DiffuseTexName).As<Texture2D>();
        // The extent is shortened by one texel. Without a texture nothing is taken off, and a
        // height of 0 is read as 1 to avoid dividing by zero.
        float texel = texture != null
            ? 1f / Mathf.Max(texture.GetHeight(), 1)
            : 0f;
        // With offset.y 0.2 and scale.y 0.5, the bottom edge is 0.7. An extent 0.25 on a 256-pixel
        // texture gives a height of about 0.2461 and an offset of about 0.4539. Offset plus scale
        // stays at 0.7, so repeated writes keep the same edge.
        float bottomEdge = uvOffset.Y + uvScale.Y;
        // An extent under one texel collapses to an empty rect instead of a negative one.
        float height = Mathf.Max(extent - texel, 0);
        material.SetShaderParameter(Uv1OffsetName, new Vector2(uvOffset.X, bottomEdge - height));
        material.SetShaderParameter(Uv1ScaleName, new Vector2(uvScale.X, height));
    }

    /// <summary>
    /// Sets the `opacity` shader parameter on the node and every descendant that carries a shader material.
    /// </summary>
    private static void SetOpacity(Node node, float alpha)
    {
        if (node is MeshInstance3D mesh && mesh.MaterialOverride is ShaderMaterial material)
            material.SetShaderParameter(OpacityName, alpha);
        // Children are visited even when this node has no shader material.
        for (var i = 0; i < node.GetChildCount(); i++)
            SetOpacity(node.GetChild(i), alpha);
    }

    public readonly record struct Window(int Ordinal, int Start, int End)
    {
        /// <summary>
        /// Both ends are inclusive.
        /// </summary>
        public bool IsOpen(float t) => Start <= t && t <= End;
    }

    public enum Target
    {
        PositionX,
        PositionY,
        ScaleX,
        ScaleY,
        RotationZ,
        Opacity,
        UvScaleV,
        Other,
    }
}
