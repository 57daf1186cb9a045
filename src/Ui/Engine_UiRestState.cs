namespace Peldelix.Ui;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The position a screen rests in when nothing is playing, as one pure computation over the
/// document, so the validator, the editor's viewport and the game all say what the screen looks
/// like at rest.
/// </summary>
public static class Engine_UiRestState
{
    /// <remarks>
    /// Animations that open a screen: an element with more than one slide whose first slide is one
    /// of these rests on its second slide rather than its first.
    /// </remarks>
    private static readonly HashSet<string> OpenAnimations = new(StringComparer.Ordinal)
        { "PlayIntro" };

    /// <param name="stated">
    /// Overrides per node. Only a value above 0 applies; any other value leaves the node to the
    /// computed rest slide.
    /// </param>
    /// <param name="switched">
    /// Explicit visibility per node (null = no information). A node known to be hidden rests at 0;
    /// slide entries of an earlier element may still change the visibility of later elements.
    /// </param>
    /// <returns>Slide per element ordinal; 0 = selector at "off" / no slide.</returns>
    public static int[] Slides(
        Engine_UiScreen screen,
        IReadOnlyList<int>? stated = null,
        IReadOnlyList<bool?>? switched = null)
    {
        // Returns one entry per node; a node that owns no slides keeps 0.
        int nodeCount = screen.Nodes.Length;
        int[] slides = new int[nodeCount];
        var owned = new Dictionary<int, List<BgfSlide>>();

        // Groups the non-master slides by their owning element, in document order. Slides whose
        // owner is outside the node range are dropped.
        foreach (BgfSlide slide in screen.Document.Slides)
        {
            if (slide.IsMaster || slide.OwnerElement < 0 || slide.OwnerElement >= nodeCount)
            {
                continue;
            }

            if (!owned.TryGetValue(slide.OwnerElement, out List<BgfSlide>? list))
            {
                list = [];
                owned[slide.OwnerElement] = list;
            }

            list.Add(slide);
        }

        bool?[] visibility = new bool?[nodeCount];

        // Ordinals are walked in increasing order, and entries only write to higher ordinals. So a
        // node's visibility is settled before its own slide is chosen.
        for (int ordinal = 0; ordinal < nodeCount; ordinal++)
        {
            // An explicit value replaces whatever earlier elements' entries wrote for this node.
            if (switched != null && ordinal < switched.Count && switched[ordinal] is bool drawn)
            {
                visibility[ordinal] = drawn;
            }

            if (!owned.TryGetValue(ordinal, out List<BgfSlide>? ownSlides))
            {
                continue;
            }

            // Precedence: a stated slide above 0, then hidden gives 0, then an opening animation
            // gives 2, otherwise 1. Example: slides ["PlayIntro", "Idle"] with unknown visibility
            // gives 2.
            int slide = stated != null && ordinal < stated.Count && stated[ordinal] > 0
                ? stated[ordinal]
                : visibility[ordinal] == false
                    ? 0
                    : ownSlides.Count > 1 && OpenAnimations.Contains(ownSlides[0].Name)
                    ? 2
                    : 1;
            slides[ordinal] = slide;

            // A stated slide past the element's slide count is still returned, but it applies no
            // entries.
            if (slide <= 0 || slide > ownSlides.Count)
            {
                continue;
            }

            foreach (BgfSlideEntry entry in ownSlides[slide - 1].Entries)
            {
                if (entry.ElementOrdinal > ordinal && entry.ElementOrdinal < nodeCount)
                {
                    visibility[entry.ElementOrdinal] = entry.Active;
                }
            }
        }

        return slides;
    }
}
