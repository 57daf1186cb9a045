using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Titles.Fable2.PubGames;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable2.PubGames;

/// <summary>
/// Keycap drawing on a static scene's button prompts: a prompt shape whose character stands for a
/// button shows either its shipped drawing or, when the current bindings want one, a keycap sprite
/// sized to the shape's bounds.
/// </summary>
internal sealed class SwfScenePrompts
{
    /// <summary>
    /// The name both finds an existing keycap and keeps it out of the bounds measurement.
    /// </summary>
    public const string GlyphName = "prompt_glyph";

    /// <summary>
    /// Maps a character id to its button. An empty map makes Track and Holds do nothing.
    /// </summary>
    private readonly Dictionary<int, string> _faces;

    // The bounds of each prompt shape, measured once per character.
    private readonly Dictionary<int, Rect2> _bounds = [];

    // Every prompt shape found and the button it stands for. Entries whose node is gone are swept
    // once the list has doubled since the last sweep.
    private readonly List<(Node2D Shape, string Button)> _placed = [];
    private int _swept;
    private int _generation;

    public SwfScenePrompts(Dictionary<int, string> faces)
    {
        _faces = faces;
        // Taken at construction, so Refresh acts only after a later change.
        _generation = Engine_UiKeyGlyphs.Generation;
    }

    /// <summary>
    /// Walks a subtree for prompt shapes, skipping <paramref name="skip"/>, and draws each one found.
    /// </summary>
    public void Track(Node node, Node skip)
    {
        // The skipped node's whole subtree is left unvisited.
        if (_faces.Count == 0 || ReferenceEquals(node, skip))
            return;

        // A prompt shape's own subtree is not searched for further prompts.
        if (node is Node2D branch && branch.HasMeta(SwfSceneMeta.Character)
            && _faces.TryGetValue((int)branch.GetMeta(SwfSceneMeta.Character), out string? button))
        {
            // A sweep is due at 64 entries at least, then at twice the count the last sweep left:
            // 40 survivors means the next at 80.
            if (_placed.Count >= Math.Max(64, _swept * 2))
                Sweep();
            _placed.Add((branch, button));
            Apply(branch, button, Engine_UiKeyGlyphs.PromptShowsShipped(button));
            return;
        }

        foreach (Node child in node.GetChildren())
            Track(child, skip);
    }

    /// <summary>True while any subtree holds a shape the tracking stands for.</summary>
    public bool Holds(Node node)
    {
        if (_faces.Count == 0)
            return false;
        if (node is Node2D branch && branch.HasMeta(SwfSceneMeta.Character)
            && _faces.ContainsKey((int)branch.GetMeta(SwfSceneMeta.Character)))
        {
            return true;
        }

        foreach (Node child in node.GetChildren())
        {
            if (Holds(child))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Redraws the tracked shapes once the key glyphs have changed generation; while the generation
    /// still holds, nothing is done.
    /// </summary>
    public void Refresh()
    {
        if (_generation == Engine_UiKeyGlyphs.Generation)
            return;
        _generation = Engine_UiKeyGlyphs.Generation;
        // Freed shapes are dropped before redrawing so no stale node is touched.
        Sweep();
        foreach ((Node2D shape, string button) in _placed)
            Apply(shape, button, Engine_UiKeyGlyphs.PromptShowsShipped(button));
    }

    /// <summary>Forgets the tracked shapes.</summary>
    public void Clear()
    {
        _placed.Clear();
        // The sweep threshold goes back to its floor. Measured bounds are kept.
        _swept = 0;
    }

    // Drops the entries whose shape has been freed or is queued for deletion.
    private void Sweep()
    {
        // A node queued for deletion is still valid until it is freed, so both are checked.
        _placed.RemoveAll(placed => !GodotObject.IsInstanceValid(placed.Shape) || placed.Shape.IsQueuedForDeletion());
        _swept = _placed.Count;
    }

    private void Apply(Node2D shape, string button, bool shipped)
    {
        Sprite2D? glyph = shape.GetNodeOrNull<Sprite2D>(GlyphName);
        if (glyph is null)
        {
            // Nothing is built when the shipped drawing shows or the shape has no area. The
            // existing children keep their visibility.
            if (shipped || BoundsOf(shape) is not Rect2 box)
                return;

            ImageTexture texture = Engine_UiKeyGlyphs.KeycapFor(button);
            // The uniform scale fits the texture's width to the shorter side. A 40×24 box and a
            // 128-wide texture give 0.1875.
            float size = Math.Min(box.Size.X, box.Size.Y);
            glyph = new Sprite2D
            {
                Name = GlyphName,
                Texture = texture,
                Position = box.GetCenter(),
                Scale = Vector2.One * (size / Math.Max(1, texture.GetWidth())),
                TextureFilter = CanvasItem.TextureFilterEnum.LinearWithMipmaps,
            };
            // Takes the same material setting as the shape's first drawn child, so a tint on the
            // prompt reaches the keycap too.
            foreach (Node sibling in shape.GetChildren())
            {
                if (sibling is CanvasItem canvas)
                {
                    glyph.UseParentMaterial = canvas.UseParentMaterial;
                    break;
                }
            }

            shape.AddChild(glyph);
        }

        // The shipped drawing and the keycap are never shown together.
        foreach (Node child in shape.GetChildren())
        {
            if (child is CanvasItem canvas && canvas != glyph)
                canvas.Visible = shipped;
        }

        glyph.Visible = !shipped;
    }

    /// <summary>
    /// The box the shape's drawing covers, measured over its vector subtree in the shape's space, or
    /// null when it is empty. Measured once per character.
    /// </summary>
    private Rect2? BoundsOf(Node2D shape)
    {
        // Cached per character, so every shape of one character uses the box measured on the
        // first.
        int key = (int)shape.GetMeta(SwfSceneMeta.Character);
        if (!_bounds.TryGetValue(key, out Rect2 box))
        {
            bool any = false;
            Accumulate(shape, Transform2D.Identity, ref box, ref any);
            _bounds[key] = box;
        }

        // An empty subtree leaves a zero-size box and reads as null.
        return box.Size.X > 0 && box.Size.Y > 0 ? box : null;
    }

    private static void Accumulate(Node node, Transform2D toShape, ref Rect2 box, ref bool any)
    {
        foreach (Node child in node.GetChildren())
        {
            if (child is not Node2D branch || child.Name == GlyphName)
                continue;

            // Composed outward from the shape, so nested offsets and rotations accumulate.
            Transform2D transform = toShape * branch.Transform;
            if (child is MeshInstance2D { Mesh: { } mesh })
            {
                // Every corner of the mesh's bound, carried into the shape's space, so a rotated
                // drawing is still covered.
                Aabb aabb = mesh.GetAabb();
                Vector2 min = new(aabb.Position.X, aabb.Position.Y);
                Vector2 max = new(aabb.End.X, aabb.End.Y);
                foreach (Vector2 corner in new[] { min, new(max.X, min.Y), max, new(min.X, max.Y) })
                {
                    Vector2 point = transform * corner;
                    // The first corner starts a zero-size box, and later ones expand it.
                    box = any ? box.Expand(point) : new Rect2(point, Vector2.Zero);
                    any = true;
                }
            }

            Accumulate(branch, transform, ref box, ref any);
        }
    }
}
