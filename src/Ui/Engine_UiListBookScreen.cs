/*
 * Runs a list screen whose rows come from a named menu template, with a book beside it that shows
 * detail pages for the highlighted row. Open and Drive both go through Build, which claims the
 * book, sizes the drawn flags and, the first time, creates and binds the menu view under the
 * host's menu layer. Later calls reuse these unless Godot has freed them. Drive is called while
 * the screen is open: it places book and view above a base depth, passes navigation, back and
 * accept to the view, and refills the book. Close only hides the nodes, so reopening reuses them.
 */
using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Host;

namespace Peldelix.Ui;

// A LIST WITH A BOOK BESIDE IT.
//
// The list rows come from a menu template and are drawn with art cloned from the pattern book;
// the book's pages are filled for whichever row is highlighted.
public sealed class Engine_UiListBookScreen
{
    public const string Presentation = "logbookscreen";

    private readonly uint _screenId;
    private readonly string _menuName;
    private readonly string _viewName;
    private Engine_FrontEndMenu _menu;
    private Engine_UiMenuTemplate _template;
    private Engine_FrontEndMenuView _view;
    private Engine_UiOwnedBook _book;
    private Vector3 _anchor;
    /// <summary>
    /// One flag per node of the presentation document, all set true, handed to the book on every
    /// Fill.
    /// </summary>
    private bool[] _drawn;
    private static readonly List<HostBridge.CompletedQuest> EmptyQuests = new();

    public Engine_UiPresentationHost Host { get; set; }
    public Engine_UiBookSet Books { get; set; }
    public bool IsOpen { get; private set; }

    public Engine_UiExpandableMenu.Item Highlighted => _menu?.Highlighted;
    public Action<string> Action { get; set; }

    public Engine_FrontEndMenuView View => _view;
    public Engine_UiOwnedBook Book => _book;

    public Engine_UiListBookScreen(uint screenId, string menuName, string viewName)
    {
        _screenId = screenId; _menuName = menuName; _viewName = viewName;
        // A default until Build replaces it with the button pool's canvas origin.
        _anchor = Engine_FrontEndMenuView.CanvasAnchor;
    }

    public bool Open()
    {
        if (!Build()) return false;
        IsOpen = true;
        return true;
    }

    public void Close()
    {
        IsOpen = false;
        if (_view != null && GodotObject.IsInstanceValid(_view)) _view.Visible = false;
        if (_book != null && GodotObject.IsInstanceValid(_book)) _book.Visible = false;
    }

    public bool Drive(int direction, bool accept, bool back, bool refresh, double delta, float baseZ)
    {
        // Build runs on every call, so a freed book or view is rebuilt before use. With baseZ 0
        // the book sits at depth 1250, and the view at 1000 plus the screen's ListLift, or 1250
        // when the screen has no template.
        if (!IsOpen || !Build()) return false;
        float z = baseZ + 1000f;
        _book.Position = new Vector3(0f, 0f, z + 250f);
        _book.Visible = true;
        _view.Position = new Vector3(_anchor.X, _anchor.Y, z + (Engine_UiTemplates.Screen(_screenId)?.ListLift ?? 250f));
        _view.Visible = true;

        if (refresh)
            Engine_UiNetworkSource.Invalidate();
        // The view redraws only when the template reports that its sources changed.
        if (_template.RefreshSources(_menu)) _view.Refresh();
        _view.Navigate(direction, delta);

        if (back)
        {
            // The view gets the first chance to step back, for example out of an expanded row,
            // then mod menus; only when neither takes it does the screen close. It returns before
            // Fill, so a closed screen is not refilled.
            if (!_view.Back() && !Engine_UiModMenus.Back(_view)) Close();
            return true;
        }
        Fill();
        if (accept)
        {
            string intent = _menu.Activate();
            if (intent != null && intent.Length > 0)
            {
                Action?.Invoke(intent);
                // Invalidated after the action runs, so the next refresh reads the data it may
                // have changed.
                Engine_UiNetworkSource.Invalidate(); // data-changing actions
            }
            _view.Refresh();
        }
        return true;
    }

    private void Fill()
    {
        var row = _menu?.Highlighted;
        // A list screen has no hero, quest, crime, map or option data, so defaults and an empty
        // quest list go in, and the pages depend only on the screen id and the row.
        _book.HostValues = Engine_UiDetailPages.Values(_screenId, row, default(HostBridge.HeroVitals), default(HostBridge.HeroDerived), EmptyQuests, default(HostBridge.CrimeScreen), default(HostBridge.WorldMapRegion), default(HostBridge.GameOptions), default(HostBridge.OptionSliders), _book.Book?.Strings, false);
        _book.HostTextures = Engine_UiDetailPages.Textures(_screenId, row);
        _book.HostActive = Engine_UiDetailPages.Active(_screenId, row);
        _book.HostSlides = null;
        _book.SetLive(null,null,_drawn,null,null);
    }

    private bool Build()
    {
        // Validity re-check before reuse.
        if (_book != null && !GodotObject.IsInstanceValid(_book)) _book = null;
        if (_view != null && !GodotObject.IsInstanceValid(_view)) _view = null;

        if (Host == null || Books == null) return false;
        if (_book == null)
            _book = Books.ClaimPrebuilt(_screenId, Presentation) ?? Books.Ensure(_screenId, Presentation);
        if (_book == null) return false;

        if (_drawn == null)
        {
            var doc = Host.DocumentFor(Presentation);
            if (doc == null) return false;
            _drawn = new bool[doc.Nodes.Length];
            System.Array.Fill(_drawn, true);
        }

        // Once the view exists, the rest is skipped; everything below runs only on the first build
        // or after the view was freed.
        if (_view != null) return true;

        var backing = Host.PatternBookFor(Presentation);
        var pool = backing == null ? null : Engine_UiButtonPool.FindButtonPool(backing);
        if (backing == null || pool == null) return false;

        _anchor = Engine_UiTheme.CanvasTransform(pool).Origin;
        Transform3D? cursorPose = null;
        var cursorNode = backing.ArtSourceNode("MenuHighlight", 0);
        if (cursorNode != null)
        {
            var t = Engine_UiTheme.CanvasTransform(cursorNode);
            // The cursor pose is stored relative to the anchor, so it moves with the view.
            t.Origin -= _anchor;
            cursorPose = t;
        }

        _template = Engine_UiTemplates.Menu(_menuName);
        _menu = _template?.Build(null);
        if (_menu == null) return false;

        _view = new Engine_FrontEndMenuView { Name = _viewName, ScreenId = _screenId,
            Theme = backing, RowTemplate = Engine_FrontEndMenuView.RowTemplateIn(pool),
            CursorTemplate = backing.Art("MenuHighlight", 0, false, true), CursorPose = cursorPose, Anchor = _anchor,
            Ratings = Engine_UiRowRating.Resolve(Host.DocumentFor(Presentation)),
            Visible = false };
        // Added hidden; Drive makes it visible and places it.
        Host.MenuLayer.AddChild(_view);
        _view.Bind(_menu);
        _view.ClipRect = Engine_UiButtonPool.ListClip(Host.DocumentFor(Presentation));
        GD.Print($"[list-book] {_viewName} is up — {_menu.Visible.Count} row(s), " +
                 $"row art {(_view.RowTemplate == null ? "NOT sourced (text-only rows)" : "cloned from the pattern book")}, " +
                 $"anchor ({_anchor.X}, {_anchor.Y}, z {_anchor.Z})");
        return true;
    }
}
