using System.Collections.Generic;
using Godot;

namespace Peldelix.Ui;

/// <summary>
/// A query box built from the theme's authored art: the box itself, a dim and a
/// paper group, with exactly one of three choice rows shown at a time.
/// </summary>
public partial class Engine_UiQueryBox : Node3D, IUiSurfaceView
{
    private static string P(string path)
        => Engine_UiTemplates.BoxPath(1021u, path);

    public static string Presentation => Engine_UiTemplates.BoxPresentation(1021u, "querybox");
    public static string BoxName => Engine_UiTemplates.BoxUnit(1021u, 0, "QueryBox");
    public static string DimName => Engine_UiTemplates.BoxUnit(1021u, 1, "Background");
    public static string PaperName => Engine_UiTemplates.BoxUnit(1021u, 2, "Paper");

    /// <summary>Choice rows: the row path, then the paths of its first and
    /// second answer.</summary>
    public static readonly (string Name, string First, string Second)[] ChoiceRows =
    {
        (P("Choices"), P("Affirmative"), P("Negative")),
        (P("XAChoices"), P("EquipAndContinue"), P("Continue")),
        (P("ReloadChoices"), P("Reload"), P("Cancel")),
    };

    public readonly record struct RowJoin(
        string Name,
        int Row,
        int First,
        int Second);

    public sealed class Joins
    {
        /// <summary>
        /// Body stays -1 until Resolve finds the body text.
        /// </summary>
        public int Body = -1;
        public readonly List<RowJoin> Rows = new();
    }

    public Engine_UiTheme Theme { get; set; }
    public bool HasShippedArt { get; private set; }
    public string LastReport { get; private set; } = "";
    public Engine_UiPaperBox Paper { get; private set; }
    private Node3D _box;

    public static Joins Resolve(Engine_UiScreen screen)
    {
        var box = Engine_UiStatedPanel.FindByName(screen.Roots, BoxName);
        var body = Engine_UiStatedPanel.Child(box, P("Text"));
        if (box == null || body == null) return null;
        var joins = new Joins { Body = body.Ordinal };
        foreach (var (name, firstPath, secondPath) in ChoiceRows)
        {
            var row = Engine_UiStatedPanel.Child(box, name);
            var first = Engine_UiStatedPanel.Child(
                Engine_UiStatedPanel.Child(row, firstPath), P("Text"));
            var second = Engine_UiStatedPanel.Child(
                Engine_UiStatedPanel.Child(row, secondPath), P("Text"));
            if (row != null && first != null && second != null)
                joins.Rows.Add(new RowJoin(name, row.Ordinal, first.Ordinal, second.Ordinal));
        }
        // Resolve succeeds only if the Yes/No row resolved; the other two rows are optional and
        // are left out when any of their three nodes is missing.
        return joins.Rows.Count > 0 && joins.Rows[0].Name == ChoiceRows[0].Name
            ? joins : null;
    }

    /// <summary>Builds the box from the pattern book: the box, dim and paper groups
    /// are cloned and placed on the canvas; only the first choice row starts shown.</summary>
    public static Engine_UiQueryBox FromPatternBook(
        Engine_UiTheme book, string name = "QueryBox")
    {
        var box = new Engine_UiQueryBox { Name = name, Visible = false, Theme = book };
        // With no pattern book the box stays hidden and empty, and HasShippedArt stays false.
        if (book == null) { box.LastReport = "no pattern book — the box has no art"; return box; }
        int cloned = 0;
        Node3D paper = null;
        var groupNames = new[] { BoxName, DimName, PaperName };
        for (int g = 0; g < groupNames.Length; g++)
            if (book.ArtSourceNode(groupNames[g], 0) is { } source
                && book.Art(groupNames[g], 0, false, true) is { } group)
            {
                group.Transform = Engine_UiTheme.CanvasTransform(source);
                Engine_UiStatedPanel.CoverWindow(group, groupNames[g]);
                box.AddChild(group);
                // Only the box and paper groups are kept for later lookups; the dim group is only
                // added to the tree.
                if (groupNames[g] == BoxName) box._box = group; else if (groupNames[g] == PaperName) paper = group;
                cloned++;
            }
        // Partial art is still added to the box, but it counts as shipped only when all three
        // groups cloned.
        box.HasShippedArt = cloned == 3;
        box.LastReport = $"{cloned}/3 authored groups cloned";
        // Only the Yes/No row starts shown.
        box.SetRow(P("Choices"), true);
        box.SetRow(P("XAChoices"), false);
        box.SetRow(P("ReloadChoices"), false);
        // Any of these row nodes is null when the box group did not clone.
        box.Paper = Engine_UiPaperBox.For(box, paper, new[]
        {
            box._box?.GetNodeOrNull<Node3D>(P("Choices")),
            box._box?.GetNodeOrNull<Node3D>(P("XAChoices")),
            box._box?.GetNodeOrNull<Node3D>(P("ReloadChoices")),
        });
        return box;
    }

    public void Scroll(float stick, int direction, double delta)
    {
        if (Paper == null) return;
        Paper.Pointer();
        Paper.Scroll(stick, direction, delta);
    }

    /// <summary>
    /// With no paper, no press is taken.
    /// </summary>
    public bool PressBar(Vector2 at) => Paper?.Press(at) ?? false;

    public void Release() => Paper?.Release();

    /// <summary>Paint the body in the normal text colour and show exactly one
    /// authored row. Empty `first`/`second` keep the authored labels; `single`
    /// hides the second answer.</summary>
    public void ShowStated(string body, string activeRow,
        string first, string second, bool single = false)
    {
        // Without box art or a theme nothing is painted and Visible stays as it was.
        if (_box == null || Theme == null) { LastReport = "no art — not standing in"; return; }
        string report = SetMeshTextSafe(BodyNode(), body, Engine_UiBoxConstants.NormalText);
        if (Paper != null && BodyNode() is { } paint)
        {
            Paper.Layout(paint, body);
            report += ", " + Paper.Report;
        }
        (string Name, string First, string Second) selected = ChoiceRows[0];
        foreach (var row in ChoiceRows)
        {
            SetRow(row.Name, row.Name == activeRow);
            if (row.Name == activeRow) selected = row;
        }
        if (!string.IsNullOrEmpty(first))
            SetMeshTextSafe(LabelNode(selected.Name, selected.First), first);
        if (!string.IsNullOrEmpty(second))
            SetMeshTextSafe(LabelNode(selected.Name, selected.Second), second);
        // The second answer's visibility is set on every call, so a single-answer prompt does not
        // carry over to the next one.
        if (_box?.GetNodeOrNull<Node3D>($"{selected.Name}/{selected.Second}") is { } answer)
            answer.Visible = !single;
        LastReport = report;
        Visible = true;
    }

    /// <summary>Hit = the painted answer in the visible row. The Yes/No and reload
    /// rows return 1 for their first answer and -1 for their second; the equip row
    /// returns -1 for equip-and-continue and 1 for continue. A miss returns 0.</summary>
    public int AnswerAt(Vector2 at)
    {
        // Only visible rows are tested, and the first row whose answer covers the point decides.
        foreach (var row in ChoiceRows)
        {
            var node = _box?.GetNodeOrNull<Node3D>(row.Name);
            if (node == null || !node.Visible) continue;
            // The equip row is recognised by its place in ChoiceRows, so reordering that array
            // changes which row returns -1 and 1.
            bool equipRow = row.Name == ChoiceRows[1].Name;
            if (Covers(node.GetNodeOrNull<Node3D>(row.First), at)) return equipRow ? -1 : 1;
            if (Covers(node.GetNodeOrNull<Node3D>(row.Second), at))
                return equipRow ? 1 : -1;
        }
        return 0;
    }

    private static bool Covers(Node3D node, Vector2 at)
        => node != null && Engine_UiPointer.CanvasBounds(node) is { } r && r.HasPoint(at);
    private MeshInstance3D BodyNode() => _box?.GetNodeOrNull<MeshInstance3D>(P("Text"));
    private MeshInstance3D LabelNode(string row, string choice)
        => _box?.GetNodeOrNull<MeshInstance3D>($"{row}/{choice}/{P("Text")}");

    private string SetMeshTextSafe(MeshInstance3D node, string display, Color? colour = null)
    {
        // A missing node or theme gives a report string instead of an exception.
        if (node == null || Theme == null) return "text node not found";
        // The colour goes on as node metadata before the text is set; with no colour, any earlier
        // metadata is left in place.
        if (colour.HasValue) node.SetMeta("text_colour", colour.Value);
        return Theme.SetMeshText(node, display);
    }

    private void SetRow(string name, bool shown)
    {
        if (_box?.GetNodeOrNull<Node3D>(name) is { } row) row.Visible = shown;
    }
}
