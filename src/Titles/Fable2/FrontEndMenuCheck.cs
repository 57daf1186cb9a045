using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Achievements;
using Peldelix.Ui;
using Environment = System.Environment;

namespace Peldelix.Titles.Fable2;

/// <summary>
/// Standalone harness for the guest's front-end root menu.
/// Builds the real <see cref="Engine_FrontEndMenu"/>, renders it through
/// <see cref="Engine_FrontEndMenuView"/> over the loaded backdrop, and lets the
/// arrow keys drive it — so the traversal, the labels, the enabled flags and the
/// authored hit regions can all be checked without booting the game. Keys 1–4
/// toggle the availability inputs (New Game ⇄ disabled, signed in, Downloadable
/// Content ⇄ disabled, a second language) and rebuild the view; A or Enter
/// activates the highlighted entry.
/// </summary>
public partial class FrontEndMenuCheck : Engine_UiPresentationHost
{
    private Engine_FrontEndMenu _menu;
    private Engine_FrontEndMenuView _view;
    private Engine_FrontEndCardChoice _cards;
    private Engine_FrontEndSaveCards _saveCards;
    private bool _started;
    private bool _signedIn;
    private int _saveCount;
    private uint _languageCount = 1;

    public override void _Ready()
    {
        base._Ready();
        Start();
    }

    protected override void OnLoaded() => Start();

    private void Start()
    {
        // Start is reached from both _Ready and OnLoaded, whichever comes first; this flag makes
        // the second call a no-op, so the view, cards and fan are only ever built and added once.
        if (_started)
        {
            return;
        }

        _started = true;
        // A named screen is shown from the backdrop, and its row art is used
        // as the template for the menu rows.
        string screen = Environment.GetEnvironmentVariable("PELDELIX_MENU_SCREEN") ?? string.Empty;
        // Without a template every row falls back to the text-only view.
        Node3D rowTemplate = null;
        // The row template is looked for only when a screen is named, ShowByName succeeds and a
        // built backdrop exists. In every other case the parked camera is used and the rows stay
        // text only.
        if (screen.Length > 0 && ShowByName(screen) && Built != null)
        {
            rowTemplate = Engine_FrontEndMenuView.FindRowTemplate(Built);
            GD.Print(rowTemplate == null
                ? $"[menu-check] '{screen}' is up but carries no 'Buttons' component group — rows will be text only"
                : $"[menu-check] cloning row art from '{rowTemplate.Name}' under {screen}");
            // Hide the backdrop's own button group so it does not overlap the page.
            if (Engine_UiTheme.FindByName(Built, "Buttons") is Node3D stale)
            {
                stale.Visible = false;
            }

            // The whole parent chain of the template, root last, with each
            // node's local and world depth.
            for (Node probe = rowTemplate; probe is Node3D node; probe = probe.GetParent())
            {
                GD.Print($"[menu-check]   menu chain {node.Name} z={node.Position.Z:F1} " +
                    $"worldZ={node.GlobalPosition.Z:F1}");
            }
        }
        else
        {
            // No named screen: show the backdrop through its parked camera.
            Engine_UiSceneBuilder.ActivateCamera(this);
        }

        // What an authored screen document carries — element kinds, attribute
        // ids, and every animation's target and keyframes.
        // PELDELIX_MENU_DUMP_DOC names the document to read.
        string dump = Environment.GetEnvironmentVariable("PELDELIX_MENU_DUMP_DOC");
        if (dump is { Length: > 0 })
        {
            Engine_UiScreen doc = DocumentFor(dump);
            if (doc == null)
            {
                GD.Print($"[menu-check] no document for '{dump}'");
            }
            else
            {
                GD.Print($"[doc] {doc.Document.Animations.Length} animation track(s), " +
                    $"section {doc.Document.AnimationSectionSize} bytes, counts " +
                    $"{string.Join(",", doc.Document.MemoryCounts)}");
                // The attribute ids the first track's target element carries,
                // with the one the track animates marked.
                if (doc.Document.Animations.Length > 0)
                {
                    BgfAnimation probe = doc.Document.Animations[0];
                    // A negative ordinal or one past the node list is skipped here, and below it
                    // is printed as "#n" instead of a name.
                    if (probe.ElementOrdinal >= 0 && probe.ElementOrdinal < doc.Nodes.Length)
                    {
                        List<string> attrs = new();
                        foreach (BgfAttribute attr in doc.Nodes[probe.ElementOrdinal].Element.Attributes)
                        {
                            attrs.Add($"0x{attr.Id:X}:{attr.Type}" +
                                (attr.Id == probe.AttributeId ? "<==MATCH" : string.Empty));
                        }

                        GD.Print($"[doc]   target element attrs: {string.Join(" ", attrs)}");
                    }
                }
                int shown = 0;
                foreach (BgfAnimation anim in doc.Document.Animations)
                {
                    // The counter is raised before the test, so exactly the first eight tracks are
                    // printed and the rest are left out.
                    if (++shown > 8)
                    {
                        break;
                    }

                    string target = anim.ElementOrdinal >= 0 && anim.ElementOrdinal < doc.Nodes.Length
                        ? doc.Nodes[anim.ElementOrdinal].Name
                        : $"#{anim.ElementOrdinal}";
                    string times = anim.Keys.Length > 0
                        ? $" t[{anim.Keys[0].Time:0}..{anim.Keys[^1].Time:0}] " +
                          $"v[{anim.Keys[0].Value:0.##}..{anim.Keys[^1].Value:0.##}]"
                        : string.Empty;
                    GD.Print($"[doc]   anim on '{target}' attr=0x{anim.AttributeId:X} " +
                        $"keys={anim.Keys.Length} active={anim.ActiveOnLoad} " +
                        $"dyn={anim.Dynamic}" + times);
                }

                foreach (UiNode node in doc.Nodes)
                {
                    if (node.Parent == null)
                    {
                        // Only parentless nodes start a dump. With a depth of 14, fifteen levels
                        // are printed in full before deeper children are only counted.
                        Dump(node, string.Empty, 14);
                    }
                }
            }
        }

        // The element structure under the row template, printed only when
        // PELDELIX_MENU_DUMP_ROWS asks for it.
        if (rowTemplate != null && Environment.GetEnvironmentVariable("PELDELIX_MENU_DUMP_ROWS") == "1")
        {
            DumpStructure(rowTemplate, string.Empty);
        }

        // The pause variant builds the hero menu from the named page's own art.
        if (Environment.GetEnvironmentVariable("PELDELIX_MENU_PAUSE") == "1" && screen.Length > 0)
        {
            Engine_UiTheme artBook = PatternBookFor(screen);
            Node3D buttons = artBook?.ArtSourceNode("Buttons");
            Node3D template = buttons == null ? null : Engine_FrontEndMenuView.RowTemplateIn(buttons);
            Vector2 rowAnchor = Vector2.Zero;
            if (buttons != null)
            {
                Vector3 origin = Engine_UiTheme.CanvasTransform(buttons).Origin;
                rowAnchor = new Vector2(origin.X, origin.Y);
            }

            Transform3D? cursorPose = null;
            Node3D cursorSocket = artBook?.ArtSourceNode("MenuHighlight");
            if (cursorSocket != null)
            {
                // The highlight is authored in the backdrop's canvas space; it
                // is made relative to the row group's anchor.
                Transform3D canvas = Engine_UiTheme.CanvasTransform(cursorSocket);
                // Worked example: a highlight at canvas (300,200) under a row anchor of (100,50)
                // becomes (200,150), because the view itself is placed at the anchor.
                canvas.Origin -= new Vector3(rowAnchor.X, rowAnchor.Y, 0);
                cursorPose = canvas;
            }

            _menu = Engine_PauseMenu.BuildHero(false);
            _view = new Engine_FrontEndMenuView
            {
                Name = "PauseMenu",
                ScreenId = 0,
                Theme = artBook,
                RowTemplate = template,
                CursorTemplate = artBook?.Art("MenuHighlight"),
                CursorPose = cursorPose,
            };
            AddChild(_view);
            _view.Bind(_menu);
            // This z of 400 is the same depth the optional page book is placed at.
            _view.Position = new Vector3(rowAnchor.X, rowAnchor.Y, 400);

            // The pool group's mask: its accumulated position and size.
            Engine_UiScreen doc = DocumentFor(screen);
            if (doc != null)
            {
                UiNode poolGroup = Engine_ExpandableMenuItems.FindGroup(doc);
                if (poolGroup != null)
                {
                    // A group whose ordinal lies past the end of MaskByOrdinal counts as having no
                    // mask (-1), just like a stored -1.
                    int maskOrdinal = poolGroup.Ordinal < doc.MaskByOrdinal.Length
                        ? doc.MaskByOrdinal[poolGroup.Ordinal] : -1;
                    if (maskOrdinal >= 0 && maskOrdinal < doc.Nodes.Length)
                    {
                        UiNode mask = doc.Nodes[maskOrdinal];
                        float maskX = 0f, maskY = 0f;
                        // The mask's centre is the sum of its own position and every ancestor's.
                        // For example, (10,5) under a group at (100,50) under a root at (0,0)
                        // gives (110,55).
                        for (UiNode up = mask; up != null; up = up.Parent)
                        {
                            maskX += up.PositionX;
                            maskY += up.PositionY;
                        }

                        // Size is printed as 100 times the scale, so a scale of 2.5 shows as 250.
                        GD.Print($"[menu-check] pool mask: '{mask.Name}' ord={maskOrdinal} " +
                            $"centre=({maskX:0},{maskY:0}) size=({100f * mask.ScaleX:0}x{100f * mask.ScaleY:0})");
                    }
                    else
                    {
                        GD.Print("[menu-check] pool mask: NONE");
                    }
                }
            }

            GD.Print($"[menu-check] PAUSE MODE: book={(artBook == null ? "NULL" : "built")} " +
                $"template={(template == null ? "NULL" : "cloned")} anchor=({rowAnchor.X},{rowAnchor.Y}) " +
                $"cursor={(cursorPose == null ? "fallback" : "authored")} " +
                $"fonts={(artBook?.Fonts == null ? "MISSING" : "bound")} " +
                $"strings={(artBook?.Strings == null ? "MISSING" : "bound")}");

            // Opt-in: the page's own document drawn as an owned book in front
            // of the menu plane.
            if (Environment.GetEnvironmentVariable("PELDELIX_MENU_BOOK") == "1")
            {
                // The backdrop stands down while the page book is shown.
                if (Built != null)
                {
                    // Hiding the backdrop here is undone by closing a card or the save fan, which
                    // always sets it visible again.
                    Built.Visible = false;
                }

                Engine_UiOwnedBook overlay = new()
                {
                    Name = "PauseBook",
                    Book = artBook,
                    Document = DocumentFor(screen),
                    Position = new Vector3(0f, 0f, 400f),
                };
                overlay.Build();
                AddChild(overlay);
            }
        }
        else
        {
            _menu = BuildMenu();
            _view = new Engine_FrontEndMenuView
            {
                Name = "FrontEndMenuView",
                Theme = Theme,
                RowTemplate = rowTemplate,
            };
            AddChild(_view);
            _view.Bind(_menu);
        }

        BuildCardChoice();
        BuildSaveCards();

        GD.Print(Theme?.Describe() ?? "[menu-check] no theme — the host never loaded game data");
        GD.Print(_view.Describe());

        string open = Environment.GetEnvironmentVariable("PELDELIX_MENU_OPEN") ?? string.Empty;
        // Any value starting with "card" opens the card. "card-boy" steps left and "card-girl"
        // steps right. A bare "card" opens the card without a second description.
        if (open.StartsWith("card", StringComparison.Ordinal))
        {
            OpenCards();
            if (open == "card-boy")
            {
                _cards?.Navigate(-1);
            }
            else if (open == "card-girl")
            {
                _cards?.Navigate(1);
            }

            if (_cards != null && open != "card")
            {
                GD.Print("[menu-check] " + _cards.Describe());
            }
        }
        else if (open == "achievements")
        {
            // An unset XDBF variable is passed on as an empty path rather than null.
            Engine_UiSource.Current = new FileAchievementSource(
                Environment.GetEnvironmentVariable("PELDELIX_ACHIEVEMENTS_XDBF")
                    ?? string.Empty);
            Engine_Achievements.StorePathOverride =
                Environment.GetEnvironmentVariable("PELDELIX_ACHIEVEMENTS_STORE");
            Engine_Achievements.Drive();
            GD.Print($"[menu-check] achievements: {Engine_Achievements.Report}");
            foreach (AchievementDefinition definition in Engine_Achievements.Definitions)
            {
                GD.Print($"[menu-check]   #{definition.Id} '{definition.Name}' " +
                    $"{definition.Gamerscore}G image={definition.ImageId} " +
                    $"unlocked={Engine_Achievements.IsUnlocked(definition.Id)} " +
                    $"icon={(Engine_Achievements.Icon(definition.Id) == null ? "none" : "png")}");
            }

            GD.Print($"[menu-check] achievements: {Engine_Achievements.UnlockedCount} of " +
                $"{Engine_Achievements.TotalCount} unlocked");
            // The page is fed the way the instance would be — by value,
            // texture and switch — for either one record or the whole list.
            if (GetNodeOrNull<Engine_UiOwnedBook>("PauseBook") is { } page)
            {
                Engine_UiScreen document = DocumentFor(screen);
                if (document != null)
                {
                    string focus = Environment.GetEnvironmentVariable(
                        "PELDELIX_ACHIEVEMENTS_ROW") ?? string.Empty;
                    // A numeric row id selects one record and anything else selects the whole
                    // list. The id is split into 16-bit halves, e.g. 0x12345 gives IdLow 0x2345
                    // and IdHigh 0x1. The unsigned shift keeps the high half right for ids above
                    // int.MaxValue.
                    Engine_UiExpandableMenu.Item targeted = uint.TryParse(focus, out uint id)
                        ? new Engine_UiExpandableMenu.Item(
                            $"Achievement:{id}", $"Achievement {id}", null)
                        {
                            EventType = 150,
                            IdLow = (int)id & 0xFFFF,
                            IdHigh = ((int)id >>> 16) & 0xFFFF,
                        }
                        : new Engine_UiExpandableMenu.Item(
                            "Achievements", "Achievements", null)
                        {
                            EventType = 150,
                        };
                    page.HostValues = Engine_UiAchievementPage.Values(targeted);
                    page.HostTextures = Engine_UiAchievementPage.Textures(targeted);
                    page.HostActive = Engine_UiAchievementPage.Active(targeted);
                    // The whole document runs, so nothing is masked.
                    bool[] all = new bool[document.Nodes.Length];
                    System.Array.Fill(all, true);
                    page.SetLive(null, null, all);
                    GD.Print($"[menu-check] achievement page for '{targeted.Name}': " +
                        $"{page.HostValues.Count} value(s), {page.HostTextures.Count} " +
                        $"texture(s), {page.HostActive.Count} switch(es)");
                }
            }
        }
        else if (open == "saves")
        {
            OpenSaveCards();
            // PELDELIX_MENU_SAVE_NAV=n steps the fan n slots right before the shot.
            if (int.TryParse(Environment.GetEnvironmentVariable("PELDELIX_MENU_SAVE_NAV"), out int steps))
            {
                // A zero or negative count steps nothing, though the line below is still printed.
                // An unparsable value skips the block entirely.
                for (int i = 0; i < steps; i++)
                {
                    _saveCards?.Navigate(1, 1d);
                    // Settle the step before the next one, so the shot shows
                    // the fan at rest rather than mid-flight.
                    _saveCards?.Navigate(0, 1d);
                }

                GD.Print($"[menu-check] stepped right {steps}x — {_saveCards?.Describe()}");
            }
        }

        // This check comes after the screens above are opened, so it can only hide the backdrop
        // further. Opening the card or fan hides it anyway.
        if (Environment.GetEnvironmentVariable("PELDELIX_MENU_BACKDROP") == "0" && Built != null)
        {
            Built.Visible = false;
        }

        // Each step is given a full second of delta so it completes at once, unlike the per-frame
        // deltas in _Process.
        if (int.TryParse(Environment.GetEnvironmentVariable("PELDELIX_MENU_NAV"), out int downs))
        {
            for (int i = 0; i < downs; i++)
            {
                _view.Navigate(1, 1d);
            }

            GD.Print($"[menu-check] stepped down {downs}x — {_view.Describe()}");
        }

        if (Environment.GetEnvironmentVariable("PELDELIX_MENU_ACTIVATE") == "1")
        {
            // An activation that exits the flow says so; anything else — an
            // expand, a flyout, a host-only page — is this harness's to show.
            string posted = _view.Activate();
            GD.Print($"[menu-check] activated — " +
                (posted != null ? posted : "handled here") + "\n" + _view.Describe());
        }

        // The capture is requested last so the shot reflects every option above. Being async void,
        // it returns at its first await and lets Start finish.
        CaptureIfRequested();

        static void Dump(UiNode node, string indent, int depth)
        {
            string content = node.Quad != null
                ? " QUAD tex='" + node.Quad.TexturePath + "'"
                : node.Text != null ? " TEXT '" + node.Text.Tag + "'" : string.Empty;
            GD.Print($"[doc] {indent}{node.Name} [{node.Type}] ord={node.Ordinal} " +
                $"pos=({node.PositionX:0.#},{node.PositionY:0.#},{node.PositionZ:0.#}) " +
                $"scale=({node.ScaleX:0.##},{node.ScaleY:0.##}){content}");
            // At zero depth the node itself is still printed; only its children are reduced to a
            // count.
            if (depth <= 0)
            {
                if (node.Children.Count > 0)
                {
                    GD.Print($"[doc] {indent}  ... {node.Children.Count} child(ren)");
                }

                return;
            }

            foreach (UiNode child in node.Children)
            {
                Dump(child, indent + "  ", depth - 1);
            }
        }

        static void DumpStructure(Node node, string indent)
        {
            if (node is Node3D spatial)
            {
                // Authored element_type metadata is preferred over the node's CLR type name when
                // both are present.
                string kind = node.HasMeta("element_type")
                    ? (string)node.GetMeta("element_type") : node.GetType().Name;
                GD.Print($"[menu-check] row-depth {indent}{node.Name} [{kind}] " +
                    $"z={spatial.Position.Z:F2} pos=({spatial.Position.X:F1},{spatial.Position.Y:F1})");
            }

            foreach (Node child in node.GetChildren())
            {
                DumpStructure(child, indent + "  ");
            }
        }
    }

    private void BuildCardChoice()
    {
        Node3D cards = Built == null ? null : Engine_FrontEndCardChoice.FindGroup(Built);
        _cards = Engine_FrontEndCardChoice.FromPresentation(cards, "HeroCard");
        AddChild(_cards);
        GD.Print("[menu-check] " + _cards.Describe() +
            (cards == null ? " (no 'choosecard' group in the backdrop)" : string.Empty));

        DumpFaces(_cards.BoyTemplate, "boy");
        DumpFaces(_cards.GirlTemplate, "girl");
    }

    private static void DumpFaces(Node card, string which)
    {
        if (card == null)
        {
            return;
        }

        DumpFacesRecurse(card);

        void DumpFacesRecurse(Node node)
        {
            if (node is Node3D spatial)
            {
                string quad = spatial is MeshInstance3D mesh
                    ? $"alpha={Engine_UiSceneBuilder.QuadOpacity(mesh):F2} " +
                      $"prio={mesh.MaterialOverride?.RenderPriority ?? 0} vis={mesh.Visible}"
                    : string.Empty;
                string texture = spatial is MeshInstance3D textured && textured.HasMeta("texture_path")
                    ? (string)textured.GetMeta("texture_path") : string.Empty;
                GD.Print($"[menu-check]   {which}/{spatial.Name} z={spatial.Position.Z:F3} " +
                    $"worldZ={spatial.GlobalPosition.Z:F3} " +
                    $"rotY={Mathf.RadToDeg(spatial.Rotation.Y):F1}deg {quad} {texture}");
            }

            foreach (Node child in node.GetChildren())
            {
                DumpFacesRecurse(child);
            }
        }
    }

    private void BuildSaveCards()
    {
        Node3D pages = Built == null ? null : Engine_FrontEndSaveCards.FindPage(Built);
        _saveCards = Engine_FrontEndSaveCards.FromPresentation(pages, "SaveCards");
        _saveCards.Theme = Theme;
        AddChild(_saveCards);
        GD.Print("[menu-check] " + _saveCards.Describe() +
            (pages == null ? " (no 'loadgame' page in the backdrop)" : string.Empty));
    }

    /// <summary>
    /// Hands the fan a stand-in save set: this harness has no guest, so the
    /// records are synthetic. PELDELIX_MENU_SAVES sets how many (three by default,
    /// six at most).
    /// </summary>
    private void OpenSaveCards()
    {
        if (_saveCards == null)
        {
            return;
        }

        // An unparsable value gives three saves and a negative one gives none. The loop caps the
        // count at six, so 10 yields six records.
        int requested = int.TryParse(Environment.GetEnvironmentVariable("PELDELIX_MENU_SAVES"),
            out int n) ? n : 3;
        List<Engine_FrontEndSaveCards.Save> saves = new();
        for (int i = 0; i < requested && i < 6; i++)
        {
            saves.Add(new Engine_FrontEndSaveCards.Save(
                $"Save {i + 1} — stand-in, no guest", null));
        }

        _saveCards.SetSaves(saves, 1);
        _saveCards.Reset();
        _saveCards.Visible = true;
        if (_view != null)
        {
            _view.Visible = false;
        }

        if (Built != null)
        {
            Built.Visible = false;
        }

        GD.Print($"[menu-check] opened the load fan — {_saveCards.Describe()}");
    }

    /// <summary>
    /// Closing always restores the menu view and the backdrop, whatever hid them before.
    /// </summary>
    private void CloseSaveCards()
    {
        if (_saveCards != null)
        {
            _saveCards.Visible = false;
        }

        if (_view != null)
        {
            _view.Visible = true;
        }

        if (Built != null)
        {
            Built.Visible = true;
        }
    }

    /// <summary>
    /// Puts the backdrop and the menu view out of the way and brings the gender
    /// card up, so the card's faces are not drawn across the menu.
    /// </summary>
    private void OpenCards()
    {
        if (_cards == null)
        {
            return;
        }

        _cards.Reset();
        _cards.Visible = true;
        if (_view != null)
        {
            _view.Visible = false;
        }

        if (Built != null)
        {
            Built.Visible = false;
        }

        GD.Print("[menu-check] opened the gender card — " + _cards.Describe());
    }

    /// <summary>
    /// As with the save fan, closing makes the view and backdrop visible regardless of earlier
    /// hiding.
    /// </summary>
    private void CloseCards()
    {
        if (_cards != null)
        {
            _cards.Visible = false;
        }

        if (_view != null)
        {
            _view.Visible = true;
        }

        if (Built != null)
        {
            Built.Visible = true;
        }
    }

    /// <summary>
    /// Writes the viewport to PELDELIX_MENU_SHOT once it has drawn, then quits.
    /// Two frames are waited out first so layout and backdrop placement have
    /// settled.
    /// </summary>
    private async void CaptureIfRequested()
    {
        string target = Environment.GetEnvironmentVariable("PELDELIX_MENU_SHOT");
        if (string.IsNullOrEmpty(target))
        {
            return;
        }

        // Two FramePostDraw waits: the first frame may still be mid-layout, so the image is read
        // only after the second has drawn.
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        Error error = GetViewport().GetTexture().GetImage().SavePng(target);
        GD.Print(error == Error.Ok ? $"[menu-check] wrote {target}" : $"[menu-check] screenshot failed: {error}");
        // The process exits with code 0 whether or not the PNG was written.
        GetTree().Quit(0);
    }

    /// <summary>
    /// The root menu as the runtime builds it, with a host-only "Extras"
    /// screen added under it. Every child of that screen is host-only: none of
    /// them asks the game for anything.
    /// </summary>
    private Engine_FrontEndMenu BuildMenu()
    {
        Engine_FrontEndMenu menu = Fable2FrontEndRoot.BuildRoot();

        // At build time the mapping runs before Extras is added. Later toggles re-run it on the
        // menu with Extras present.
        ApplyAvailability(menu);
        menu.Add(BuildCustomScreen());
        return menu;
    }

    private static Engine_UiExpandableMenu.Item BuildCustomScreen()
    {
        Engine_UiExpandableMenu.Item screen =
            new("Extras", "Extras", null) { HostOnly = true };
        foreach (string label in new[] { "Renderer", "Mods", "Multiplayer" })
        {
            // Each row gets both links, Parent on the row and an entry in Children; the item types
            // shown do not set one from the other.
            Engine_UiExpandableMenu.Item row = new(label, label, null) { Parent = screen };
            screen.Children.Add(row);
        }

        return screen;
    }

    /// <summary>
    /// The service-derived facts this check can stand in for, handed to the one
    /// function that owns the mapping — so the check and the runtime cannot
    /// drift apart. Applied at build time; the harness's toggle keys rebuild
    /// through it.
    /// </summary>
    private void ApplyAvailability(Engine_FrontEndMenu menu)
    {
        // EnumeratedSaves and Count both come from _saveCount, and a limit of 6 matches the
        // six-save cap in OpenSaveCards.
        Fable2FrontEndRoot.ApplyAvailability(menu,
            new Engine_UiModel.FrontEndModel(_signedIn, 0, _languageCount,
                LanguageIndex: 0, HasNewDownloadableContent: false, MenuIsUp: true, MenuState: 0, TitleState: 0,
                CanPressA: true, LoadCardCursor: 0, EnumeratedSaves: (uint)_saveCount),
            new Engine_UiModel.SaveState(SignedIn: _signedIn, Count: _saveCount, Limit: 6));
    }

    public override void _Process(double delta)
    {
        // Both stay null until Start has run, so frames before that do nothing.
        if (_menu == null || _view == null)
        {
            return;
        }

        // While a card is up, left/right drive the card rather than the root
        // menu behind it.
        if (_cards is { Visible: true })
        {
            int horizontal = 0;
            if (Input.IsKeyPressed(Key.Left))
            {
                horizontal = -1;
            }
            else if (Input.IsKeyPressed(Key.Right))
            {
                horizontal = 1;
            }

            if (_cards.Navigate(horizontal))
            {
                GD.Print(_cards.Describe());
            }

            return;
        }

        // The save fan is stepped by the same horizontal keys.
        if (_saveCards is { Visible: true })
        {
            int axis = 0;
            if (Input.IsKeyPressed(Key.Left))
            {
                axis = -1;
            }
            else if (Input.IsKeyPressed(Key.Right))
            {
                axis = 1;
            }

            if (_saveCards.Navigate(axis, delta))
            {
                GD.Print(_saveCards.Describe());
            }

            return;
        }

        int vertical = 0;
        if (Input.IsKeyPressed(Key.Down))
        {
            vertical = 1;
        }
        else if (Input.IsKeyPressed(Key.Up))
        {
            vertical = -1;
        }

        // Navigate is called every frame, even when no key is held, and is given the frame delta.
        if (_view.Navigate(vertical, delta))
        {
            GD.Print(_view.Describe());
        }
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        // Only fresh presses count; key repeats while a key is held are dropped, so one press acts
        // once.
        if (_menu == null || _view == null || @event is not InputEventKey { Pressed: true, Echo: false } key)
        {
            return;
        }

        // The gender card answers before the menu keys do: A/Enter commit the
        // hero, B/Escape back out without committing anything.
        if (_cards is { Visible: true })
        {
            switch (key.Keycode)
            {
                case Key.A:
                case Key.Enter:
                case Key.KpEnter:
                    string dispatch = _cards.Activate();
                    // A null result leaves the card open so a side can still be picked.
                    if (dispatch != null)
                    {
                        CloseCards();
                        GD.Print($"[menu-check] would dispatch '{dispatch}' to the guest");
                    }
                    else
                    {
                        GD.Print("[menu-check] A with neither card up does nothing — " +
                            "the guest's own A arm has no case for substate 2");
                    }

                    break;
                case Key.B:
                case Key.Escape:
                    CloseCards();
                    GD.Print("[menu-check] cancelled the gender card — back to the menu");
                    break;
            }

            return;
        }

        // The save fan answers the same keys, committing or dismissing the
        // carousel.
        if (_saveCards is { Visible: true })
        {
            switch (key.Keycode)
            {
                case Key.A:
                case Key.Enter:
                case Key.KpEnter:
                    int committed = _saveCards.Activate();
                    // A negative index means nothing was committed; the fan stays open.
                    if (committed < 0)
                    {
                        GD.Print("[menu-check] A on an empty fan does nothing — " +
                            "there is no save to commit, and the guest would never " +
                            "have opened the carousel");
                        break;
                    }

                    CloseSaveCards();
                    GD.Print($"[menu-check] would post 'LoadSave:{committed}' to the guest");
                    break;
                case Key.B:
                case Key.Escape:
                    CloseSaveCards();
                    GD.Print("[menu-check] cancelled the load fan — back to the menu");
                    break;
            }

            return;
        }

        // B/Escape back out off a screen first, then off the list, and say when
        // that would have left the front end.
        switch (key.Keycode)
        {
            case Key.B:
            case Key.Escape:
                if (_view.Back())
                {
                    GD.Print($"[menu-check] backed out to depth {_view.Depth}");
                }
                else
                {
                    GD.Print("[menu-check] nothing to back out of — the front end would leave the screen here");
                }

                GD.Print(_view.Describe());
                break;
            case Key.Key1:
            case Key.Key2:
            case Key.Key3:
            case Key.Key4:
                // Key1 to Key4 are consecutive key codes, so this yields indices 0 to 3.
                Toggle((int)(key.Keycode - Key.Key1));
                break;
            case Key.A:
            case Key.Enter:
            case Key.KpEnter:
                // Activate runs first, and an opened screen found afterwards takes precedence over
                // any posted string. Only "HeroCard" is opened here; other names are only printed.
                string posted = _view.Activate();
                {
                    // An entry that opens one of the screens this harness
                    // stands in for is shown here rather than posted.
                    string opened = _view.TakeOpenedScreen();
                    if (opened != null)
                    {
                        GD.Print($"[menu-check] the entry opens screen '{opened}'");
                        switch (opened)
                        {
                            case "HeroCard":
                                OpenCards();
                                break;
                        }

                        // This break leaves the outer key switch, so the dispatch message below is
                        // not printed.
                        break;
                    }

                    GD.Print(posted == null
                        ? $"[menu-check] handled here (expand, submenu or host-only) depth={_view.Depth}\n{_view.Describe()}"
                        : $"[menu-check] would dispatch '{posted}' to the guest");
                }

                break;
        }
    }

    private void Toggle(int index)
    {
        if (_menu == null || _view == null)
        {
            return;
        }

        string label;
        switch (index)
        {
            case 0:
            case 2: // New Game and Downloadable Content are the conditioned plain entries.
                label = index == 0 ? "New Game" : "Downloadable Content";
                Engine_UiExpandableMenu.Item item = _menu.Find(label);
                if (item == null)
                {
                    return;
                }

                item.Available = !item.Available;
                break;
            case 1:
                label = "Load Game"; // signing in (or signing out) re-enables the load
                _signedIn = !_signedIn;
                // Signing in gives one save and signing out gives none, so Load Game follows the
                // sign-in state.
                _saveCount = _signedIn ? 1 : 0;
                break;
            case 3:
                label = "Language"; // a second language puts the Language flyout back
                // This flips between one and two languages; any count above one goes back to one.
                _languageCount = _languageCount > 1 ? 1u : 2u;
                break;
            default:
                return;
        }

        // The mapping is re-applied before Refresh so the view redraws from the updated
        // availability.
        ApplyAvailability(_menu);
        _view.Refresh();
        GD.Print($"[menu-check] toggled '{label}'\n{_view.Describe()}");
    }
}
