using Godot;
using System;
using System.Collections.Generic;

namespace Peldelix.Ui;

/// <summary><para>
/// A panel cloned from the pattern book's authored groups, with text written onto
/// the meshes its config binds.
/// </para><para>
/// The caller holds the data and decides what to show; the panel decides which mesh
/// the words land on and, in the HUD style, fits a rounded panel around the visible
/// texts.
/// </para></summary>
public partial class Engine_UiStatedPanel : Node3D, IUiSurfaceView
{
    private Engine_UiRoundedPanel _panel;
    private Config _config;

    public Engine_UiTheme Theme { get; set; }
    /// <summary>True when every configured group came out of the pattern book.</summary>
    public bool HasShippedArt { get; private set; }
    public string LastReport { get; private set; } = string.Empty;

    private readonly Dictionary<string, Node3D> _groups = new();

    // The dim piece covers the whole window: its mesh is scaled four times in X and Y.
    public static void CoverWindow(Node3D clone, string piece)
    {
        if (piece != Engine_UiMessageBox.DimName || clone is not MeshInstance3D) return;
        // Multiplies rather than assigns, so the authored scale is kept and a second call on the
        // same clone scales it again, to 16 times.
        clone.Scale *= new Godot.Vector3(4f, 4f, 1f);
    }

    /// <summary>
    /// Resolves each bound text's group and path to the ordinal of its node in the
    /// screen. Returns null when any bound text cannot be found.
    /// </summary>
    public static Joins Resolve(Engine_UiScreen screen, Config config)
    {
        var texts = new Joins { Texts = new int[config.Texts.Length] };
        for (var i = 0; i < config.Texts.Length; i++)
        {
            // A missing group leaves node null, and Child passes null through every path part, so
            // the check below catches a missing group and a missing path alike. One unresolved
            // text fails the whole resolve.
            var node = FindByName(screen.Roots, config.Texts[i].Group);
            foreach (var part in config.Texts[i].Path.Split('/'))
            {
                node = Child(node, part);
            }

            if (node == null) return null;
            texts.Texts[i] = node.Ordinal;
        }

        return texts;
    }

    /// <summary>
    /// Clones each of the config's groups out of the pattern book. Always builds a
    /// panel; <see cref="HasShippedArt"/> reports whether every group was cloned.
    /// </summary>
    public static Engine_UiStatedPanel FromPatternBook(Engine_UiTheme book, Config config, string name)
    {
        var panel = new Engine_UiStatedPanel
        {
            Name = name,
            Visible = false,
            Theme = book,
            _config = config,
        };
        if (book == null)
        {
            panel.LastReport = "no pattern book — the panel has no art";
            return panel;
        }

        var cloned = 0;
        foreach (var group in config.Groups)
        {
            // The transform is taken from the source node, not the clone.
            var source = book.ArtSourceNode(group, 0);
            var node = book.Art(group, 0, keepAuthoredBasis: true);
            // A group absent from the book is skipped and not counted, which leaves HasShippedArt
            // false.
            if (source == null || node == null) continue;
            // Must come before CoverWindow: assigning Transform replaces the scale, so the
            // four-times cover would be lost if applied first.
            node.Transform = Engine_UiTheme.CanvasTransform(source);
            CoverWindow(node, group);
            panel.AddChild(node);
            // Keyed by group name, so a group listed twice is cloned twice but bindings reach only
            // the later clone.
            panel._groups[group] = node;
            cloned++;
        }

        // For example, 2 of 3 groups found reports "2/3 authored groups cloned" with HasShippedArt
        // false. An empty group list counts as fully shipped.
        panel.HasShippedArt = cloned == config.Groups.Length;
        panel.LastReport = cloned + "/" + config.Groups.Length + " authored groups cloned";
        if (config.HudStyle) panel.HideArtExceptTexts();
        return panel;
    }

    // In the HUD style only the meshes that carry a bound text stay visible.
    private void HideArtExceptTexts()
    {
        if (_config == null) return;
        var keep = new HashSet<MeshInstance3D>();
        foreach (var binding in _config.Texts)
        {
            if (!_groups.TryGetValue(binding.Group, out var rootNode)) continue;
            // Paths are relative to the group's clone root. A binding whose mesh is missing keeps
            // nothing.
            if (rootNode.GetNodeOrNull<MeshInstance3D>(binding.Path) is { } mesh) keep.Add(mesh);
        }

        foreach (var root in _groups.Values) HideMeshes(root, keep);
    }

    private static void HideMeshes(Node node, HashSet<MeshInstance3D> keep)
    {
        // Only meshes are hidden, not their parents. The walk goes on below a kept mesh, so a mesh
        // nested under a bound one is still hidden unless it is bound too. Nothing here shows a
        // mesh again.
        if (node is MeshInstance3D mesh && !keep.Contains(mesh)) mesh.Visible = false;
        foreach (var child in node.GetChildren()) HideMeshes(child, keep);
    }

    // Fits one rounded panel around the world bounds of the visible bound texts,
    // half a unit behind the nearest of them; hides it when there is nothing to frame.
    private void FitHudPanel()
    {
        if (_config == null) return;
        Rect2? combined = null;
        // Depth is the lowest text Z minus 0.5, never above 1.5. Texts at Z 1.2 and 0.8 give 0.3,
        // and a single text at Z 3 leaves 1.5.
        var depth = 1.5f;
        foreach (var binding in _config.Texts)
        {
            if (!_groups.TryGetValue(binding.Group, out var root)) continue;
            if (root.GetNodeOrNull<MeshInstance3D>(binding.Path) is not { Visible: true, Mesh: not null } mesh) continue;
            var bounds = mesh.GlobalTransform * mesh.Mesh.GetAabb();
            // Flat or empty bounds are skipped so they cannot widen the frame. Only the X and Y
            // extent is framed.
            if (bounds.Size.X <= 0 || bounds.Size.Y <= 0) continue;
            var rect = new Rect2(bounds.Position.X, bounds.Position.Y, bounds.Size.X, bounds.Size.Y);
            combined = combined?.Merge(rect) ?? rect;
            depth = MathF.Min(depth, mesh.GlobalPosition.Z - 0.5f);
        }

        if (combined is not { } world)
        {
            // The panel is kept for later calls, only hidden.
            if (_panel != null) _panel.Visible = false;
            return;
        }

        if (_panel == null)
        {
            _panel = new Engine_UiRoundedPanel { Name = "hud_panel" };
            AddChild(_panel);
        }

        // Corners go back into this node's space. Min and Abs keep the size positive if that
        // transform mirrors an axis.
        var toPanel = GlobalTransform.AffineInverse();
        var a = toPanel * new Godot.Vector3(world.Position.X, world.Position.Y, depth);
        var b = toPanel * new Godot.Vector3(world.End.X, world.End.Y, depth);
        var local = new Rect2(new Vector2(MathF.Min(a.X, b.X), MathF.Min(a.Y, b.Y)), new Vector2(MathF.Abs(b.X - a.X), MathF.Abs(b.Y - a.Y)));
        _panel.Fit(local, a.Z, 1);
    }

    /// <summary>
    /// Shows one text per configured slot (null keeps that slot's current text).
    /// In the HUD style the panel is then fitted around them.
    /// </summary>
    public void ShowStated(string[] texts)
    {
        if (_config == null || Theme == null || _groups.Count == 0)
        {
            LastReport = "no art — not standing in";
            return;
        }

        // Runs over the shorter of the slot list and the given texts. Slots past the end of texts
        // keep their current text.
        for (var i = 0; i < _config.Texts.Length && i < texts.Length; i++)
        {
            if (texts[i] == null || !_groups.TryGetValue(_config.Texts[i].Group, out var root)) continue;
            if (root.GetNodeOrNull<MeshInstance3D>(_config.Texts[i].Path) is not { } mesh) continue;
            // In the HUD style this colour is overwritten just below, so a binding's colour only
            // takes effect outside that style.
            if (_config.Texts[i].Colour is { } colour) mesh.SetMeta("text_colour", colour);
            // In the HUD style a path ending in "Title" takes the title size and colour,
            // any other the body's.
            if (_config.HudStyle)
            {
                // Ignores case, so a path ending in "Subtitle" takes the title style too.
                var title = _config.Texts[i].Path.EndsWith("Title", StringComparison.OrdinalIgnoreCase);
                mesh.SetMeta("text_size", title ? Engine_UiHudTextStyle.TitleSize : Engine_UiHudTextStyle.BodySize);
                mesh.SetMeta("text_colour", title ? Engine_UiHudTextStyle.TitleColour : Engine_UiHudTextStyle.BodyColour);
            }
            if (_config.Texts[i].BoxWidth is { } width)
            {
                // Only the width is replaced. The stored box height is kept, or 0 when no box was
                // set.
                var previous = mesh.HasMeta("text_box") ? (Vector2)mesh.GetMeta("text_box") : Vector2.Zero;
                mesh.SetMeta("text_box", new Vector2(width, previous.Y));
            }
            // Overwritten on each slot, so only the last written text's report remains.
            LastReport = Theme.SetMeshText(mesh, texts[i]);
        }
        Visible = true;
        // After the loop, so the frame covers every text written in this call.
        if (_config.HudStyle) FitHudPanel();
    }

    /// <summary>Depth-first search of an exact fully qualified name.</summary>
    public static UiNode FindByName(IReadOnlyList<UiNode> roots, string name)
    {
        foreach (var root in roots)
        {
            // Pre-order: a parent matches before its children and earlier roots before later ones.
            // The first match wins.
            if (root.Name == name) return root;
            var found = FindByName(root.Children, name);
            if (found != null) return found;
        }

        return null;
    }

    public static UiNode Child(UiNode node, string name)
    {
        if (node == null) return null;
        foreach (var child in node.Children)
        {
            if (child.Name == name) return child;
        }

        return null;
    }

    /// <summary>One bound text: the group it lives in, the path to its mesh, and an
    /// optional colour and box width.</summary>
    public readonly record struct TextBinding(string Group, string Path, Color? Colour = null, float? BoxWidth = null);

    /// <summary>One configured panel: where the bound texts live and which of the
    /// pattern book's groups to clone.</summary>
    public sealed class Config
    {
        public string Presentation = string.Empty;
        public string[] Groups = Array.Empty<string>();
        public TextBinding[] Texts = Array.Empty<TextBinding>();
        // Hides the art other than the bound texts, sizes texts as title or body and
        // fits a panel around them.
        public bool HudStyle;
    }

    /// <summary>The resolved panel: the node ordinals of the bound texts, in the
    /// config's order.</summary>
    public sealed class Joins
    {
        public int[] Texts = Array.Empty<int>();
    }
}
