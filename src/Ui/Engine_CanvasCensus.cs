using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Peldelix.Ui;

/// <summary>
/// Developer: a census of what the screen's render graph costs.
///
/// The cost of a 2D scene is not its item count, it is its pass structure:
/// each pass re-reads and re-writes the whole target, and every `SCREEN_TEXTURE`
/// read (a shader's, a BackBufferCopy's, a <c>CanvasGroup</c>'s) copies the target
/// once more. At 4K a screen-sized RGBA pass is a 33 MB round-trip.
///
/// The model counts the full-screen passes and the screen-texture reads, not the items.
/// A pass exists for every CanvasLayer that has a visible item in it and for whichever
/// node draws into the viewport outside every layer.
/// </summary>
public static class Engine_CanvasCensus
{
    // Round numbers, not a measurement: the shape of the cost is the useful output.
    private const double BytesPerMs = 21.0e6;
    private const int ItemsListed = 12;

    private sealed class Item
    {
        public required string Path;
        public required string Type;
        public double? Area; // px^2 on screen
        public double? Cover; // 0..1
        public string? Material; // shader path or material class
        public bool ScreenTexture; // reads SCREEN_TEXTURE / BackBufferCopy / CanvasGroup
        public Dictionary<string, object?>? Notes;
    }

    /// <summary>
    /// The whole canvas census, one entry per viewport in render order.
    /// </summary>
    public static Dictionary<string, object?> Describe(SceneTree tree)
    {
        var root = tree.Root;
        var rootSize = root.Size;

        // Every viewport found gets a list here, even an empty one, because DescribeViewport reads
        // into[viewport] for each entry in order.
        var into = new Dictionary<Viewport, List<CanvasLayer>>();
        // Root is always first. Every other viewport is appended the first time a layer or loose
        // item targets it.
        var order = new List<Viewport> { root }; // the order the engine renders them in
        into[root] = [];

        // Layers are grouped by the viewport they draw into, which is not always the one they sit
        // under.
        foreach (var node in root.FindChildren("*", "CanvasLayer", true, false))
        {
            if (node is not CanvasLayer layer || !layer.IsInsideTree()) continue;
            var target = Into(layer);
            if (target == null) continue;
            // The first layer seen for a target fixes that target's place in the report order.
            if (!into.TryGetValue(target, out var list))
            {
                into[target] = list = [];
                order.Add(target);
            }
            list.Add(layer);
        }

        // Items that draw into a viewport outside every CanvasLayer: the viewport
        // itself is one pass no matter what is in it.
        var loose = new Dictionary<Viewport, List<CanvasItem>>();
        foreach (var node in root.FindChildren("*", "CanvasItem", true, false))
        {
            // Only top-level items are taken: Collect walks their children, so a nested item
            // listed here would be counted twice.
            if (node is not CanvasItem item || item.GetParent() is CanvasItem ||
                !item.IsInsideTree() || item.GetCanvasLayerNode() != null) continue;
            var target = item.GetViewport();
            if (target == null) continue;
            if (!loose.TryGetValue(target, out var list))
            {
                loose[target] = list = [];
                // A viewport with loose items but no layers still needs an entry, or it would be
                // left out of the report.
                if (!into.ContainsKey(target))
                {
                    into[target] = [];
                    order.Add(target);
                }
            }
            list.Add(item);
        }

        var viewports = new List<object?>();
        foreach (var viewport in order)
            viewports.Add(DescribeViewport(viewport, root, into[viewport], loose.GetValueOrDefault(viewport)));

        return new Dictionary<string, object?>
        {
            ["physicalSize"] = new { rootSize.X, rootSize.Y },
            ["logicalSize"] = new { root.GetVisibleRect().Size.X, root.GetVisibleRect().Size.Y },
            // The CanvasLean pass: which layer donates its items and who absorbs them,
            // and whether it ran.
            ["canvasLean"] = new Dictionary<string, object?>
            {
                ["enabled"] = Engine_CanvasLean.Enabled,
                ["sharedFrom"] = Engine_CanvasLean.SharedFrom,
                ["sharedInto"] = Engine_CanvasLean.SharedInto,
                ["blocker"] = Engine_CanvasLean.Blocker,
            },
            ["model"] = "each layer with a visible item: one pass, load+store of the whole target; +1 copy per screen-texture read; ms at 21 GB/s",
            ["viewports"] = viewports,
        };
    }

    /// <summary>
    /// A custom viewport that has been freed falls back to the layer's own viewport.
    /// </summary>
    private static Viewport? Into(CanvasLayer layer)
        => layer.CustomViewport is Viewport v && GodotObject.IsInstanceValid(v) ? v : layer.GetViewport();

    /// <summary>
    /// Viewport types other than Window and SubViewport report a zero size, so their items get a
    /// cover of 0.
    /// </summary>
    private static Vector2I TargetSize(Viewport viewport) => viewport switch
    {
        Window w => w.Size,
        SubViewport sv => sv.Size,
        _ => Vector2I.Zero,
    };

    private static Dictionary<string, object?> DescribeViewport(
        Viewport viewport,
        Window root,
        List<CanvasLayer> layers,
        List<CanvasItem>? loose)
    {
        var target = TargetSize(viewport);

        // Developer: the render target's bytes per pixel: 8 with HDR 2D, otherwise 4.
        int bytesPerPixel = viewport.UseHdr2D ? 8 : 4;
        long passBytes = Engine_CanvasLean.PassBytes(target.X, target.Y, bytesPerPixel);

        var visible = new List<Dictionary<string, object?>>();
        var empty = new List<string>();
        int passes = 0, copies = 0;
        long textureBytes = 0;

        // A shared layer is listed but adds no pass. A layer that reads the screen adds exactly
        // one copy, however many of its items read it.
        void Add(Dictionary<string, object?> entry, bool pass, bool copy, long reads)
        {
            if (pass) passes++;
            if (copy) copies++;
            textureBytes += reads;
            visible.Add(entry);
        }

        if (loose is { Count: > 0 })
        {
            var collected = new List<Item>();
            foreach (var item in loose)
                if (item.Visible) Collect(item, viewport, target, item.GetParent(), collected);
            if (collected.Count > 0)
            {
                // The viewport's own canvas is always one pass. It is listed under layer index 0
                // with no path.
                var (entry, reads, readBytes) = Entry("(viewport canvas)", null, 0, collected, pass: true);
                Add(entry, true, reads, readBytes);
            }
        }

        // Ascending Layer order matches the order the engine draws the layers in.
        foreach (var layer in layers.OrderBy(l => l.Layer))
        {
            var collected = new List<Item>();
            if (layer.Visible) CollectChildren(layer, viewport, target, layer, collected);
            // Hidden layers and layers with no visible items cost nothing and are only named.
            if (collected.Count == 0) { empty.Add($"{layer.Name}@{layer.Layer}" + (layer.Visible ? "" : " (hidden)")); continue; }
            // The layer CanvasLean shares from is drawn as part of another, so it costs no pass of its own.
            bool shared = viewport == root && Engine_CanvasLean.SharedFrom is { } from
                && layer.Name == from;
            var (entry, reads, readBytes) = Entry(layer.Name, layer.GetPath(), layer.Layer, collected, pass: !shared);
            if (shared) entry["sharedInto"] = Engine_CanvasLean.SharedInto;
            if (layer.Transform != Transform2D.Identity) entry["transformed"] = true;
            if (layer.FollowViewportEnabled) entry["followViewport"] = true;
            Add(entry, !shared, reads, readBytes);
        }

        // For example, 2 passes and 1 copy at P bytes per pass, plus 4 MB of SubViewport textures,
        // give 3P + 4 MB. Then 63 MB / 21e6 gives 3 ms.
        long estimatedBytes = (passes + copies) * passBytes + textureBytes;
        var result = new Dictionary<string, object?>
        {
            ["viewport"] = viewport == root ? "root" : viewport.GetPath().ToString(),
            ["size"] = new { target.X, target.Y },
            ["bytesPerPixel"] = bytesPerPixel,
            ["passes"] = passes,
            ["screenCopies"] = copies,
            ["estimatedMb"] = Math.Round(estimatedBytes / 1e6, 1),
            ["estimatedMs"] = Math.Round(estimatedBytes / BytesPerMs, 2),
            ["layers"] = visible,
            ["empty"] = empty,
        };
        if (viewport is SubViewport sub) result["updateMode"] = sub.RenderTargetUpdateMode.ToString();
        return result;
    }

    /// <summary>
    /// Returns the entry, whether any item reads the screen, and the summed SubViewport texture
    /// bytes.
    /// </summary>
    private static (Dictionary<string, object?>, bool ScreenTexture, long TextureBytes) Entry(
        string name, NodePath? path, int index, List<Item> items, bool pass)
    {
        bool screenTexture = items.Any(i => i.ScreenTexture);
        long textureBytes = 0;
        foreach (var item in items)
            if (item.Notes is { } notes && notes.TryGetValue("textureBytes", out var bytes) && bytes is long n)
                textureBytes += n;

        // Largest first, items of unknown area ahead of all; the cap drops the smallest.
        var shown = items.OrderByDescending(i => i.Area ?? double.MaxValue).Take(ItemsListed).Select(i =>
        {
            var d = new Dictionary<string, object?> { ["path"] = i.Path, ["type"] = i.Type };
            if (i.Area is { } a) d["areaPx"] = Math.Round(a);
            if (i.Cover is { } c) d["cover"] = Math.Round(c, 3);
            if (i.Material != null) d["material"] = i.Material;
            if (i.ScreenTexture) d["screenTexture"] = true;
            if (i.Notes != null) foreach (var (k, v) in i.Notes) d[k] = v;
            return d;
        }).ToList();

        var entry = new Dictionary<string, object?>
        {
            ["name"] = name,
            ["layer"] = index,
            ["visibleItems"] = items.Count,
            // Items that cover at least 90% of the target.
            ["fullScreenItems"] = items.Count(i => i.Cover is >= 0.9),
            ["areaPx"] = Math.Round(items.Sum(i => i.Area ?? 0)),
            ["withMaterial"] = items.Count(i => i.Material != null),
            ["pass"] = pass,
            ["items"] = shown,
        };
        if (path != null) entry["path"] = path.ToString();
        if (screenTexture) entry["screenTexture"] = true;
        return (entry, screenTexture, textureBytes);
    }

    private static void CollectChildren(Node node, Viewport viewport, Vector2I size, Node relativeTo, List<Item> into)
    {
        for (int i = 0, count = node.GetChildCount(); i < count; i++)
        {
            var child = node.GetChild(i);
            // Non-canvas nodes are walked through, because their canvas descendants still draw
            // here. Viewport and CanvasLayer children start a canvas of their own and are skipped.
            if (child is not CanvasItem item) { if (child is Viewport or CanvasLayer || child == null) continue; CollectChildren(child, viewport, size, relativeTo, into); continue; }
            // A hidden item hides its whole subtree, so it is not descended into.
            if (!item.Visible) continue;
            Collect(item, viewport, size, relativeTo, into);
        }
    }

    private static void Collect(CanvasItem item, Viewport viewport, Vector2I size, Node relativeTo, List<Item> into)
    {
        var entry = new Item
        {
            Path = relativeTo.IsAncestorOf(item) ? relativeTo.GetPathTo(item).ToString() : item.Name.ToString(),
            Type = item.GetClass(),
        };

        // The whole projection, including the viewport's final transform.
        var t = viewport.GetFinalTransform() * item.GetGlobalTransformWithCanvas();

        if (item is Control control)
        {
            var px = control.Size;
            // The determinant is the transform's area scale. A 100×50 control at scale 2 has a
            // determinant of 4, giving 20000 px². Abs keeps mirrored items positive.
            entry.Area = Math.Abs(t.Determinant()) * px.X * px.Y;
            // Transforming a Rect2 yields its axis-aligned bounds, so a rotated item's cover
            // counts its bounding box.
            var rect = t * new Rect2(Vector2.Zero, px);
            var screen = new Rect2(Vector2.Zero, size);
            double total = (double)size.X * size.Y;
            // The total > 0 check avoids dividing by a zero-sized target. A 960×1080 rect on a
            // 1920×1080 target gives 0.5.
            entry.Cover = total > 0 && rect.Intersects(screen)
                ? rect.Intersection(screen).Area / total
                : 0;
        }

        switch (item.Material)
        {
            case ShaderMaterial sm:
                // With no shader, the code is empty and no screen read is found.
                string code = sm.Shader?.Code ?? string.Empty;
                // A shader with no resource path is reported by its material class.
                entry.Material = sm.Shader?.ResourcePath is { Length: > 0 } p ? p : "ShaderMaterial";
                // Either name appearing anywhere in the source counts as a screen read.
                entry.ScreenTexture = code.Contains("hint_screen_texture", StringComparison.Ordinal)
                                      || code.Contains("SCREEN_TEXTURE", StringComparison.Ordinal);
                break;
            case CanvasItemMaterial cim:
                entry.Material = $"CanvasItemMaterial {cim.BlendMode}";
                break;
            case { } m:
                entry.Material = m.GetClass();
                break;
        }

        var notes = new Dictionary<string, object?>();
        // Both alphas multiply, so 0.5 and 0.5 give 0.25. Only values below 1 are noted.
        float alpha = item.Modulate.A * item.SelfModulate.A;
        if (alpha < 1f) notes["modulateAlpha"] = Math.Round(alpha, 4);

        switch (item)
        {
            case ColorRect cr:
                notes["colorAlpha"] = Math.Round(cr.Color.A, 4);
                break;
            case SubViewportContainer svc:
                foreach (var child in svc.GetChildren())
                {
                    if (child is not SubViewport sv) continue;
                    notes["subViewport"] = new { sv.Size.X, sv.Size.Y, UpdateMode = sv.RenderTargetUpdateMode.ToString(), sv.TransparentBg };
                    // Casting to long before multiplying avoids int overflow. 1920×1080 at 4 bytes
                    // is 8,294,400.
                    notes["textureBytes"] = (long)sv.Size.X * sv.Size.Y * (sv.UseHdr2D ? 8 : 4);
                }
                break;
            case TextureRect tr:
                if (tr.Texture is not { } tex) break;
                notes["texture"] = new { X = tex.GetWidth(), Y = tex.GetHeight() };
                break;
            case BackBufferCopy bbc:
                // A disabled BackBufferCopy copies nothing.
                entry.ScreenTexture = bbc.CopyMode != BackBufferCopy.CopyModeEnum.Disabled;
                notes["copyMode"] = bbc.CopyMode.ToString();
                break;
            case CanvasGroup:
                entry.ScreenTexture = true;
                notes["canvasGroup"] = true; // it copies back_buffer for its children
                break;
        }

        // Clipping children is counted as a screen read on any item type.
        if (item.ClipChildren != CanvasItem.ClipChildrenMode.Disabled)
        {
            entry.ScreenTexture = true;
            notes["clipChildren"] = item.ClipChildren.ToString();
        }

        if (notes.Count > 0) entry.Notes = notes;
        into.Add(entry);
        // Children come after their parent, so entries are in pre-order, all relative to the same
        // node.
        CollectChildren(item, viewport, size, relativeTo, into);
    }
}
