/*
 * Stands up a data-driven screen lazily. Build runs from Open and again on every Drive frame. It
 * claims or ensures a book, sizes an all-true drawn-node array from the presentation document, and
 * creates a menu view under the host's menu layer, bound to the template's menu. While the screen
 * is open, Drive is called each frame: it places the book and view above the caller's depth,
 * navigates, handles back, fills the detail page for the highlighted row, and then runs accept.
 * Close only hides the screen, while Forget also frees the view and drops all built state, so the
 * next Build starts over.
 */
using System.Collections.Generic;
using Godot;
using Peldelix.Host;

namespace Peldelix.Ui;

/// <summary>
/// One host-drawn screen, data-driven: the id it stands for, the presentation it stands in
/// (a pattern book), the menu that enumerates it, and the detail page the highlighted row
/// drives. Construction, navigation, activation and dismissal need no screen-specific code.
/// </summary>
public sealed class Engine_UiHostScreen
{
    private Engine_FrontEndMenu _menu;
    private Engine_UiMenuTemplate _template;
    private Engine_FrontEndMenuView _view;
    private Engine_UiOwnedBook _book;
    private bool[] _drawn;
    /// <summary>
    /// Keeps the view's default anchor until Build reads the origin of the button pool's canvas.
    /// The cursor pose is stored relative to this anchor.
    /// </summary>
    private Vector3 _anchor = Engine_FrontEndMenuView.CanvasAnchor;

    public Engine_UiHostScreen(uint screenId) { ScreenId = screenId; }
    public uint ScreenId { get; }
    /// The presentation host: the menu layer, documents and pattern books.
    public Engine_UiPresentationHost Host { get; set; }
    /// The book set the screen's book is claimed from.
    public Engine_UiBookSet Books { get; set; }
    /// A <c>LockedRows</c> menu's rendering flag.
    public bool LockedRowsSlate { get; init; }
    /// Hide the row's rating strip.
    public bool HideRatingStrip { get; init; }

    public bool IsOpen { get; private set; }
    public int Player { get; private set; }
    public Engine_UiExpandableMenu.Item Highlighted => _menu?.Highlighted;
    public Engine_FrontEndMenuView View => _view;
    private Engine_UiScreenTemplate Record => Engine_UiTemplates.Screen(ScreenId);

    public bool Open(int player = 0)
    {
        // When Build fails, the screen stays closed and no open event is raised.
        if (!Build()) return false;
        Player = player;
        IsOpen = true;
        Engine_UiModMenus.RaiseHostScreen(ScreenId, player, true);
        return true;
    }

    public void Close()
    {
        // The close event fires only on the open-to-closed transition, so repeated Close calls
        // raise it once.
        if (IsOpen) Engine_UiModMenus.RaiseHostScreen(ScreenId, Player, false);
        IsOpen = false;
        if (_view != null && GodotObject.IsInstanceValid(_view)) _view.Visible = false;
        if (_book != null && GodotObject.IsInstanceValid(_book)) _book.Visible = false;
    }

    public void Forget()
    {
        Close();
        // The view is freed, but the book is only dropped. The next Build claims or ensures a book
        // again.
        if (_view != null && GodotObject.IsInstanceValid(_view)) _view.QueueFree();
        _view = null;
        _book = null;
        _menu = null;
        _template = null;
        _drawn = null;
    }

    /// The caller's frame. Draws the screen, navigates, and returns the open state;
    /// accept activates the highlighted row through <c>Engine_UiCommands</c>, and
    /// back closes like B anywhere else.
    public bool Drive(int direction, bool accept, bool back, double delta, float baseZ)
    {
        // Build runs every frame, so a book or view that Godot has freed since the last frame is
        // rebuilt here instead of being used.
        if (!IsOpen || !Build()) return false;
        // Depths stack above the caller's base. For example, with baseZ 0 the book sits at z 1250
        // and the list at 1000 plus the record's ListLift.
        var shell = baseZ + 1000f;
        _book.Position = new Vector3(0f, 0f, shell + 250f);
        _book.Visible = true;
        _view.Position = new Vector3(_anchor.X, _anchor.Y, shell + (Record?.ListLift ?? 250f));
        _view.Visible = true;
        // When the template's sources change, the view is refreshed before navigation.
        if (_template.RefreshSources(_menu)) _view.Refresh();
        _view.Navigate(direction, delta);
        if (back)
        {
            // The view's own back handling comes first, then the mod menus. The screen closes only
            // when neither consumes back. The return is true on that frame, and the next Drive
            // returns false.
            if (!_view.Back() && !Engine_UiModMenus.Back(_view)) Close();
            return true;
        }
        // Fill runs after navigation, so the detail page follows the row highlighted this frame.
        // Back frames skip it.
        Fill();
        if (accept)
        {
            // The row is captured before Activate, so the command context names the row that was
            // highlighted when accept was pressed.
            var row = _view.Menu?.Highlighted;
            var action = _view.Activate();
            var menu = Record?.Menu ?? string.Empty;
            // Mod menus get the first chance. The command runs only when they decline it and the
            // action is non-empty. Its owner is looked up from the template by menu and row name.
            if (!Engine_UiModMenus.Activated(_view, menu, row, action,
                    Engine_UiCommandList.HostList, false)
                && action is { Length: > 0 })
                Engine_UiCommands.Run(action, new Engine_UiCommandContext(
                    Engine_UiCommandList.HostList, menu, row?.Name ?? string.Empty,
                    Player, Engine_UiTemplates.MenuOwner(menu, row?.Name ?? string.Empty))
                {
                    View = _view,
                });
            // The view refreshes after every accept, whether or not a command ran.
            _view.Refresh();
        }
        return true;
    }

    private static readonly List<Peldelix.Host.HostBridge.CompletedQuest> EmptyQuests = new();

    /// The detail page for the menu's highlighted row.
    private void Fill()
    {
        var row = _menu?.Highlighted;
        // Unused detail inputs are passed as defaults or the shared empty quest list. Only the
        // book's own strings are passed through.
        _book.HostValues = Engine_UiDetailPages.Values(ScreenId, row, default,
            default, EmptyQuests, default, default, default, default, _book.Book?.Strings, false);
        _book.HostTextures = Engine_UiDetailPages.Textures(ScreenId, row);
        _book.HostActive = Engine_UiDetailPages.Active(ScreenId, row);
        var slides = Engine_UiDetailPages.Slides(ScreenId, row, default, false, default, default);
        // An empty slide list is stored as null.
        _book.HostSlides = slides.Count == 0 ? null : slides;
        _book.SetLive(null, null, _drawn, null, null);
    }

    private bool Build()
    {
        // Freed instances are dropped here so they are recreated below.
        if (_book != null && !GodotObject.IsInstanceValid(_book)) _book = null;
        if (_view != null && !GodotObject.IsInstanceValid(_view)) _view = null;
        // The record must name both a presentation and a menu, or nothing is built.
        if (Host == null || Books == null
            || Record is not { Presentation.Length: > 0, Menu.Length: > 0 } record) return false;
        var pool = record.Presentation;
        // A prebuilt screen is claimed first; otherwise the book is ensured for the presentation.
        _book ??= Books.ClaimPrebuilt(ScreenId, pool)
                 ?? Books.Ensure(ScreenId, pool);
        if (_book == null) return false;
        // The drawn array is created once, with one entry per document node, and every node is
        // marked drawn.
        if (_drawn == null)
        {
            if (Host.DocumentFor(pool) is not { } document) return false;
            _drawn = new bool[document.Nodes.Length];
            System.Array.Fill(_drawn, true);
        }
        // Once a view exists, only the book and drawn array need checking.
        if (_view != null) return true;
        if (Host.PatternBookFor(pool) is not { } theme
            || (Engine_UiButtonPool.FindButtonPool(theme) is not Node3D pool3d))
            return false;
        // The list is anchored at the button pool's canvas origin. The highlight frame's pose is
        // made relative to that point.
        _anchor = Engine_UiTheme.CanvasTransform(pool3d).Origin;
        System.Nullable<Transform3D> cursorPose = null;
        if (theme.ArtSourceNode("MenuHighlight", 0) is { } frameNode)
        {
            var framePose = Engine_UiTheme.CanvasTransform(frameNode);
            framePose.Origin -= _anchor;
            cursorPose = framePose;
        }
        _template = Engine_UiTemplates.Menu(record.Menu);
        _menu = _template?.Build();
        // A menu name with no template, or a template whose Build gives null, fails with a warning
        // and leaves no view.
        if (_menu == null)
        {
            GD.PushWarning($"[host-screen] screen {ScreenId} names menu '{record.Menu}', "
                           + "which no ui/templates.json defines");
            return false;
        }
        _view = new Engine_FrontEndMenuView
        {
            Name = $"HostScreen{ScreenId}",
            ScreenId = ScreenId,
            Theme = theme,
            RowTemplate = Engine_FrontEndMenuView.RowTemplateIn(pool3d),
            CursorTemplate = theme.Art("MenuHighlight", 0, false, true),
            CursorPose = cursorPose,
            Anchor = _anchor,
            LockedRowsSlate = LockedRowsSlate,
            HideRatingStrip = HideRatingStrip,
            Visible = false,
        };
        // The view is added to the menu layer before it is bound to the menu.
        Host.MenuLayer.AddChild(_view);
        _view.Bind(_menu);
        // the list is clipped to the presentation's list window
        _view.ClipRect = Engine_UiButtonPool.ListClip(Host.DocumentFor(pool));
        GD.Print($"[host-screen] screen {ScreenId} ('{record.Name}') is up — "
                 + $"{_menu.Visible.Count} row(s) of '{record.Menu}' on '{pool}', "
                 + $"provider '{record.Provider}', row art "
                 + (_view.RowTemplate == null
                    ? "NOT sourced (text-only rows)" : "cloned from the pattern book"));
        return true;
    }
}
