using System;
using System.Collections.Generic;
using Godot;

namespace Peldelix.Ui;

/// <summary>
/// The HUD's live pieces, each with the name the layout edit knows it by.
/// </summary>
public static partial class Engine_HudWidgets
{
    /// <summary>What names a piece, so drag, label, flyout and arrow agree.</summary>
    public const string Prefix = "widget.";

    public const string WorldIcons = "WorldIcons";
    public const string WorldSprites = "WorldSprites";
    public const string Reticule = "Reticule";
    public const string SlowTimeDial = "SlowTimeDial";
    public const string AchievementToast = "AchievementToast";

    /// <summary>
    /// The pieces, most of them once per player, and where each is home.
    /// </summary>
    public static IReadOnlyList<Widget> All => Table;

    private static readonly Widget[] Table = new[]
    {
        new Widget(Prefix + WorldIcons, WorldIcons, 1, Engine_HudLayout.Anchor.Centre, new Vector2(96, 48),
            "the pooled world prompts (talk, open, pick up) and the hold meter, over their things"),
        new Widget(Prefix + WorldIcons + "2", WorldIcons, 2, Engine_HudLayout.Anchor.Centre, new Vector2(96, 48),
            "player two's world prompts"),
        new Widget(Prefix + WorldSprites, WorldSprites, 1, Engine_HudLayout.Anchor.Centre, new Vector2(96, 48),
            "the world-space icons: property signs, income, opinions, quest markers"),
        new Widget(Prefix + WorldSprites + "2", WorldSprites, 2, Engine_HudLayout.Anchor.Centre, new Vector2(96, 48),
            "player two's world-space icons"),
        new Widget(Prefix + Reticule, Reticule, 1, Engine_HudLayout.Anchor.Centre, new Vector2(64, 64),
            "the aim reticule's petals"),
        new Widget(Prefix + Reticule + "2", Reticule, 2, Engine_HudLayout.Anchor.Centre, new Vector2(64, 64),
            "player two's aim reticule"),
        new Widget(Prefix + SlowTimeDial, SlowTimeDial, 1, Engine_HudLayout.Anchor.Centre, new Vector2(160, 160),
            "time control's dial"),
        new Widget(Prefix + SlowTimeDial + "2", SlowTimeDial, 2, Engine_HudLayout.Anchor.Centre, new Vector2(160, 160),
            "player two's time control dial"),
        new Widget(Prefix + AchievementToast, AchievementToast, 0, Engine_HudLayout.Anchor.BottomCentre,
            new Vector2(420, 72), "the achievement toast"),
    };

    /// <summary>One live piece. <c>Home</c> is where it sits when nothing has moved it.</summary>
    public sealed record Widget(
        string Id,
        string Name,
        int Player,
        Engine_HudLayout.Anchor Home,
        Vector2 Size,
        string Summary);

    public static Widget? Find(string id)
    {
        for (var i = 0; i < Table.Length; i++)
        {
            // The first match wins, so ids in the table must stay unique.
            if (Table[i].Id == id) return Table[i];
        }

        return null;
    }

    /// <summary>The piece with that name for that player.</summary>
    private static Widget? FindByPlayer(string name, int player)
    {
        for (var i = 0; i < Table.Length; i++)
        {
            if (Table[i].Player == player && Table[i].Name == name) return Table[i];
        }

        return null;
    }

    /// <summary>The piece whose id is the prefix followed by that name.</summary>
    public static Widget? FindByName(string name)
    {
        return Find(Prefix + name);
    }

    /// <summary>Whether an id carries the widget prefix.</summary>
    public static bool IsWidget(string id)
    {
        // The comparison is ordinal, so the current culture cannot change the match.
        return id.StartsWith(Prefix, StringComparison.Ordinal);
    }

    /// <summary>The piece this node is filed under.</summary>
    public static string DeclaredId(string name, bool seatTwo, bool localPlayerTwo)
    {
        // Player two uses its own entry where one exists. Otherwise it falls back to the shared
        // entry, such as the player-0 toast.
        if (seatTwo || localPlayerTwo)
        {
            var second = FindByPlayer(name, 2);
            if (second != null) return second.Id;
        }

        var first = FindByPlayer(name, 1) ?? FindByPlayer(name, 0);
        // When no entry matches, the id is still built from the prefix, even though Find will not
        // know it.
        return first?.Id ?? Prefix + name;
    }

    /// <summary>
    /// Where a piece sits once its file is read. <c>Shift</c> is its distance from home, screen
    /// up, in units of the layout's scale.
    /// </summary>
    public static State StateOf(
        string id,
        ISet<string> hidden,
        IReadOnlyDictionary<string, float> scales,
        Engine_HudLayout.Anchor anchor,
        Vector2 offset,
        Vector2 extent)
    {
        // An id missing from the table is measured against the screen centre.
        var home = Find(id)?.Home ?? new Engine_HudLayout.Anchor(0.5f, 0.5f);
        var width = Engine_HudLayout.Scale(extent);
        // A zero or negative scale would break the division below, so it falls back to 1.
        if (width <= 0f) width = 1f;

        var where = Engine_HudLayout.Place(
            new Engine_HudLayout.Piece(id, string.Empty,
                anchor, offset, string.Empty, Engine_HudLayout.Drive.None),
            extent);
        var forHome = Engine_HudLayout.Place(
            new Engine_HudLayout.Piece(id, string.Empty,
                new Engine_HudLayout.Anchor(home.X, home.Y), Vector2.Zero, string.Empty, Engine_HudLayout.Drive.None),
            extent);

        // Screen Y grows downward, so the Y difference is negated to make Shift positive upward.
        // Both axes are divided by the layout's scale. For example, where.Y 100, home Y 140 and
        // width 400 give Shift.Y = 0.1.
        var shift = new Vector2((where.X - forHome.X) / width, -(where.Y - forHome.Y) / width);
        // A missing or non-positive scale means 1.
        var scale = scales.TryGetValue(id, out var s) && s > 0f ? s : 1f;
        return new State(hidden.Contains(id), scale, shift);
    }

    /// <summary>
    /// Where a copy of a piece sits: the original's shift plus the copy's offset, with the
    /// copy's own scale where one is set.
    /// </summary>
    public static State CopyState(
        State original,
        Vector2 cloneOffset,
        IReadOnlyDictionary<string, float> scales,
        string copyId)
    {
        // The copy's scale is used only if it is set and positive, otherwise the original's. A
        // copy is never hidden by this state.
        var scale = scales.TryGetValue(copyId, out var s) && s > 0f ? s : original.Scale;
        return new State(false, scale, original.Shift + cloneOffset);
    }

    /// <summary>How a piece sits.</summary>
    public readonly record struct State(bool Hidden, float Scale, Vector2 Shift);

    /// <summary>
    /// The same drawing again, elsewhere: every visible mesh under the source, mirrored into
    /// this node.
    /// </summary>
    [Tool]
    public sealed partial class Copy : Node3D
    {
        private readonly List<MeshInstance3D> _mirrors = new();

        public Node3D? Source { get; set; }

        /// <summary>The copy's offset, applied outside the source's own transform.</summary>
        public Vector2 Shift { get; set; }

        /// <summary>The copy's scale, the same in X and Y, about <c>Pivot</c>.</summary>
        public float ScaleFactor { get; set; } = 1f;

        /// <summary>The point the scale is about.</summary>
        public Vector2 Pivot { get; set; } = Vector2.Zero;

        public override void _Process(double delta)
        {
            var source = Source;
            // A freed or unset source hides the copy rather than drawing stale meshes.
            if (source == null || !GodotObject.IsInstanceValid(source))
            {
                Visible = false;
                return;
            }

            Visible = source.IsVisibleInTree();
            if (!Visible) return;

            var pivot = new Vector3(Pivot.X, Pivot.Y, 0f);
            var about = new Transform3D(Basis.Identity, pivot)
                        * new Transform3D(Basis.Identity.Scaled(new Vector3(ScaleFactor, ScaleFactor, 1f)), Vector3.Zero)
                        * new Transform3D(Basis.Identity, -pivot);
            // Scaling about the pivot is applied first, then the source's own transform, then
            // Shift outermost. With pivot (10, 0) and factor 2, the point (10, 0) stays put and
            // (20, 0) moves to (30, 0).
            Transform = new Transform3D(Basis.Identity, new Vector3(Shift.X, Shift.Y, 0f)) * source.Transform * about;

            var used = 0;
            // This node's transform already holds the source's transform, so mirrors start from
            // identity in the source's own space.
            Mirror(source, Transform3D.Identity, ref used);
            // Mirrors left over from a fuller frame are hidden, not freed, so they can be reused
            // later.
            for (var i = used; i < _mirrors.Count; i++) _mirrors[i].Visible = false;
        }

        /// <summary>
        /// Each visible child of the source, where it is in the source's own space. Mirrors are
        /// kept between frames and reused.
        /// </summary>
        private void Mirror(Node node, Transform3D parent, ref int used)
        {
            var count = node.GetChildCount();
            for (var i = 0; i < count; i++)
            {
                // Skipping a child here also skips its whole subtree. That covers hidden children
                // and children that are not Node3D.
                if (node.GetChild(i) is not Node3D child || !child.Visible) continue;

                var transform = parent * child.Transform;
                if (child is MeshInstance3D mesh && mesh.Mesh != null)
                {
                    // The pool grows only when every mirror is in use. Walking the tree in the
                    // same order maps each mesh to the same mirror while the tree is unchanged.
                    if (used == _mirrors.Count)
                    {
                        var made = new MeshInstance3D { CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
                        AddChild(made);
                        _mirrors.Add(made);
                    }

                    var target = _mirrors[used++];
                    target.Mesh = mesh.Mesh;
                    target.MaterialOverride = mesh.MaterialOverride;
                    target.Transform = transform;
                    target.Visible = true;
                }

                // The walk goes on beneath meshes too, so nested meshes are mirrored.
                Mirror(child, transform, ref used);
            }
        }
    }
}
