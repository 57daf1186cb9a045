/*
 * Builds and drives a message box from pattern-book art for box 1020. FromPatternBook clones the
 * dim background and the paper into a hidden node. ShowStated can first move elements from a
 * slide, then shows one of six text slots, writes the body into it and shows the box. Fit tries
 * the slots in order until the text's height fits the slot's stored cell. ShowStated and Fit need
 * the paper art and a theme, and return early without them.
 */
using System;
using System.Collections.Generic;
using Peldelix.Core;
using Godot;
namespace Peldelix.Ui;

/// <summary>
/// The message box: a dim background and a paper holding six body text slots
/// and an Action control. Built from the pattern book's art for box 1020.
/// </summary>
public partial class Engine_UiMessageBox : Node3D, IUiSurfaceView
{
    public const int TextSizes = 6;

    /// <summary>
    /// Every slot and Action lookup goes through this box-1020 path prefix.
    /// </summary>
    static string P(string path) => Engine_UiTemplates.BoxPath(1020, path);
    public static string Presentation => Engine_UiTemplates.BoxPresentation(1020, "messageboxmulti");
    public static string PaperName => Engine_UiTemplates.BoxUnit(1020, 1, "paper");
    public static string DimName => Engine_UiTemplates.BoxUnit(1020, 0, "Background");

    public Engine_UiTheme Theme { get; set; }
    public bool HasShippedArt { get; private set; }
    public string LastReport { get; private set; } = string.Empty;

    Node3D _paper;
    /// <summary>
    /// Filled on the first ApplySlide call from "ordinal" metadata under the paper and never
    /// rebuilt, so nodes added later are not found.
    /// </summary>
    Dictionary<int, Node3D> _byOrdinal;

    /// <summary>Ordinals of the text slots, the paperbox and the paper.</summary>
    public sealed class Joins
    {
        /// <summary>
        /// Texts[i] holds the ordinal of MessageText{i+1}.
        /// </summary>
        public readonly int[] Texts = new int[TextSizes];
        public int PaperBox = -1, Paper = -1;
    }

    /// <summary>MessageText1..6, paperbox, paper; null if any is missing.</summary>
    public static Joins Resolve(Engine_UiScreen screen)
    {
        UiNode paper = Engine_UiStatedPanel.FindByName(screen.Roots, PaperName);
        UiNode box = Engine_UiStatedPanel.Child(paper, P("MessageBox"));
        UiNode paperBox = Engine_UiStatedPanel.Child(paper, P("paperbox"));
        // A missing paper, MessageBox or paperbox yields null rather than a partial Joins.
        if (paper == null || box == null || paperBox == null) return null;

        var j = new Joins { PaperBox = paperBox.Ordinal, Paper = paper.Ordinal };
        for (int i = 0; i < TextSizes; i++)
        {
            // Slot names are 1-based: i = 0 looks up MessageText1.
            UiNode t = Engine_UiStatedPanel.Child(box, P("MessageText") + $"{i + 1}");
            if (t == null) return null;
            j.Texts[i] = t.Ordinal;
        }
        return j;
    }

    public static Engine_UiMessageBox FromPatternBook(Engine_UiTheme book, string name = "MessageBox")
    {
        var view = new Engine_UiMessageBox { Name = name, Visible = false, Theme = book };
        // Without a book the view is still returned, hidden and without paper, so ShowStated and
        // Fit do nothing.
        if (book == null) { view.LastReport = "no pattern book — the box has no art"; return view; }

        int mounted = 0;
        foreach (string unit in new[] { DimName, PaperName })
        {
            var group = book.ArtSourceNode(unit, 0);
            var art = book.Art(unit, 0, false, true);
            // A unit lacking either its source group or its art is skipped and not counted.
            if (group == null || art == null) continue;
            art.Transform = Engine_UiTheme.CanvasTransform(group);
            Engine_UiStatedPanel.CoverWindow(art, unit);
            view.AddChild(art);
            // Only the paper is kept, since the slots and Action are all looked up under it.
            if (unit == PaperName) view._paper = art;
            mounted++;
        }
        // True only when both units were cloned; cloning only the paper reports 1/2 and leaves
        // this false.
        view.HasShippedArt = mounted == 2;
        view.LastReport = $"{mounted}/2 authored groups cloned";

        var action = view._paper?.GetNodeOrNull<Node3D>(P("MessageBox/Action"));
        if (action != null) action.Visible = false;
        return view;
    }

    /// <summary>Shows the body in the text slot <paramref name="textIndex"/>,
    /// applying the slide first when one is given.</summary>
    public void ShowStated(string body, int textIndex, BgfSlide size)
    {
        if (_paper == null || Theme == null) { LastReport = "no art — not standing in"; return; }
        // The slide runs before the slot loop, so the loop overrides any slide visibility for the
        // six slots.
        if (size != null) ApplySlide(size);

        for (int i = 0; i < TextSizes; i++)
        {
            var t = _paper.GetNodeOrNull<Node3D>(P("MessageBox/MessageText") + $"{i + 1}");
            // textIndex is zero-based: 0 shows MessageText1, and an index outside 0..5 hides all
            // six.
            if (t != null) t.Visible = i == textIndex;
        }
        var action = _paper.GetNodeOrNull<Node3D>(P("MessageBox/Action"));
        if (action != null) action.Visible = false;

        var mesh = _paper.GetNodeOrNull<MeshInstance3D>(P("MessageBox/MessageText") + $"{textIndex + 1}");
        // If the slot is not a MeshInstance3D, no text is set but the box is still shown.
        if (mesh != null) LastReport = Theme.SetMeshText(mesh, body);
        Visible = true;
    }

    /// <summary>Sets the body on the text slots from <paramref name="start"/> (1-based)
    /// and returns the zero-based index of the first one it fits in; -1 without art,
    /// 5 when none fits.</summary>
    public int Fit(string body, int start = 1)
    {
        if (_paper == null || Theme == null) return -1;
        // A start below 1 is raised to 1; the loop counts from 1, while the return value is
        // zero-based.
        for (int i = Math.Max(1, start); i <= TextSizes; i++)
        {
            var mesh = _paper.GetNodeOrNull<MeshInstance3D>(P("MessageBox/MessageText") + $"{i}");
            // A slot without "text_box" metadata has no cell size to compare against, so it is
            // skipped.
            if (mesh == null || !mesh.HasMeta("text_box")) continue;
            // The body is written into each slot tried, so slots that overflowed keep it as well.
            Theme.SetMeshText(mesh, body);
            var cell = (Vector2)mesh.GetMeta("text_box");
            float height = mesh.Mesh != null ? mesh.GetAabb().Size.Y : 0f;
            // A mesh with no Mesh counts as height 0 and fits; at slot 3, height 0.4 against
            // cell.Y 0.5 returns 2.
            if (height <= cell.Y) return i - 1;
        }
        // The same value as when slot 6 fits.
        return 5;
    }

    private void ApplySlide(BgfSlide slide)
    {
        void Index(Node node)
        {
            // A later node with the same ordinal replaces the earlier one in the map.
            if (node is Node3D n3 && n3.HasMeta("ordinal"))
                _byOrdinal[(int)n3.GetMeta("ordinal")] = n3;
            foreach (Node c in node.GetChildren())
                Index(c);
        }
        if (_byOrdinal == null)
        {
            _byOrdinal = [];
            Index(_paper);
        }
        uint attrPosX = Peldelix.Core.Engine_GameHash.AttributeId("position.x");
        uint attrPosY = Peldelix.Core.Engine_GameHash.AttributeId("position.y");
        uint attrScaX = Peldelix.Core.Engine_GameHash.AttributeId("scale.x");
        uint attrScaY = Peldelix.Core.Engine_GameHash.AttributeId("scale.y");
        uint attrRotZ = Peldelix.Core.Engine_GameHash.AttributeId("rotation.z");
        foreach (var e in slide.Entries)
        {
            // Unknown ordinals and the paper itself are left untouched.
            if (!_byOrdinal.TryGetValue(e.ElementOrdinal, out var n) || n == _paper) continue;
            // Visibility follows Active even for entries without commands.
            n.Visible = e.Active;
            if (e.Commands == null) continue;
            float? px = null, py = null, sx = null, sy = null, rz = null;
            foreach (var c in e.Commands)
            {
                if (c.Type != BgfValueType.Float) continue;
                if (c.Id == attrPosX) px = c.AsFloat();
                else if (c.Id == attrPosY) py = c.AsFloat();
                else if (c.Id == attrScaX) sx = c.AsFloat();
                else if (c.Id == attrScaY) sy = c.AsFloat();
                else if (c.Id == attrRotZ) rz = c.AsFloat();
            }
            if (rz.HasValue) Engine_UiSceneBuilder.SetLiveRotationZ(n, rz.Value);
            // Scale is applied only when both axes are present and positive, with z held at 1.
            if (sx is > 0 && sy is > 0) Engine_UiSceneBuilder.SetLiveScale(n, new Vector3(sx.Value, sy.Value, 1f));
            if (px.HasValue || py.HasValue)
            {
                // Positions place the pivot rather than the origin: with offset (2,0,0), position
                // (10,5,0) and px = 20, p is (12,5,0) and the new position is (18,5,0).
                Vector3 off = n.Transform.Basis * Engine_UiSceneBuilder.PivotOf(n);
                Vector3 p = n.Position + off;
                n.Position = new Vector3(px ?? p.X, py ?? p.Y, p.Z) - off;
            }
        }
    }
}
