using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable3;

/// <summary>
/// Copies of the mini-game bar's coloured ball templates, one for each bar element that asks for a copy.
/// Each copy sits beside its template under the same parent and takes its position, horizontal scale and
/// opacity from the element and from the resolved state of the template's parent. Copies of elements that
/// leave the bar are freed; copies whose template cannot be found are hidden.
/// </summary>
public sealed class Fable3MiniGameBarClones
{
    private readonly Dictionary<Fable3MiniGameBar.Element, Node3D> _copies = new();
    private readonly Dictionary<int, Node3D> _templates = new();

    /// <summary>Presents given the view's pieces, or hides them all when data is null.</summary>
    public void Drive(
        Engine_HudView view,
        Fable3MiniGameBar bar,
        Engine_UiScreen screen,
        Engine_UiElementResolve resolve,
        Func<string, IReadOnlyList<int>> pathOrdinals)
    {
        // Any missing input only hides the copies. They stay in the map, so a later call with full
        // data shows them again without rebuilding.
        if (view is null || bar is null || screen is null || resolve is null)
        {
            HideAll();
            return;
        }

        if (_copies.Count > 0)
        {
            // Copies whose element has left the bar are collected first and removed after the
            // loop, because the map cannot change while it is being enumerated.
            var live = new HashSet<Fable3MiniGameBar.Element>(bar.Elements);
            var gone = new List<Fable3MiniGameBar.Element>();
            foreach (var (element, node) in _copies)
            {
                if (!live.Contains(element))
                {
                    gone.Add(element);
                    if (GodotObject.IsInstanceValid(node)) node.QueueFree();
                }
            }

            foreach (var element in gone) _copies.Remove(element);
        }

        foreach (var element in bar.Elements)
        {
            // Elements with a Copy of zero get no clone.
            if (element.Copy == 0) continue;
            var matches = pathOrdinals("Layer.Bar.Elements.Buttons." + Fable3MiniGameBar.TemplateName(element.Colour));
            // Only the first matching ordinal is used. Without a template or a Node3D parent, any
            // existing copy is hidden rather than freed.
            if (matches.Count == 0 || TemplateNode(view, matches[0]) is not { } template ||
                template.GetParent() is not Node3D parent)
            {
                Hide(element);
                continue;
            }

            var templateOrdinal = matches[0];
            // A copy is rebuilt when it was freed or its parent no longer matches the template's
            // parent. Pose copies the template's local transform, which only lines up under the
            // same parent.
            if (!_copies.TryGetValue(element, out var copy) || !GodotObject.IsInstanceValid(copy) ||
                copy.GetParent() != parent)
            {
                if (copy is not null && GodotObject.IsInstanceValid(copy)) copy.QueueFree();
                copy = MakeCopy(template, element);
                parent.AddChild(copy, false, Node.InternalMode.Disabled);
                _copies[element] = copy;
            }

            Pose(copy, template, element, templateOrdinal, screen, resolve);
        }
    }

    /// <summary>
    /// The clone of a template's draw node, child nodes included, renamed with a "_lua" suffix and the copy
    /// number. Shader materials are cloned per mesh so that each copy writes its own opacity uniform and the
    /// template keeps its value.
    /// </summary>
    private static Node3D MakeCopy(Node3D template, Fable3MiniGameBar.Element element)
    {
        var copy = (Node3D)template.Duplicate((int)(Node.DuplicateFlags.Signals | Node.DuplicateFlags.Groups |
            Node.DuplicateFlags.Scripts | Node.DuplicateFlags.UseInstantiation));
        copy.Name = $"{template.Name}_lua{element.Copy}";
        var stack = new Stack<Node>();
        stack.Push(copy);
        while (stack.Count > 0)
        {
            var node = stack.Pop();
            if (node is MeshInstance3D mesh && mesh.MaterialOverride is ShaderMaterial shader)
                mesh.MaterialOverride = (ShaderMaterial)shader.Duplicate(false);
            foreach (var child in node.GetChildren()) stack.Push(child);
        }

        return copy;
    }

    private static void Pose(Node3D copy, Node3D template, Fable3MiniGameBar.Element element,
        int templateOrdinal, Engine_UiScreen screen, Engine_UiElementResolve resolve)
    {
        var transform = template.Transform;
        // NaN counts as unset, so the template's own X is kept.
        if (element.X is { } x && !float.IsNaN(x)) transform.Origin = new Vector3(x, transform.Origin.Y, transform.Origin.Z);
        if (element.ScaleX is { } scaleX && !float.IsNaN(scaleX))
        {
            var basis = transform.Basis;
            // This keeps the X axis direction and replaces its length. A basis X of (0,2,0) with
            // scaleX 0.5 becomes (0,0.5,0). A near-zero axis falls back to unit X.
            var axis = basis.X.LengthSquared() > 1e-6f ? basis.X.Normalized() : new Vector3(1f, 0f, 0f);
            basis.X = axis * scaleX;
            transform.Basis = basis;
        }

        copy.Transform = transform;

        var elements = screen.Document.Elements;
        // An ordinal outside the document gives -1, which leaves the copy hidden.
        var sourceOrdinal = templateOrdinal < elements.Length ? elements[templateOrdinal].ParentOrdinal : -1;
        var drawn = sourceOrdinal >= 0 && sourceOrdinal < resolve.Drawn.Length && resolve.Drawn[sourceOrdinal];
        var opacity = sourceOrdinal >= 0 && sourceOrdinal < resolve.Opacity.Length ? resolve.Opacity[sourceOrdinal] : 0f;
        // Element opacity is a percentage, so 50 gives 0.5. If it is absent the copy is fully
        // opaque.
        var pose = element.Opacity is { } o ? o / 100f : 1f;
        copy.Visible = drawn && pose > 0f && opacity > 0f;
        if (!copy.Visible) return;

        var stack = new Stack<Node>();
        stack.Push(copy);
        while (stack.Count > 0)
        {
            var node = stack.Pop();
            if (node is MeshInstance3D mesh && mesh.MaterialOverride is ShaderMaterial shader)
            {
                // Meshes without an ordinal meta keep whatever uniform they had.
                var ordinal = node.GetMeta(OrdinalMeta, -1).AsInt32();
                if (ordinal >= 0)
                    shader.SetShaderParameter(OpacityParameter,
                        opacity * pose * Beneath(ordinal, templateOrdinal, elements, resolve));
            }
            foreach (var child in node.GetChildren()) stack.Push(child);
        }
    }

    /// <summary>
    /// The product of the resolved own opacities from an element up through its parents, stopping at the template.
    /// </summary>
    private static float Beneath(int ordinal, int templateOrdinal, BgfElement[] elements,
        Engine_UiElementResolve resolve)
    {
        var beneath = 1f;
        // The walk ends at the template, which is not multiplied in, or at a negative or
        // out-of-range parent. A missing Own entry counts as 1.
        for (var index = ordinal;
            index >= 0 && index != templateOrdinal && index < elements.Length;
            index = elements[index].ParentOrdinal)
            beneath *= index < resolve.Own.Length ? resolve.Own[index] : 1f;
        return beneath;
    }

    /// Resolves a template by exact ordinal.
    private Node3D? TemplateNode(Engine_HudView view, int ordinal)
    {
        // A cached template is used only while it is alive and still in the tree.
        if (_templates.TryGetValue(ordinal, out var cached) && GodotObject.IsInstanceValid(cached) && cached.IsInsideTree())
            return cached;
        _templates.Remove(ordinal);
        foreach (var (path, node) in view.DrawnPieces())
        {
            if (!path.Contains("MiniGameBar", StringComparison.Ordinal)) continue;
            var stack = new Stack<Node>();
            stack.Push(node);
            while (stack.Count > 0)
            {
                var current = stack.Pop();
                if (current is Node3D piece)
                {
                    var count = current.GetMeta(OrdinalMeta, -1);
                    // Copies carry the same ordinal meta from duplication, so names holding "_lua"
                    // are skipped.
                    if (count.AsInt32() == ordinal && !current.Name.ToString().Contains("_lua", StringComparison.Ordinal))
                    {
                        _templates[ordinal] = piece;
                        return piece;
                    }
                }

                foreach (var child in current.GetChildren()) stack.Push(child);
            }
        }

        return null;
    }

    private void Hide(Fable3MiniGameBar.Element element)
    {
        if (_copies.TryGetValue(element, out var copy) && GodotObject.IsInstanceValid(copy)) copy.Visible = false;
    }

    private void HideAll()
    {
        foreach (var copy in _copies.Values)
        {
            if (GodotObject.IsInstanceValid(copy)) copy.Visible = false;
        }
    }

    /// <summary>Ordinal on a drawn BgfElement node.</summary>
    private static readonly StringName OrdinalMeta = "ordinal";

    /// <summary>Per-copy shader uniform for opacity.</summary>
    private static readonly StringName OpacityParameter = "opacity";
}
