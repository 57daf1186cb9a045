/*
 * Builds and runs the guest's heads-up screens. Build creates a screen fade, collects the HUD,
 * interaction, end-screen and screen-frame documents, and adds a presentations host that loads in
 * the background and whose Loaded event calls Stand. Stand stands each document that has no view
 * yet; when the "hud" document stands, its screen is logged for art that nothing covers and is
 * handed to the world icons. Each Frame switches the canvas viewport on or off, drives the fade,
 * and frames and gates every document, so Build must run before Frame.
 */
using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Game;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable3;

/// <summary>
/// The guest's heads-up screens: the HUD's element groups, the interaction screen's groups, the
/// end screens and the screen frames, each a <see cref="Fable3HudDocument"/> stood once the
/// presentations have loaded.
/// </summary>
public partial class Fable3Hud : Fable3Canvas
{
    /// <summary>
    /// The HUD document's groups.
    /// </summary>
    public static readonly Engine_HudLayout.GroupSubtree[] Groups =
    [
        new("TopBox", "QuestBox", null, 0f, true, "TopBoxRefined", false),
        new("Subtitles", "Subtitles", null, 0f, true, null, false),
        new("CornerBox", "Counters", null, 0f, true, null, false),
        new("dpad", "Dpad", null, 0f, true, null, false),
        new("dpad2", "Dpad2", null, 0f, true, null, false),
        new("ReceivedItems", "ReceivedItems", null, 0f, true, null, false),
        new("MoneyAlert", "MoneyAlert", null, 0f, true, null, false),
        new("MoneyAlertSecondPlayer", "MoneyAlertSecondPlayer", null, 0f, true, null, false),
        new("FollowerCollection", "FollowerCollection", null, 0f, true, null, false),
        new("FollowerCollection2", "FollowerCollection2", null, 0f, true, null, false),
        new("ObjectiveList", "ObjectiveList", null, 0f, true, null, false),
        new("RelationshipBar", "RelationshipBar", null, 0f, true, null, false),
        new("TargetNames", "TargetNames", null, 0f, true, null, false),
        new("JudgementConsequences", "JudgementConsequences", null, 0f, true, null, false),
        new("CrimeTimer", "CrimeTimer", null, 0f, true, null, false),
        new("JobMultiplier", "JobMultiplier", null, 0.5f, true, null, false),
        new("CrucibleMeter", "CrucibleMeter", null, 0f, true, null, false),
        new("ShardHealth", "ShardHealth", null, 0f, true, null, false),
        new("LookAt", "LookAt", null, 0f, true, null, false),
        new("DamageTaken", "DamageTaken", null, -0.5f, true, null, false),
        new("AbilitiesBox", "AbilitiesBox", null, 0f, true, "ExperianceDisplay", false),
    ];

    /// <summary>
    /// HUD elements drawn by other pieces than the groups.
    /// </summary>
    public static readonly string[] Owned = ["WorldIcons", "FillWorldIcon", "HeroOffScreenWorldIcon", "HenchmanOffScreenWorldIcon"];

    /// <summary>
    /// The interaction document's groups.
    /// </summary>
    public static readonly Engine_HudLayout.GroupSubtree[] InteractionGroups =
    [
        new("InteractionMenuRight", "InteractionButtons", null, 0f, true, "LowerElements", false),
        new("InteractionMenuScrollableList", "InteractionList", null, 0f, true, "LowerElements", false),
        new("InfoBox", "InteractionInfo", null, 0f, true, "LowerElements", false),
        new("TriggerButtons", "InteractionTriggers", null, 0f, true, "UpperElements", false),
        new("BumperButtons", "InteractionBumpers", null, 0f, true, "UpperElements", false),
        new("DyeingBar", "DyeingBar", null, 0f, true, "UpperElements", false),
        new("WeaponInfoPanel", "WeaponPanel", null, 0f, true, "MiddleElements", false),
        new("Bar", "MiniGameBar", null, 0f, true, "Layer", false),
    ];

    private readonly List<Fable3HudDocument> _documents = [];
    private Fable3Presentations _host;
    private Engine_UiScreenFade _fade;

    protected override void Build()
    {
        _fade = new Engine_UiScreenFade { Name = "ScreenFade" };
        AddChild(_fade);
        _documents.Add(new Fable3HudDocument("hud", Groups, true, false));
        _documents.Add(new Fable3HudDocument("interactionmode", InteractionGroups, false, false));
        _documents.AddRange(Fable3EndScreens.Documents());
        _documents.AddRange(Fable3ScreenFrames.Documents());
        _host = new Fable3Presentations { Name = "Presentations", LoadsInBackground = true };
        // Stand is hooked to Loaded before the host is added to Root, so the handler is in place
        // for any Loaded raised after that.
        _host.Loaded += Stand;
        Root.AddChild(_host);
    }

    /// <summary>
    /// Stands every document not yet stood; the HUD's screen is checked for uncut art and handed
    /// to the world icons.
    /// </summary>
    private void Stand()
    {
        // Returns without work if Build has not yet created the host.
        if (_host == null)
            return;
        foreach (var document in _documents)
        {
            // A document that already has a View is skipped, so a later Loaded stands only the
            // documents still without one. The uncut report and the world-icon hand-off run only
            // when the "hud" document's Stand call returns true.
            if (document.View == null && document.Stand(_host, Root) && document.Document == "hud")
            {
                var screen = _host.DocumentFor(document.Document);
                if (screen != null)
                {
                    ReportUncut(screen);
                    Fable3WorldIcons.UseHud(screen);
                }
            }
        }
    }

    protected override void Frame(double delta)
    {
        // The viewport is active only while no world cover is held, GameVideo.PlayedWithin(2) is
        // false and the splash is not showing.
        Engine_UiSceneBuilder.SetViewportActive(CanvasViewport,
            !GameWorld.CoverHeld && !GameVideo.PlayedWithin(2) && !Fable3Splash.Showing);
        _fade.Drive();
        var size = GetViewportRect().Size;
        foreach (var document in _documents)
        {
            // Each document is framed with the current viewport size. Both gates are then called
            // on every document in the list, not just on end screens or frames.
            document.Frame(size);
            Fable3EndScreens.Gate(document);
            Fable3ScreenFrames.Gate(document);
        }
    }

    /// <summary>
    /// Logs the layer's components with art that no group or owned piece draws.
    /// </summary>
    private static void ReportUncut(Engine_UiScreen screen)
    {
        // Ordinal set of the names counted as drawn: each group's name, the group's parent when it
        // has one, and the owned element names.
        var named = new HashSet<string>(StringComparer.Ordinal);
        foreach (var group in Groups)
        {
            named.Add(group.Name);
            if (group.Parent is { } parent)
                named.Add(parent);
        }
        named.UnionWith(Owned);

        var uncut = new List<string>();
        foreach (var node in screen.Nodes)
        {
            // Only components whose parent is named "Layer" are checked. One whose name is not in
            // the set is reported only if it or any descendant has a quad or text.
            if (node.Parent?.Name == "Layer" && node.Type == BgfElementType.Component
                && !named.Contains(node.Name) && HasArt(node))
                uncut.Add(node.Name);
        }
        // Nothing is logged when every such component is covered by a name in the set.
        if (uncut.Count != 0)
            GD.Print("[fable3-hud] not cut (drawn by no piece): " + string.Join(", ", uncut));
    }

    /// <summary>
    /// Depth-first search that returns true at the first node holding a quad or text. A node with
    /// neither and no children has no art.
    /// </summary>
    private static bool HasArt(UiNode node)
    {
        if (node.Quad != null || node.Text != null)
            return true;
        foreach (var child in node.Children)
        {
            if (HasArt(child))
                return true;
        }
        return false;
    }
}
