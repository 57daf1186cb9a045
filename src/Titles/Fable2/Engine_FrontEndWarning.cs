using Godot;
using Peldelix.Core;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable2;

/// <summary>
/// The frontend's own warning wallet, hidden until it is shown with a question.
/// </summary>
public partial class Engine_FrontEndWarning : Node3D
{
    /// <summary>The group inside the wallet that holds the prompt and the buttons.</summary>
    public const string GroupName = "dialog";

    /// <summary>The box that carries the question text.</summary>
    public const string BodyName = "yousure";

    /// <summary>The accept button.</summary>
    public const string ButtonName = "OK";

    /// <summary>The Cancel button on the two-button frame.</summary>
    public const string CancelName = "cancel";

    /// <summary>The glyph beside the Cancel button, shown along with it.</summary>
    public const string IconName = "icon_button_y";

    /// <summary>The hash of the blank glyph's texture path.</summary>
    public static readonly uint BlankGlyph = Engine_GameHash.ResourcePath("art\\gui\\frames\\blank.tex");

    /// <summary>Whether the group was copied out of this title's own presentation file.</summary>
    public bool HasShippedArt { get; private set; }

    /// <summary>What accepting this warning opens.</summary>
    public string AcceptOpens { get; set; }
    public bool AllowCancel { get; private set; }
    public string LastReport { get; private set; } = "not shown yet";

    /// <summary>One pointer click on the frame: accepted, declined, or nothing.</summary>
    public int Click()
    {
        // Returns 1 to accept, -1 to decline, 0 otherwise. Visible is tested first, so TakeLeft is
        // not called while the wallet is hidden.
        if (!Visible || !Engine_UiPointer.TakeLeft() || Engine_UiPointer.Canvas is not { } at) return 0;
        // A press the paper box takes wins, even over a button.
        if (Paper is { } paper && paper.Press(at)) return 0;
        // OK is tested before Cancel, so a point inside both bounds accepts.
        if (On(ButtonName, at)) return 1;
        // The glyph can be shown without cancel being allowed; a click on it then returns 0.
        return AllowCancel && (On(CancelName, at) || On(IconName, at)) ? -1 : 0;
    }

    /// <summary>
    /// Hidden nodes never match. Bounds grow 8 on each side, so a 100x20 button takes clicks across
    /// 116x36.
    /// </summary>
    bool On(string name, Vector2 at) =>
        Engine_UiTheme.FindByName(this, name) is Node3D n && n.IsVisibleInTree() &&
        Engine_UiPointer.CanvasBounds(n) is { } r && r.Grow(8).HasPoint(at);

    /// <summary>The wallet's paper box, or null without the group in it.</summary>
    public Engine_UiPaperBox Paper { get; private set; }

    /// <summary>Runs the text window while the dialog is shown.</summary>
    public void Scroll(float stick, int direction, double delta)
    {
        // Without shipped art there is no paper box and scrolling does nothing.
        if (Paper == null || !Visible) return;
        Paper.Pointer();
        Paper.Scroll(stick, direction, delta);
    }

    /// <summary>Let go of the text window, so the box settles straight away.</summary>
    public void Release() => Paper?.Release();

    /// <summary>
    /// Copies the title's own group under it, so the frame comes from the game's files.
    /// </summary>
    public static Engine_FrontEndWarning FromPresentation(Node3D group, string name = "Warning")
    {
        // The wallet starts hidden; Show makes it visible.
        Engine_FrontEndWarning wallet = new() { Name = name, Visible = false };
        if (group != null)
        {
            // A duplicate leaves the source group untouched. The name "Group" is what Show looks
            // up, and the copy stays visible so only the wallet's Visible governs showing.
            Node3D shown = (Node3D)group.Duplicate();
            shown.Name = "Group";
            shown.Visible = true;
            wallet.AddChild(shown);
            wallet.HasShippedArt = true;
            wallet.Paper = Engine_UiPaperBox.For(wallet, shown,
                Engine_UiTheme.FindByName(shown, ButtonName) as Node3D,
                Engine_UiTheme.FindByName(shown, "icon_button_a") as Node3D,
                Engine_UiTheme.FindByName(shown, CancelName) as Node3D,
                Engine_UiTheme.FindByName(shown, IconName) as Node3D);
        }
        return wallet;
    }

    /// <summary>
    /// Sets the body and button text. The Cancel and its glyph show only on the two-button
    /// frame, unless <paramref name="glyph"/> decides the glyph on its own.
    /// </summary>
    public void Show(Engine_UiTheme theme, string bodyTag, string buttonTag, bool twoButton,
        string? cancelTag = null, bool? glyph = null)
    {
        Node3D group = GetNodeOrNull<Node3D>("Group");
        // Without a theme, or without a resolution, the tag itself is displayed.
        string display = theme?.Resolve(bodyTag) ?? bodyTag;
        string body = SetText(theme, group, BodyName, display);

        if (Paper != null && group is { } shown &&
            Engine_UiTheme.FindByName(shown, BodyName) is MeshInstance3D box)
        {
            Paper.Layout(box, display);
            body += ", " + Paper.Report;
        }

        string button = SetText(theme, group, ButtonName, theme?.Resolve(buttonTag) ?? buttonTag);
        // A null cancelTag keeps the Cancel text already there.
        if (cancelTag != null) SetText(theme, group, CancelName, theme?.Resolve(cancelTag) ?? cancelTag);
        SetShown(group, CancelName, twoButton);
        // The glyph follows twoButton unless glyph is given.
        SetShown(group, IconName, glyph ?? twoButton);
        // Cancel is allowed by twoButton alone, whatever the glyph shows.
        AllowCancel = twoButton;
        Visible = true;
        LastReport = "body " + body + ", button " + button + ", " + (twoButton ? "two" : "one") + "-button";
    }

    static string SetText(Engine_UiTheme theme, Node3D group, string name, string display)
    {
        // Without a theme no text is set, and only the report is returned.
        if (theme == null) return "'" + name + "' has no theme";
        return group != null
            ? theme.SetMeshText(group, name, display)
            : "'" + name + "' NOT FOUND";
    }

    static void SetShown(Node3D group, string name, bool shown)
    {
        if (group != null && Engine_UiTheme.FindByName(group, name) is Node3D n) n.Visible = shown;
    }
}
