using System;
using System.Collections.Generic;
using System.Linq;
using Peldelix.Models;

namespace Peldelix.Entities;

/// <summary>
///     Decides which bones a two-view model's meshes hide, per player.
/// </summary>
/// <remarks>
///     With one shared view, the shared set takes every view's bones plus those of each
///     player who is viewed. With a set per view, the shared set takes every view's bones
///     plus the ones both players list; each view keeps the rest of its own, less any bone
///     under the shared set, since hiding a parent already covers it.
/// </remarks>
public static class Engine_ViewHides
{
    /// <summary>Does this recipient look through the model's first or second view.</summary>
    public static bool Viewed(int player, bool localCoop, bool onlineClient)
        => player switch
        {
            1 => !onlineClient,
            2 => onlineClient || localCoop,
            _ => false,
        };

    /// <param name="parents">
    ///     Each bone's parent, indexed by bone. A view's bone is left out when one of its
    ///     parents is in the shared set. Null or empty skips that check.
    /// </param>
    public static Plan Compose(
        IReadOnlyCollection<int> everyView,
        IReadOnlyCollection<int> playerOne,
        IReadOnlyCollection<int> playerTwo,
        bool perView,
        bool oneViewed,
        bool twoViewed,
        IReadOnlyList<int>? parents = null)
    {
        // Sorted and deduplicated, so Pose comes out ascending with each bone once, and every
        // view's bones are always in it.
        var pose = new SortedSet<int>(everyView);
        if (!perView)
        {
            // One shared view: a viewed player's bones hide for everyone, while an unviewed
            // player's list adds nothing.
            if (oneViewed) pose.UnionWith(playerOne);
            if (twoViewed) pose.UnionWith(playerTwo);
            return new(pose.ToArray(), [], []);
        }

        // Per view, only bones both players list join the shared set. E.g. one {3, 5} and two {5,
        // 7}: Pose gains 5, and the views keep {3} and {7}.
        var shared = new HashSet<int>(playerTwo);
        foreach (var bone in playerOne)
            if (shared.Contains(bone))
                pose.Add(bone);

        return new(pose.ToArray(), Remainder(playerOne, pose, parents), Remainder(playerTwo, pose, parents));
    }

    /// <summary>
    ///     The layers the body's meshes draw in, given which views twin it: none when both
    ///     do, otherwise only the view without a twin.
    /// </summary>
    public static uint BodyLayers(bool firstTwin, bool secondTwin, uint layers)
        => firstTwin && secondTwin ? 0 : firstTwin ? Engine_ClassicViews.OnlyIn(1, layers)
        : secondTwin ? Engine_ClassicViews.OnlyIn(0, layers) : layers;

    /// <summary>The layers a view's twin of a mesh draws in.</summary>
    public static uint TwinLayers(int view, uint layers) => Engine_ClassicViews.OnlyIn(view, layers);

    /// <summary>
    ///     The bones a view lists that the shared set did not claim, with any child of a
    ///     shared bone left out because its parent's hide covers it.
    /// </summary>
    static int[] Remainder(IReadOnlyCollection<int> bones, SortedSet<int> pose,
        IReadOnlyList<int>? parents)
    {
        var kept = new SortedSet<int>();
        foreach (var bone in bones)
            if (!pose.Contains(bone) && !Under(bone, pose, parents))
                kept.Add(bone);
        return kept.Count == 0 ? [] : kept.ToArray();
    }

    /// <summary>Is <paramref name="bone"/> a descendant of anything in <paramref name="roots"/>.</summary>
    static bool Under(int bone, SortedSet<int> roots, IReadOnlyList<int>? parents)
    {
        // Without parents, a shared set or an in-range bone, nothing counts as covered and the
        // bone stays in its view.
        if (parents == null || roots.Count == 0 || bone < 0 || bone >= parents.Count) return false;
        // Starts at the parent, since the caller already tested the bone itself. A negative or
        // out-of-range parent ends the chain, and the step cap stops a cyclic parent table from
        // looping forever.
        for (int at = parents[bone], steps = 0; at >= 0 && at < parents.Count && steps <= parents.Count;
             at = parents[at], steps++)
            if (roots.Contains(at)) return true;
        return false;
    }

    /// <summary>The bone sets <see cref="Compose" /> works out for one model.</summary>
    /// <remarks>
    ///     Pose holds the bones shared by both views. FirstView and SecondView hold each
    ///     view's own remainder; both are empty when the views share one set.
    /// </remarks>
    public readonly record struct Plan(int[] Pose, int[] FirstView, int[] SecondView)
    {
        public static readonly Plan None = new([], [], []);

        /// <summary>True when either view has bones of its own.</summary>
        public bool PerView => FirstView.Length > 0 || SecondView.Length > 0;

        /// <summary>The bones <paramref name="view" /> applies on top of Pose.</summary>
        public int[] View(int view) => view == 0 ? FirstView : SecondView;
    }
}
