/*
 * Builds a name-indexed catalogue of the Node3D nodes under a presentation tree and hands out
 * positioned, visible copies of them. It also lays out text through the font library into glyph
 * meshes, with inline icon quads added as child nodes. Catalogue walks the tree depth-first and
 * defers every `slide_inactive` subtree, so parked nodes sit after live ones in each name's list.
 * When a text mesh is rebuilt or given a new material, the clip rect, clip seat and opacity
 * parameters are read from the old shader material first and written onto the new one. Lookup
 * helpers find nodes by name, by dotted or slashed path, or by composed transform.
 */
using Godot;
using Peldelix.Core;
using Peldelix.Models;
using Peldelix.Text;

namespace Peldelix.Ui;

/// <summary>
/// The presentation's strings and fonts, plus a catalogue of the named art
/// nodes its screens are built from.  Art is instanced from the catalogue on
/// demand, and text meshes are painted with the theme's fonts.
/// </summary>
public sealed class Engine_UiTheme
{
    /// <summary>A text block's alignment on one axis, as the text_halign/text_valign metadata stores it.</summary>
    public enum Align { Start = 0, Center = 1, End = 2 }

    /// <summary>How a text block wraps, as the text_wrap metadata stores it: 1 wraps to the box.</summary>
    public enum WrapMode { None = 0, Glyph = 1 }

    /// <summary>
    /// Icons are told apart by the metadata key below, not by this name, so renaming an icon node
    /// does not stop it being swept.
    /// </summary>
    public const string InlineIconName = "InlineIcon";
    /// <summary>
    /// Only the key's presence counts: IsInlineIcon checks HasMeta and never reads the stored
    /// value.
    /// </summary>
    private const string InlineIconMeta = "inline_icon";
    /// <summary>
    /// These three shader parameters are carried from a text mesh's old material onto its
    /// replacement and, except opacity, onto its icons.
    /// </summary>
    private static readonly Godot.StringName ClipRectName = "clip_rect";
    private static readonly Godot.StringName ClipSeatName = "clip_seat";
    private static readonly Godot.StringName OpacityName = "opacity";
    /// <summary>
    /// May be null; Layout and KeepAuthoredText then build nothing and report failure.
    /// </summary>
    public Engine_UiFontLibrary Fonts { get; init; }

    /// <summary>
    /// When null, Resolve answers from AndroidMenuWords instead.
    /// </summary>
    public Engine_BabelDatabase Strings { get; set; }

    /// <summary>Looks up an inline icon's texture by file name.</summary>
    public System.Func<string, Godot.Texture2D> Textures { get; init; }

    /// <summary>
    /// Counts distinct names, not nodes; a name with three variants adds one.
    /// </summary>
    public int ArtCount { get { return _art.Count; } }
    /// <summary>
    /// Stays at 1280x720 until a catalogued presentation carries both canvas metas; Clear does not
    /// reset it.
    /// </summary>
    public Godot.Vector2 Canvas { get; private set; } = new Godot.Vector2(1280, 720);
    public string ArtSource { get; private set; } = string.Empty;

    /// <summary>
    /// Each name maps to its nodes in walk order, and a node's index in the list is the variant
    /// number that Art and ArtSourceNode take.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<Godot.Node3D>> _art
        = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<Godot.Node3D>>();

    /// <summary>
    /// Filled by Walk and drained at the end of Catalogue, so it is empty between calls.
    /// </summary>
    private readonly System.Collections.Generic.List<Godot.Node> _parkedRoots = new System.Collections.Generic.List<Godot.Node>();

    // ---- population -------------------------------------------------------

    public System.Collections.Generic.IReadOnlyCollection<string> ArtNames { get { return _art.Keys; } }

    /// <summary>Catalogue the named nodes under a presentation.  Screens marked
    /// `slide_inactive` are set aside and walked after everything else.</summary>
    public void Catalogue(Godot.Node presentation, string sourceName = "")
    {
        // Canvas is not reset here, so a presentation without both metas keeps the previous
        // canvas.
        _art.Clear();
        ArtSource = sourceName;
        if (presentation.HasMeta("canvas_width") && presentation.HasMeta("canvas_height"))
        {
            Canvas = new Godot.Vector2((float)presentation.GetMeta("canvas_width"), (float)presentation.GetMeta("canvas_height"));
        }
        // Nodes are added during this walk in preorder, a parent before its children.
        Walk(presentation);

        // Parked screens come last so `ArtForOrdinal`, which returns the first
        // match, prefers the live nodes.
        foreach (var parkedRoot in _parkedRoots)
        {
            // The parked flag skips the slide_inactive check, so the parked root itself and any
            // nested slide_inactive nodes are catalogued in this pass. A name found both live and
            // parked gets the live node at variant 0.
            Walk(parkedRoot, parked: true);
        }
        // Cleared so a later Catalogue does not walk these roots again.
        _parkedRoots.Clear();
    }

    public void Clear() { _art.Clear(); ArtSource = string.Empty; }

    /// <summary>
    /// Copy another theme's catalog (art variants, canvas, ArtSource) without sharing its
    /// lists. Doesn't touch strings or fonts.
    /// </summary>
    public void CopyFrom(Engine_UiTheme other)
    {
        // Without this guard, copying from itself would clear `_art` and then iterate the
        // now-empty dictionary, losing the catalogue.
        if (ReferenceEquals(this, other))
        {
            return;
        }
        _art.Clear();
        ArtSource = other.ArtSource;
        Canvas = other.Canvas;
        foreach (var (name, vars) in other._art)
        {
            // A fresh list per name keeps later edits apart, though both themes still point at the
            // same node objects.
            _art[name] = new System.Collections.Generic.List<Godot.Node3D>(vars);
        }
    }

    private void Walk(Godot.Node node, bool parked = false)
    {
        // Only an unparked walk sets a subtree aside; the subtree is skipped entirely until
        // Catalogue walks it with parked set.
        if (!parked && node is Node3D slideParked && slideParked.HasMeta("slide_inactive"))
        {
            _parkedRoots.Add(node);
            return;
        }
        // A node with `name_synthesised` is not catalogued, but its children are still walked.
        if (node is Node3D three && !three.HasMeta("name_synthesised"))
        {
            var name = three.Name.ToString();
            if (name.Length > 0)
            {
                // The first node seen under a name creates its list; later ones append as further
                // variants.
                if (!_art.TryGetValue(name, out var list)) { list = new System.Collections.Generic.List<Godot.Node3D>(); _art[name] = list; }
                list.Add(three);
            }
        }
        foreach (var child in node.GetChildren()) { Walk(child, parked); }
    }

    /// <summary>How many nodes a name has catalogued.</summary>
    public int ArtVariants(string name)
    {
        // An unknown name gives 0, the same as one with no variants.
        return _art.TryGetValue(name, out var list) ? list.Count : 0;
    }

    /// <summary>
    /// Falls back to AndroidMenuWords.ForPhone whenever the database is missing or lacks the tag.
    /// </summary>
    public string Resolve(string tag)
    {
        return Strings != null && Strings.TryGetString(tag, out var text) ? text : Peldelix.AndroidRuntime.AndroidMenuWords.ForPhone(tag);
    }

    /// <summary>Instance one catalogued art variant by explicit ordinal meta (see `ArtVariants`).</summary>
    public Godot.Node3D ArtForOrdinal(string name, int ordinal, bool keepAuthoredBasis = false)
    {
        // The ordinal is matched against each node's `ordinal` metadata, not against list
        // positions. The first match in catalogue order wins, and its copy always gets private
        // materials.
        if (!_art.TryGetValue(name, out var list))
            return null;

        for (var i = 0; i < list.Count; i++)
        {
            if (list[i].HasMeta("ordinal") && (int)list[i].GetMeta("ordinal") == ordinal)
                return Art(name, i, keepAuthoredBasis, ownMaterials: true);
        }

        return null;
    }

    /// <summary>Instance one catalogued art variant, centred at the origin.
    /// `ownMaterials` gives the copy private copies of its materials.</summary>
    public Godot.Node3D Art(string name, int variant = 0, bool keepAuthoredBasis = false, bool ownMaterials = true)
    {
        if (!_art.TryGetValue(name, out var list))
            return null;

        // Any variant outside 0..Count-1 yields null rather than throwing.
        if (variant < 0 || variant >= list.Count)
            return null;

        // Android clones without Node.Duplicate; desktop keeps the engine's
        // full duplicate.
        var copy = Peldelix.Core.Engine_Platform.IsAndroid
            ? Engine_UiArtClone.Clone(list[variant])
            : (Godot.Node3D)list[variant].Duplicate();
        // The authored rotation and scale basis is kept, but the copy is still moved to the
        // origin.
        if (keepAuthoredBasis)
        {
            copy.Transform = new Godot.Transform3D(list[variant].Transform.Basis, Godot.Vector3.Zero);
        }
        else
        {
            copy.Position = Godot.Vector3.Zero;
            copy.Rotation = Godot.Vector3.Zero;
            copy.Scale = Godot.Vector3.One;
        }
        // Forced visible, because the catalogued source may be hidden.
        copy.Visible = true;
        if (ownMaterials)
            OwnMaterials(copy);
        return copy;
    }

    /// <summary>Give a node's materials a private copy, recursively.</summary>
    public static void OwnMaterials(Godot.Node node)
    {
        // Only ShaderMaterial overrides are copied. Materials already marked owned are skipped, so
        // repeated calls do not keep replacing them.
        if (node is Godot.MeshInstance3D surface && surface.MaterialOverride is Godot.ShaderMaterial s
            && !Engine_UiSceneBuilder.IsOwnedMaterial(surface, s))
        {
            var owned = Engine_MaterialCopy.Shallow(s);
            surface.MaterialOverride = owned;
            Engine_UiSceneBuilder.MarkOwnedMaterial(surface, owned);
        }
        foreach (var child in node.GetChildren())
            OwnMaterials(child);
    }

    /// <summary>Rebuild the text of a named mesh under `root` in place.</summary>
    public string SetMeshText(Godot.Node3D root, string name, string display)
    {
        // FindByName returns the first preorder match, root included; a match that is not a
        // MeshInstance3D reads as not found. The returned string is a status message, not the
        // text.
        if (root is null || FindByName(root, name) is not Godot.MeshInstance3D node)
            return $"'{name}' NOT FOUND";
        return SetMeshText(node, display);
    }

    /// <summary>Keep a text mesh's authored glyphs and only give it a fresh text material.
    /// False when the text is empty, holds markup or inline icons, or no font fits.</summary>
    public bool KeepAuthoredText(Godot.MeshInstance3D node, string display)
    {
        // A `<` anywhere is treated as markup, which the authored glyphs cannot show.
        if (node.Mesh is null || display.Length == 0 || display.IndexOf('<') >= 0)
        {
            return false;
        }
        // Existing inline icons mean the authored layout depends on icons, so the caller must
        // rebuild instead.
        foreach (Godot.Node child in node.GetChildren())
        {
            if (IsInlineIcon(child))
            {
                return false;
            }
        }
        // Falls back to 18 when the node carries no `text_size`, the same default SetMeshText
        // uses.
        int pointSize = node.HasMeta("text_size") ? (int)node.GetMeta("text_size") : 18;
        (UiFont Font, float Scale)? binding = Fonts?.For(pointSize);
        if (binding is null)
        {
            return false;
        }
        Godot.Color colour = node.HasMeta("text_colour") ? (Godot.Color)node.GetMeta("text_colour") : Godot.Colors.White;
        // Colour alpha is dropped; visibility stays with the carried-over opacity parameter.
        Godot.Color tint = new Godot.Color(colour.R, colour.G, colour.B, 1f);
        // The parameters must be read before MaterialOverride is replaced, because the old
        // material is unreachable afterwards.
        Godot.Variant? clip = null, opacity = null, seat = null;
        if (node.MaterialOverride is Godot.ShaderMaterial oldText)
        {
            clip = oldText.GetShaderParameter(ClipRectName);
            opacity = oldText.GetShaderParameter(OpacityName);
            seat = oldText.GetShaderParameter(ClipSeatName);
        }
        // Only the material changes; node.Mesh, the authored glyphs, is left as it is.
        node.MaterialOverride = Engine_UiSceneBuilder.TextMaterial(tint, binding.Value.Font.Atlas);
        if (node.MaterialOverride is Godot.ShaderMaterial text)
        {
            Engine_UiSceneBuilder.MarkOwnedMaterial(node, text);
            // Only non-Nil values are written, so the new material keeps its own defaults for
            // parameters the old one did not report.
            if (clip is Godot.Variant rect && rect.VariantType != Godot.Variant.Type.Nil)
            {
                text.SetShaderParameter(ClipRectName, rect);
            }
            if (opacity is Godot.Variant op && op.VariantType != Godot.Variant.Type.Nil)
            {
                text.SetShaderParameter(OpacityName, op);
            }
            if (seat is Godot.Variant at && at.VariantType != Godot.Variant.Type.Nil)
            {
                text.SetShaderParameter(ClipSeatName, at);
            }
        }
        return true;
    }

    /// <summary>
    /// Each layout setting comes from node metadata, with these defaults: size 18, start
    /// horizontal, centred vertical, no wrap, zero box, white, no truncation, style 3.
    /// </summary>
    public string SetMeshText(Godot.MeshInstance3D node, string display)
    {
        int pointSize = node.HasMeta("text_size") ? (int)node.GetMeta("text_size") : 18;
        int horizontal = node.HasMeta("text_halign") ? (int)node.GetMeta("text_halign") : 0;
        int vertical = node.HasMeta("text_valign") ? (int)node.GetMeta("text_valign") : 1;
        int wrap = node.HasMeta("text_wrap") ? (int)node.GetMeta("text_wrap") : 0;
        var box = node.HasMeta("text_box") ? (Godot.Vector2)node.GetMeta("text_box") : Godot.Vector2.Zero;
        var colour = node.HasMeta("text_colour") ? (Godot.Color)node.GetMeta("text_colour") : Godot.Colors.White;
        int truncate = node.HasMeta("text_truncate") ? (int)node.GetMeta("text_truncate") : 0;
        int style = node.HasMeta("text_style") ? (int)node.GetMeta("text_style") : 3;
        // The text tint is opaque; opacity travels in the material's own parameter.
        var tint = new Godot.Color(colour.R, colour.G, colour.B, 1f);
        // Old icons are removed first so that repeated calls do not pile up icon children.
        foreach (var child in node.GetChildren())
        {
            if (IsInlineIcon(child))
            {
                node.RemoveChild(child);
                child.QueueFree();
            }
        }

        Godot.Variant? oldClip = null, oldOpacity = null, oldSeat = null;
        if (node.MaterialOverride is Godot.ShaderMaterial oldText)
        {
            oldClip = oldText.GetShaderParameter(ClipRectName);
            oldOpacity = oldText.GetShaderParameter(OpacityName);
            oldSeat = oldText.GetShaderParameter(ClipSeatName);
        }
        // The icons take over the old opacity, but only when it is a float: for example, an old
        // opacity of 0 gives icons alpha 0, and they start on layer 0, unseen.
        float keepAlpha = oldOpacity is Godot.Variant ao && ao.VariantType == Godot.Variant.Type.Float
            ? ao.AsSingle()
            : 1f;

        // Layout returns a null mesh with no icons when the text is empty or Fonts is null or has
        // no font for this size.
        var built = Layout(display, pointSize, tint, horizontal, vertical,
            box.X, box.Y, wrap, out var atlas, truncate, style);
        var mesh = built.Mesh;
        foreach (var icon in built.Icons)
        {
            // Icon textures are looked up as the tag's texture name plus `.tex`; an icon whose
            // texture is not found is skipped silently.
            var iconTex = this.Textures?.Invoke(icon.Tag.Texture + ".tex");
            if (iconTex is null)
            {
                continue;
            }
            var shader = IconMaterial(iconTex, keepAlpha);
            // Icons get the clip rect and seat here, while their opacity is given through
            // IconMaterial above.
            if (oldClip is Godot.Variant iclip && iclip.VariantType != Godot.Variant.Type.Nil)
            {
                shader.SetShaderParameter(ClipRectName, iclip);
            }
            if (oldSeat is Godot.Variant iseat && iseat.VariantType != Godot.Variant.Type.Nil)
            {
                shader.SetShaderParameter(ClipSeatName, iseat);
            }
            var iconNode = MarkInlineIcon(new Godot.MeshInstance3D
            {
                Mesh = IconQuad(icon.Size),
                Position = new Godot.Vector3(icon.TopLeft.X, icon.TopLeft.Y, 0f),
                MaterialOverride = shader,
                Layers = keepAlpha > 0.001f ? 1u : 0u,
            });
            Engine_UiSceneBuilder.MarkOwnedMaterial(iconNode, shader);
            node.AddChild(iconNode);
        }
        node.Mesh = mesh;
        // With no glyphs the material is cleared too, and the clone binding is told so.
        node.MaterialOverride = mesh is null ? null : Engine_UiSceneBuilder.TextMaterial(tint, atlas);
        if (mesh is null)
        {
            Engine_UiCloneBinding.NoteMaterialCleared();
        }
        if (node.MaterialOverride is Godot.ShaderMaterial text)
        {
            Engine_UiSceneBuilder.MarkOwnedMaterial(node, text);
            if (oldClip is Godot.Variant rect && rect.VariantType != Godot.Variant.Type.Nil)
            {
                text.SetShaderParameter(ClipRectName, rect);
            }
            if (oldOpacity is Godot.Variant op && op.VariantType != Godot.Variant.Type.Nil)
            {
                text.SetShaderParameter(OpacityName, op);
            }
            if (oldSeat is Godot.Variant seat && seat.VariantType != Godot.Variant.Type.Nil)
            {
                text.SetShaderParameter(ClipSeatName, seat);
            }
        }
        // Reports "no glyphs" when the mesh is null, even if icons were added.
        return mesh is null ? $"'{node.Name}' has no glyphs" : $"'{node.Name}' set ({display.Length} chars)";
    }

    /// <summary>A node's local transform composed with the transforms of every
    /// Node3D ancestor above it.</summary>
    public static Godot.Transform3D CanvasTransform(Godot.Node3D node)
    {
        // Ancestors are multiplied on from the left, nearest first, and the climb stops at the
        // first non-Node3D parent. For example, an unrotated, unscaled child at (1,0,0) under a
        // parent at (10,0,0) gives (11,0,0).
        var transform = node.Transform;
        var parent = node.GetParent();
        while (parent is Godot.Node3D three)
        {
            transform = three.Transform * transform;
            parent = parent.GetParent();
        }
        return transform;
    }

    /// <summary>The catalogued source node for a name, by variant: the same
    /// numbering Art takes.</summary>
    public Godot.Node3D ArtSourceNode(string name, int variant = 0)
    {
        // Same bounds as Art: unknown names and out-of-range variants give null.
        return _art.TryGetValue(name, out var list) && variant >= 0 && variant < list.Count
            ? list[variant] : null;
    }

    /// <summary>Every catalogued source for a name, in catalogue order — all
    /// of its variants.</summary>
    public System.Collections.Generic.IReadOnlyList<Godot.Node3D> ArtSourceNodes(string name)
    {
        // Returns the catalogue's own list, not a copy; an unknown name gives an empty array.
        return _art.TryGetValue(name, out var list) ? list : System.Array.Empty<Godot.Node3D>();
    }

    /// <summary>
    /// The label is returned even when Paint built nothing, in which case it has no mesh.
    /// </summary>
    public Godot.MeshInstance3D Label(string display, int pointSize, Godot.Color colour,
        int horizontalAlign = 0, int verticalAlign = 1, float boxWidth = 0f, float boxHeight = 0f, int wrapMode = 0)
    {
        var label = new Godot.MeshInstance3D { Name = "Label" };
        Paint(label, display, pointSize, colour, horizontalAlign, verticalAlign, boxWidth, boxHeight, wrapMode);
        return label;
    }

    /// <summary>As the int form, with the alignments and wrap named.</summary>
    public bool Paint(Godot.MeshInstance3D label, string display, int pointSize, Godot.Color colour,
        Align horizontalAlign, Align verticalAlign, float boxWidth, float boxHeight, WrapMode wrapMode)
        => Paint(label, display, pointSize, colour, (int)horizontalAlign, (int)verticalAlign, boxWidth, boxHeight, (int)wrapMode);

    /// <summary>Rewrite a label node's text in place, inline icons included.
    /// Returns false when neither glyphs nor icons were built.</summary>
    public bool Paint(Godot.MeshInstance3D label, string display, int pointSize, Godot.Color colour,
        int horizontalAlign = 0, int verticalAlign = 1, float boxWidth = 0f, float boxHeight = 0f, int wrapMode = 0)
    {
        // Old icons are swept before the rebuild, just as in SetMeshText.
        foreach (var child in label.GetChildren())
        {
            if (IsInlineIcon(child))
            {
                label.RemoveChild(child);
                child.QueueFree();
            }
        }
        // Truncation and style come from the label's metadata, while every other setting comes
        // from the arguments.
        int truncate = label.HasMeta("text_truncate") ? (int)label.GetMeta("text_truncate") : 0;
        int style = label.HasMeta("text_style") ? (int)label.GetMeta("text_style") : 3;
        var built = Layout(display, pointSize, colour, horizontalAlign, verticalAlign,
            boxWidth, boxHeight, wrapMode, out var atlas, truncate, style);
        label.Mesh = built.Mesh;
        // Unlike SetMeshText, the material is tinted with the caller's colour including its alpha,
        // and no old clip or opacity parameters are carried over.
        label.MaterialOverride = built.Mesh is null ? null : Engine_UiSceneBuilder.TextMaterial(colour, atlas);
        if (label.MaterialOverride is Godot.ShaderMaterial text)
        {
            Engine_UiSceneBuilder.MarkOwnedMaterial(label, text);
        }
        foreach (var icon in built.Icons)
        {
            var iconTex = this.Textures?.Invoke(icon.Tag.Texture + ".tex");
            if (iconTex is null) continue;
            // Here the icons' opacity is the colour's alpha, so a transparent label also gets
            // hidden icons.
            var shader = IconMaterial(iconTex, colour.A);
            var iconNode = MarkInlineIcon(new Godot.MeshInstance3D
            {
                Mesh = IconQuad(icon.Size),
                Position = new Godot.Vector3(icon.TopLeft.X, icon.TopLeft.Y, 0f),
                MaterialOverride = shader,
                Layers = colour.A > 0.001f ? 1u : 0u,
            });
            Engine_UiSceneBuilder.MarkOwnedMaterial(iconNode, shader);
            label.AddChild(iconNode);
        }
        return built.Mesh is not null || built.Icons.Count > 0;
    }

    public static bool IsInlineIcon(Godot.Node node) =>
        node.HasMeta(InlineIconMeta);

    public static Godot.MeshInstance3D MarkInlineIcon(Godot.MeshInstance3D icon)
    {
        icon.Name = InlineIconName;
        icon.SetMeta(InlineIconMeta, true);
        return icon;
    }

    /// <summary>A flat, unshaded, alpha-blended quad in the selection band colour,
    /// drawn without depth test or shadows.</summary>
    public static Godot.MeshInstance3D SelectionBand(Godot.Vector2 size)
    {
        var node = new Godot.MeshInstance3D { Name = "SelectionBand" };
        node.Mesh = new Godot.QuadMesh { Size = size };
        node.MaterialOverride = new Godot.StandardMaterial3D
        {
            AlbedoColor = SelectionBandColour,
            ShadingMode = Godot.BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = Godot.BaseMaterial3D.TransparencyEnum.Alpha,
            CullMode = Godot.BaseMaterial3D.CullModeEnum.Disabled,
            NoDepthTest = true,
        };
        node.CastShadow = Godot.GeometryInstance3D.ShadowCastingSetting.Off;
        return node;
    }

    public static readonly Godot.Color SelectionBandColour = new Godot.Color(0.8f, 0.52f, 0.16f, 0.34f);

    public static Godot.ShaderMaterial IconMaterial(Godot.Texture2D art, float alpha) =>
        Engine_UiSceneBuilder.IconMaterial(art, alpha);

    /// <summary>Set an inline icon's opacity.  At zero alpha the icon leaves its
    /// render layer and its material is left untouched.</summary>
    public static bool SetIconOpacity(Godot.Node node, float alpha)
    {
        if (node is not Godot.MeshInstance3D icon || !IsInlineIcon(icon) || icon.MaterialOverride is not Godot.ShaderMaterial)
            return false;
        // Layers is written only when it changes.
        uint want = alpha > 0.001f ? 1u : 0u;
        if (icon.Layers != want)
            icon.Layers = want;
        // At zero alpha the material is left alone, so EnsureOwnedMaterial runs only once the icon
        // is shown again, before its opacity is written.
        if (alpha > 0.001f)
        {
            var shader = Engine_UiSceneBuilder.EnsureOwnedMaterial(icon);
            shader?.SetShaderParameter(OpacityName, alpha);
        }
        return true;
    }

    public static void FadeInlineIcons(Godot.Node label, float alpha)
    {
        // Only direct children are visited; children that are not icons make SetIconOpacity return
        // false and stay unchanged.
        for (int i = 0, n = label.GetChildCount(); i < n; i++)
        {
            SetIconOpacity(label.GetChild(i), alpha);
        }
    }

    /// <summary>A one-quad icon mesh whose UVs span the whole texture.</summary>
    public static Godot.ArrayMesh IconQuad(Godot.Vector2 size)
    {
        // The quad's top-left corner sits at the origin and it extends right along +X and down
        // along -Y, matching icon placement by TopLeft.
        var mesh = new Godot.ArrayMesh();
        var arrays = new Godot.Collections.Array();
        // Sized to ArrayType.Max so that every slot exists; slots never filled stay null.
        arrays.Resize((int)Godot.Mesh.ArrayType.Max);
        arrays[(int)Godot.Mesh.ArrayType.Vertex] = new[]
        {
            new Godot.Vector3(0, 0, 0), new Godot.Vector3(0, -size.Y, 0),
            new Godot.Vector3(size.X, -size.Y, 0), new Godot.Vector3(size.X, 0, 0),
        };
        arrays[(int)Godot.Mesh.ArrayType.TexUV] = new[]
        {
            new Godot.Vector2(0, 0), new Godot.Vector2(0, 1), new Godot.Vector2(1, 1), new Godot.Vector2(1, 0),
        };
        // Vector3.Back is +Z, so the normals face out of the quad toward +Z.
        arrays[(int)Godot.Mesh.ArrayType.Normal] = new[]
        {
            Godot.Vector3.Back, Godot.Vector3.Back, Godot.Vector3.Back, Godot.Vector3.Back,
        };
        // Two triangles, 0-1-2 and 0-2-3, cover the quad; UV (0,0) is the top-left vertex.
        arrays[(int)Godot.Mesh.ArrayType.Index] = new[] { 0, 1, 2, 0, 2, 3 };
        Peldelix.Core.Engine_ArrayMeshes.AddSurface(mesh, Godot.Mesh.PrimitiveType.Triangles, arrays);
        return mesh;
    }

    /// <summary>
    /// Any inline icons from the layout are discarded; both results are null when no glyph mesh was
    /// built.
    /// </summary>
    public (ArrayMesh Mesh, Godot.Texture2D Atlas) Glyphs(string display, int pointSize, Godot.Color colour,
        int horizontalAlign = 0, int verticalAlign = 1, float boxWidth = 0f, float boxHeight = 0f,
        int wrapMode = 0)
    {
        var built = Layout(display, pointSize, colour, horizontalAlign, verticalAlign,
            boxWidth, boxHeight, wrapMode, out var atlas);
        if (built.Mesh is not null)
        {
            return (built.Mesh, atlas);
        }
        return ((Godot.ArrayMesh)null, (Godot.Texture2D)null);
    }

    /// <summary>
    /// Only R, G and B go into the layout; alpha is applied by the caller's material. Truncate and
    /// style default to 0 and 3 for callers with no metadata.
    /// </summary>
    private Engine_UiTextMesh.Built Layout(string display, int pointSize, Godot.Color colour,
        int horizontalAlign, int verticalAlign, float boxWidth, float boxHeight, int wrapMode,
        out Godot.Texture2D atlas, int truncate = 0, int style = 3)
    {
        atlas = null;
        // The property pattern both null-checks the nullable tuple from For and unwraps it.
        if (display.Length == 0 || Fonts?.For(pointSize) is not { } binding)
        {
            // An empty result: null mesh, 0 and no icon placements.
            return new Engine_UiTextMesh.Built(null, 0, System.Array.Empty<Engine_UiTextMesh.IconPlacement>());
        }
        var (font, scale) = binding;
        atlas = font.Atlas;
        return Engine_UiTextMesh.Build(
            new UiText
            {
                Display = display,
                Size = pointSize,
                HorzAlign = horizontalAlign,
                VertAlign = verticalAlign,
                WrapMode = wrapMode,
                BoxWidth = boxWidth,
                BoxHeight = boxHeight,
                Truncate = truncate,
                Style = style,
                R = colour.R, G = colour.G, B = colour.B,
            },
            font.Font, scale, Fonts?.Contract);
    }

    /// <summary>Retint an existing label node without rebuilding its mesh.</summary>
    public static void Retint(Godot.MeshInstance3D label, Godot.Color colour) =>
        Engine_UiSceneBuilder.SetTextColour(label, colour);

    /// <summary>
    /// Preorder depth-first search: the root is checked first, then each child subtree in order,
    /// and the first match wins.
    /// </summary>
    public static Godot.Node FindByName(Godot.Node root, string name)
    {
        if (root.Name == name)
        {
            return root;
        }
        for (int index = 0, n = root.GetChildCount(); index < n; index++)
        {
            var found = FindByName(root.GetChild(index), name);
            if (found is not null)
            {
                return found;
            }
        }
        return null;
    }

    /// <summary>
    /// Splits on both `.` and `/`, so "Menu.Title/Icon" gives Menu, Title, Icon. The first part is
    /// searched anywhere under root, and each later part only among the current node's direct
    /// children.
    /// </summary>
    public static Godot.Node3D FindByPath(Godot.Node root, string path)
    {
        var parts = path.Split('.', '/');
        if (parts.Length == 0 || FindByName(root, parts[0]) is not Godot.Node3D node)
        {
            return null;
        }
        for (int index = 1; index < parts.Length; index++)
        {
            Godot.Node match = null;
            foreach (Godot.Node child in node.GetChildren())
            {
                if (child.Name == parts[index])
                {
                    match = child;
                    break;
                }
            }
            // A missing segment, or one that is not a Node3D, ends the whole lookup with null.
            if (match is not Godot.Node3D three)
            {
                return null;
            }
            node = three;
        }
        return node;
    }

    public string Describe()
    {
        // Fonts shows MISSING when the library is null as well as when it is empty.
        return $"[ui-theme] art={ArtCount} names from '{(ArtSource.Length == 0 ? "nothing" : ArtSource)}'  "
            + $"canvas={Canvas.X:F0}x{Canvas.Y:F0}  "
            + $"fonts={(Fonts?.IsEmpty != false ? "MISSING" : Fonts.Directory)}  "
            + $"strings={(Strings is null ? "MISSING" : "loaded")}";
    }
}
