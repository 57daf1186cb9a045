namespace Peldelix.Ui;

using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

/// <summary> A row's 11 star stages and 5 level pips of 3 levels each, built once per screen and
/// lit per value through <see cref="Engine_UiMenuFormatter.RowRating"/>. <see cref="Resolve"/> returns null
/// when the screen has no star strip.</summary>
public sealed class Engine_UiRowRating
{
    /// <summary>The stars component, and under its "pips" group the five level pips.</summary>
    public const string StarsPath = "Tab.Stars";
    public const string PipsPathPrefix = "Tab.Pips.Group.pips.pip";

    /// <summary>Star slide → (child path → visible).</summary>
    private readonly Dictionary<int, Dictionary<string, bool>> _stars = new();
    /// <summary>pip 1 … pip 5, each level → (child path → visible).</summary>
    private readonly Dictionary<int, Dictionary<string, bool>>[] _pips = new Dictionary<int, Dictionary<string, bool>>[5];

    private Engine_UiRowRating()
    {
        for (int i = 0; i < _pips.Length; i++)
        {
            _pips[i] = new Dictionary<int, Dictionary<string, bool>>();
        }
    }

    /// <summary>Build the rating from the screen's group: every node's visibility across the 11 star
    /// slides and each pip's 3 level slides, resolved once. Null when the screen has no group,
    /// component or star strip.</summary>
    public static Engine_UiRowRating? Resolve(Engine_UiScreen screen)
    {
        // No screen, no document or no group all mean no rating.
        if (screen?.Document is null || Engine_ExpandableMenuItems.FindGroup(screen) is not UiNode group)
        {
            return null;
        }
        // the strip is its own component child of the group
        UiNode? component = null;

        // Only the group's first component child is searched for the star strip.
        foreach (UiNode child in group.Children)
        {
            if (child.Type == BgfElementType.Component)
            {
                component = child;
                break;
            }
        }

        if (component == null)
        {
            return null;
        }
        UiNode? stars = Descend(component, StarsPath);
        if (stars == null)
        {
            return null;
        }

        var rating = new Engine_UiRowRating();

        // Stars use slides 1 to 11. Apply looks up the star slide directly, so a value outside
        // that range changes nothing.
        for (int slide = 1; slide <= 11; slide++)
        {
            rating._stars[slide] = StateFor(screen, stars, slide);
        }

        // A pip that cannot be found keeps an empty map, and Apply then leaves that pip as it is.
        for (int element = 0; element < 5; element++)
        {
            UiNode? pip = Descend(component, $"{PipsPathPrefix}{element + 1}");

            if (pip != null)
            {
                for (int level = 1; level <= 3; level++)
                {
                    rating._pips[element][level] = StateFor(screen, pip, level);
                }
            }
        }

        return rating;
    }

    /// <summary>Light the star stage and the pips for <paramref name="rating"/>. Idempotent; a slide
    /// with no resolved state leaves its node as it is.</summary>
    public void Apply(Node3D frame, Engine_UiMenuFormatter.RowRating rating)
    {
        // Paths are stored with dots and turned into slash-separated node paths for the lookup.
        if (Engine_UiTheme.FindByPath(frame, StarsPath.Replace('.', '/')) is Node3D stars &&
            _stars.TryGetValue(rating.StarSlide, out Dictionary<string, bool>? starState))
        {
            Light(stars, starState);
        }

        // Bounded by both arrays, so extra pip values are ignored and missing ones skip their
        // pips.
        for (int element = 0; element < rating.PipSlides.Length && element < _pips.Length; element++)
        {
            if (Engine_UiTheme.FindByPath(frame, $"{PipsPathPrefix}{element + 1}".Replace('.', '/')) is Node3D pip &&
                _pips[element].TryGetValue(rating.PipSlides[element], out Dictionary<string, bool>? pipState))
            {
                Light(pip, pipState);
            }
        }
    }

    /// <summary>The visibility of every node under <paramref name="root"/> when the root's own
    /// <paramref name="slide"/>-th non-master slide is applied, keyed by node path.</summary>
    private static Dictionary<string, bool> StateFor(Engine_UiScreen screen, UiNode root, int slide)
    {
        // Only the root's owner gets a slide. Every other owner is passed null. The slide counts
        // non-master slides only, so slide 1 is the first non-master one.
        BgfSlideState state = screen.Document.ComputeSlideState((owner, owned) =>
            owner == root.Ordinal && slide > 0
                ? owned.Where(candidate => !candidate.IsMaster).ElementAtOrDefault(slide - 1)
                : null);

        var walk = new Dictionary<string, bool>(StringComparer.Ordinal);

        void Walk(UiNode node, string prefix)
        {
            foreach (UiNode child in node.Children)
            {
                // Keys go through NodeNameFor, and Light matches them against the nodes' names.
                // Both must yield the same path for a node to be lit.
                string path = prefix.Length == 0 ? Engine_UiSceneBuilder.NodeNameFor(child.Name) : prefix + "/" + Engine_UiSceneBuilder.NodeNameFor(child.Name);
                // On a duplicate path the first node wins. An ordinal outside the active array
                // reads as hidden.
                walk.TryAdd(path, child.Ordinal >= 0 && child.Ordinal < state.Active.Length && state.Active[child.Ordinal]);
                Walk(child, path);
            }
        }

        Walk(root, string.Empty);
        return walk;
    }

    /// <summary>Apply one rule to its node's children by their paths.</summary>
    private static void Light(Node3D root, Dictionary<string, bool> state)
    {
        void Walk(Node node, string prefix)
        {
            foreach (Node child in node.GetChildren())
            {
                // A non-Node3D child is skipped together with its whole subtree.
                if (child is not Node3D inner)
                {
                    continue;
                }
                string path = prefix.Length == 0 ? inner.Name.ToString() : $"{prefix}/{inner.Name}";

                if (state.TryGetValue(path, out bool visible))
                {
                    inner.Visible = visible;
                }

                Walk(inner, path);
            }
        }

        Walk(root, string.Empty);
    }

    /// <summary>Path segments joined by <c>'.'</c> resolved by name from the node downward;
    /// null when any segment misses.</summary>
    private static UiNode? Descend(UiNode from, string path)
    {
        UiNode? node = from;

        // For example, "Tab.Stars" becomes ["Tab", "Stars"]. A miss on the last segment leaves
        // node null, which is returned.
        foreach (string segment in path.Split('.'))
        {
            if (node == null)
            {
                return null;
            }

            UiNode? next = null;

            foreach (UiNode child in node.Children)
            {
                if (string.Equals(child.Name, segment, StringComparison.Ordinal))
                {
                    next = child;
                    break;
                }
            }

            node = next;
        }

        return node;
    }
}
