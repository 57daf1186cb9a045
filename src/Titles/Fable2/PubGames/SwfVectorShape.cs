using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Peldelix.Titles.Fable2.PubGames;

/// <summary>
/// A shape drawn as Godot geometry: one triangle mesh per fill style, in shape-local pixels. A
/// solid fill carries its colour on every vertex; a gradient or bitmap fill carries a texture and
/// the texture coordinate of every vertex, found through the fill's matrix as
/// <see cref="SwfRasterizer"/> samples it.
/// </summary>
public static class SwfVectorShape
{
    /// <summary>
    /// A bitmap fill asks hostTexture first only in a shape holding a host placeholder fill, as the
    /// rasterizer does, and falls back to embeddedTexture; a bitmap neither resolves is left out.
    /// </summary>
    public static List<SwfVectorPart> Build(SwfShape shape, SwfGeometry geometry,
        Func<int, Texture2D?> hostTexture, Func<int, Texture2D?> embeddedTexture)
    {
        var parts = new List<SwfVectorPart>();
        var placeholder = shape.FillStyles.FirstOrDefault(style => style.BitmapId == SwfRasterizer.HostSuppliedBitmapId);
        foreach (SwfFillMesh fill in SwfShapeTriangulator.Build(shape, geometry))
        {
            SwfFillStyle style = shape.FillStyles[fill.FillStyle - 1];
            Vector2[] vertices = fill.Vertices;
            Texture2D? texture = null;
            Color[]? colours = null;
            Vector2[]? uvs = null;
            if (style.Kind == SwfFillKind.Solid)
            {
                colours = Enumerable.Repeat(ToColor(style.Color), vertices.Length).ToArray();
            }
            else if (style.BitmapId >= 0)
            {
                SwfMatrix matrix = style.Matrix;
                if (placeholder is not null && style.BitmapId != SwfRasterizer.HostSuppliedBitmapId)
                {
                    texture = hostTexture(style.BitmapId);
                    if (texture is not null)
                    {
                        // The placeholder's scale and rotation with this fill's translation.
                        matrix = placeholder.Matrix with { TranslateX = style.Matrix.TranslateX, TranslateY = style.Matrix.TranslateY };
                    }
                }
                texture ??= embeddedTexture(style.BitmapId);
                if (texture is null)
                {
                    continue;
                }
                // Bitmap pixels, then the texture's 0..1 range.
                Transform2D inverse = Inverse(matrix);
                Vector2 size = texture.GetSize();
                uvs = vertices.Select(vertex => inverse * (vertex * SwfShapeGeometry.TwipsPerPixel) / size).ToArray();
            }
            else
            {
                texture = GradientTexture(style);
                // The gradient square spans -16384..16384 in its own space.
                Transform2D inverse = Inverse(style.Matrix);
                uvs = vertices.Select(vertex => (inverse * (vertex * SwfShapeGeometry.TwipsPerPixel) + new Vector2(16384f, 16384f)) / 32768f).ToArray();
            }

            parts.Add(new SwfVectorPart
            {
                Mesh = MeshFrom(vertices, colours, uvs),
                Texture = texture,
                Repeat = style.Kind is SwfFillKind.RepeatingBitmap or SwfFillKind.NonSmoothedRepeatingBitmap,
                FirstFill = fill.FillStyle,
                Vertices = vertices,
                Colours = colours,
                Uvs = uvs,
            });
        }

        return parts;
    }

    /// <summary>The fill styles <see cref="Build"/> cuts a part for, in ascending order.</summary>
    public static IEnumerable<int> PartFills(SwfShape shape, SwfGeometry geometry) =>
        SwfShapeTriangulator.Build(shape, geometry).Select(fill => fill.FillStyle);

    /// <summary>
    /// A gradient fill's stops as a texture over the 0..1 square: left to right for a linear
    /// gradient, outward from the centre for a radial one.
    /// </summary>
    public static Texture2D GradientTexture(SwfFillStyle style)
    {
        var gradient = new Gradient
        {
            Offsets = style.Stops.Count == 0 ? [0f] : style.Stops.Select(stop => stop.Ratio / 255f).ToArray(),
            Colors = style.Stops.Count == 0 ? [new Color(0, 0, 0, 0)] : style.Stops.Select(stop => ToColor(stop.Color)).ToArray(),
        };
        bool linear = style.Kind == SwfFillKind.LinearGradient;
        return new GradientTexture2D
        {
            Gradient = gradient,
            Width = 256,
            Height = linear ? 1 : 256,
            Fill = linear ? GradientTexture2D.FillEnum.Linear : GradientTexture2D.FillEnum.Radial,
            FillFrom = linear ? new Vector2(0f, 0.5f) : new Vector2(0.5f, 0.5f),
            FillTo = new Vector2(1f, 0.5f),
        };
    }

    /// <summary>A triangle-list mesh; colours and texture coordinates are left out when null.</summary>
    public static ArrayMesh MeshFrom(Vector2[] vertices, Color[]? colours, Vector2[]? uvs)
    {
        var arrays = new Godot.Collections.Array();
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = vertices;
        if (colours is not null)
        {
            arrays[(int)Mesh.ArrayType.Color] = colours;
        }
        if (uvs is not null)
        {
            arrays[(int)Mesh.ArrayType.TexUV] = uvs;
        }
        var mesh = new ArrayMesh();
        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
        return mesh;
    }

    /// <summary>A matrix that cannot be inverted samples as identity, as in the rasterizer.</summary>
    private static Transform2D Inverse(SwfMatrix matrix)
    {
        var transform = new Transform2D(new Vector2(matrix.ScaleX, matrix.RotateSkew0),
            new Vector2(matrix.RotateSkew1, matrix.ScaleY), new Vector2(matrix.TranslateX, matrix.TranslateY));
        return Mathf.IsZeroApprox(transform.X.X * transform.Y.Y - transform.X.Y * transform.Y.X)
            ? Transform2D.Identity
            : transform.AffineInverse();
    }

    private static Color ToColor(SwfColor colour) => new(colour.R / 255f, colour.G / 255f, colour.B / 255f, colour.A / 255f);
}
