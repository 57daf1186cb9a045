using System;
using System.Text;
using Godot;

namespace Peldelix.Titles.Fable3;

/// <summary>
/// Whether a canvas is drawing, not merely whether its nodes exist.
///
/// <para>
/// After a few drawn frames it prints one line: the container's, viewport's and camera's state, what the camera sees of
/// an optional subject, and a readback of the viewport's texture that counts the pixels actually drawn.
/// </para>
/// </summary>
public static class Fable3CanvasProbe
{
    /// <summary>Waits three drawn frames, then prints a reading of <paramref name="viewport"/>; gives up if the container, viewport or camera has been freed.</summary>
    public static async void Report(string tag, SubViewportContainer container, SubViewport viewport, Camera3D camera, Node3D subject)
    {
        // The container's validity is checked before each wait, so a canvas freed mid-wait ends
        // the probe quietly.
        for (int i = 0; i < 3; i++)
        {
            if (!GodotObject.IsInstanceValid(container))
                return;
            await container.ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        }

        // The viewport or camera may have been freed during the three frames.
        if (!GodotObject.IsInstanceValid(container) || !GodotObject.IsInstanceValid(viewport) || !GodotObject.IsInstanceValid(camera))
            return;

        StringBuilder line = new();
        line.Append($"[{tag}] canvas probe: container size {container.Size} at {container.GlobalPosition} ")
            .Append($"visible {container.IsVisibleInTree()} stretch {container.Stretch} in '{container.GetViewport()?.Name}'; ")
            .Append($"viewport size {viewport.Size} mode {viewport.RenderTargetUpdateMode} transparent {viewport.TransparentBg} ")
            .Append($"own-world {viewport.OwnWorld3D} disable3d {viewport.Disable3D} active camera '{viewport.GetCamera3D()?.Name}' ")
            .Append($"(ours {viewport.GetCamera3D() == camera}); ")
            .Append($"camera current {camera.Current} {camera.Projection} size {camera.Size:0.#} keep {camera.KeepAspect} ")
            .Append($"at {camera.GlobalPosition} near {camera.Near} far {camera.Far} cull {camera.CullMask:X}; ");

        // The subject is optional; without it, only the container, viewport, camera and readback
        // are reported.
        if (subject != null && GodotObject.IsInstanceValid(subject))
            Describe(line, subject, camera, viewport);

        line.Append(Readback(viewport));
        GD.Print(line.ToString());
    }

    /// <summary>
    /// What the camera can see of the subject's visible meshes: how many there are, how many touch the frustum, their
    /// combined render layers, their world bounds and on-screen pixel bounds, and the alpha of the first
    /// <c>colour</c> shader parameter found on a mesh's material override.
    /// </summary>
    private static void Describe(StringBuilder line, Node3D subject, Camera3D camera, SubViewport viewport)
    {
        int meshes = 0, inFrustumNodes = 0;
        uint layers = 0;
        Aabb box = default;
        bool haveBox = false;
        float? firstAlpha = null;
        Rect2? pixelBox = null;

        foreach (MeshInstance3D node in Meshes(subject))
        {
            // Hidden nodes and nodes without a mesh are neither counted nor included in any
            // bounds.
            if (!node.IsVisibleInTree() || node.Mesh is null)
                continue;
            meshes++;
            layers |= node.Layers;

            Aabb local = node.Mesh.GetAabb();
            // The result is an axis-aligned box that encloses the transformed local box. It can be
            // larger than the mesh itself.
            Aabb world = node.GlobalTransform * local;
            // The first box is taken as it is. Merging it with the default box would stretch the
            // bounds to the origin.
            box = haveBox ? box.Merge(world) : world;
            haveBox = true;

            bool touchesFrustum = false;
            // A mesh counts as touching only if one of its eight corners lies inside the frustum.
            // A mesh whose corners all lie outside is not counted, even if it crosses the view.
            for (int corner = 0; corner < 8; corner++)
            {
                Vector3 point = world.GetEndpoint(corner);
                touchesFrustum = touchesFrustum || camera.IsPositionInFrustum(point);

                // Corners outside the view are included too, so the pixel box can extend beyond
                // the viewport's size.
                Vector2 onScreen = camera.UnprojectPosition(point);
                pixelBox = pixelBox.HasValue ? pixelBox.Value.Expand(onScreen) : new Rect2(onScreen, Vector2.Zero);
            }

            if (touchesFrustum)
                inFrustumNodes++;

            // Only the first mesh with a Color-typed colour parameter is read. Later meshes are
            // ignored.
            if (!firstAlpha.HasValue && node.MaterialOverride is ShaderMaterial senses)
            {
                Variant alpha = senses.GetShaderParameter("colour");
                if (alpha.VariantType == Variant.Type.Color)
                    firstAlpha = alpha.AsColor().A;
            }
        }

        line.Append($"subject '{subject.Name}' at {subject.GlobalPosition} scale {subject.Scale}: {meshes} visible mesh(es), ")
            .Append($"{inFrustumNodes} touching the frustum, layers {layers:X}, world AABB {(haveBox ? box.ToString() : "-")}, ")
            .Append($"in viewport pixels {pixelBox?.ToString() ?? "-"} of {viewport.Size}, first label alpha {(firstAlpha.HasValue ? firstAlpha.Value.ToString("0.###") : "-")}; ");
    }

    /// <summary>
    /// This walks the tree depth-first and yields descendants only; the starting node itself is
    /// never yielded.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<MeshInstance3D> Meshes(Node node)
    {
        foreach (Node child in node.GetChildren())
        {
            if (child is MeshInstance3D mesh)
                yield return mesh;
            foreach (MeshInstance3D below in Meshes(child))
                yield return below;
        }
    }

    private static string Readback(SubViewport viewport)
    {
        Image image = viewport.GetTexture()?.GetImage();
        if (image is null || image.IsEmpty())
            return "readback: no image";

        // After conversion every pixel is four bytes with alpha at offset 3, whatever the
        // viewport's format.
        image.Convert(Image.Format.Rgba8);
        byte[] data = image.GetData();
        int drawn = 0, minX = int.MaxValue, minY = int.MaxValue, maxX = -1, maxY = -1, width = image.GetWidth();

        for (int i = 3; i < data.Length; i += 4)      // alpha channel, a 4-byte stride per RGBA pixel
        {
            // An alpha of 5 or less counts as not drawn.
            if (data[i] <= 5)
                continue;
            drawn++;
            // For example, at width 1280, i = 5123 gives pixel 1280, which is x 0, y 1.
            int pixel = i / 4, x = pixel % width, y = pixel / width;
            minX = Math.Min(minX, x); minY = Math.Min(minY, y); maxX = Math.Max(maxX, x); maxY = Math.Max(maxY, y);
        }

        return drawn == 0
            ? $"readback {image.GetWidth()}x{image.GetHeight()}: NOTHING RENDERED (every pixel transparent)"
            : $"readback {image.GetWidth()}x{image.GetHeight()}: {drawn} pixel(s) drawn in ({minX},{minY})..({maxX},{maxY})";
    }
}
