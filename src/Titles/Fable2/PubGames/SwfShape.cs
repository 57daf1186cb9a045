using System.Collections.Generic;

namespace Peldelix.Titles.Fable2.PubGames;

/// <summary>A single gradient stop inside a gradient fill style.</summary>
public readonly record struct SwfGradientStop(byte Ratio, SwfColor Color);

/// <summary>
/// One fill style from a shape's style list: solid, gradient or bitmap.
/// </summary>
public sealed class SwfFillStyle
{
    /// <summary>
    /// Cast straight from the style's type byte. The parser reads any value other than solid or a
    /// gradient kind as a bitmap fill.
    /// </summary>
    public SwfFillKind Kind { get; init; }

    /// <summary>Colour of a solid fill.</summary>
    public SwfColor Color { get; init; }

    /// <summary>For gradient styles: the gradient matrix. For bitmap styles:
    /// the bitmap matrix.</summary>
    public SwfMatrix Matrix { get; init; }

    /// <summary>The id of the bitmap a bitmap fill references, or -1.</summary>
    public int BitmapId { get; init; } = -1;

    /// <summary>Colour stops for gradient styles; empty otherwise.</summary>
    public List<SwfGradientStop> Stops { get; } = new();

    /// <summary>Focal-point ratio of a focal gradient fill.</summary>
    public float FocalPoint { get; init; }
}

/// <summary>One line style from a shape's style list.</summary>
public sealed class SwfLineStyle
{
    /// <summary>Stroke width in twips; 0 means a hairline.</summary>
    public int Width { get; init; }

    /// <summary>
    /// For a DefineShape4 stroke filled by a fill style, this is that style's Color, which only
    /// solid fills set.
    /// </summary>
    public SwfColor Color { get; init; }

    /// <summary>The fill style a stroke uses, or -1 when strokes are just
    /// this solid <see cref="Color"/>.</summary>
    public int FillStyleIndex { get; init; } = -1;
}

/// <summary>
/// One straight line or Bezier curve of a shape path. All coordinates are
/// absolute in the shape's own space, in twips.
/// </summary>
public readonly record struct SwfEdge(
    SwfEdgeKind Kind,
    int ControlX,
    int ControlY,
    int AnchorX,
    int AnchorY);

/// <summary>
/// One contiguous path of edges, cut from a shape's records at its style
/// changes. Every edge in a path shares the same fill and line styles.
/// Style indices of 0 mean none; others are 1-based into the shape's
/// FillStyles and LineStyles lists.
/// </summary>
public sealed class SwfPath
{
    /// <summary>
    /// Already offset past styles added by earlier new-styles records, so these index the shape's
    /// whole lists directly.
    /// </summary>
    public int FillStyle0 { get; set; }
    public int FillStyle1 { get; set; }
    public int LineStyle { get; set; }
    public List<SwfEdge> Edges { get; } = new();
    /// <summary>
    /// Pen position when the path began. Edges store only end points, so the first edge starts
    /// here.
    /// </summary>
    public int StartX { get; set; }
    public int StartY { get; set; }
}

/// <summary>
/// A fully decoded vector shape: style lists plus its edges, cut into paths
/// at every style change.
/// </summary>
public sealed class SwfShape
{
    /// <summary>
    /// -1 for glyph outlines, which have no shape tag of their own.
    /// </summary>
    public int Id { get; init; }
    public int TagCode { get; init; }
    public SwfRect Bounds { get; init; }
    public List<SwfFillStyle> FillStyles { get; } = new();
    public List<SwfLineStyle> LineStyles { get; } = new();

    /// <summary>The shape's paths in drawing order.</summary>
    public List<SwfPath> Paths { get; } = new();

    /// <summary>Total edge count across all paths.</summary>
    public int EdgeCount
    {
        get
        {
            var n = 0;
            foreach (var path in Paths)
                n += path.Edges.Count;
            return n;
        }
    }
}
