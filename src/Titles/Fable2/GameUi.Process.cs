using System;
using System.Threading.Tasks;
using Godot;
using Peldelix.AndroidRuntime;
using Peldelix.Core;
using Peldelix.Game;
using Peldelix.Gdb;
using Peldelix.Host;
using Peldelix.Text;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable2;

public partial class GameUi : Node, IAndroidMenuPrebuild, IGameTitleUi
{
    // Tries progressively shorter suffixes of the dotted path until one resolves.
    private static Node3D? FindAnchor(Node root, string path)
    {
        // The full path is tried first, then each shorter suffix: "a.b.c" tries "a.b.c", then
        // "b.c", then "c". The first match wins, and null comes back only when none resolves.
        var parts = path.Split('.');
        for (var start = 0; start < parts.Length; start++)
        {
            var node = Engine_UiTheme.FindByPath(root, string.Join('.', parts[start..]));
            if (node != null)
                return node;
        }
        return null;
    }

    private void NoteWheelSelect(int sector)
    {
        ForgetWheelPointing();
        CountWheelPick(sector);
    }

    private void ForgetWheelPointing()
    {
        // -1 marks that no wheel sector is pointed at.
        _wheelSector = -1;
    }

    public override void _Process(double delta)
    {
        using var _ = Engine_FramePhases.Measure("ui_process");
        // The pointer is resolved first so every handler below sees this frame's canvas point.
        Engine_UiPointer.Resolve(_uiCamera, _viewport, GetViewport().GetVisibleRect().Size);
        // This flag is set before the pointer handlers run.
        Fable2Input.CoopScreenOwnsInput = OwnedScreenId() == CoopScreenId;
        PointerCoop();
        ProcessBody(delta);
        DriveHudRate();
        // This runs last, so only input that no handler above took is passed on as gamepad steps.
        Engine_UiPointer.HandLeftoversToPad();
    }

    private static bool PointerList(Engine_FrontEndMenuView? view)
    {
        if (view == null)
            return false;
        if (Engine_UiPointer.Canvas is not { } canvasPoint)
        {
            // With no canvas point, a pending click on this view is dropped.
            if (ReferenceEquals(_clickView, view))
            {
                _clickView = null;
                _clickItem = null;
            }
            return false;
        }
        if (ReferenceEquals(_barDrag, view))
        {
            // While the button is held, the drag keeps the bar and the wheel is left alone.
            if (Input.IsMouseButtonPressed(MouseButton.Left))
            {
                BarTo(view, view.ScrollBarPositionAt(canvasPoint), grab: false);
                return false;
            }
            // On release the drag ends and normal hover handling runs in the same frame.
            _barDrag = null;
        }
        if (view.ScrollBarAt(canvasPoint) is { } barAt)
        {
            if (Engine_UiPointer.TakeLeft())
            {
                _barDrag = view;
                // Grabbing the bar cancels a pending item click so it can't fire after the drag.
                _clickView = null;
                _clickItem = null;
                BarTo(view, barAt, grab: true);
            }
            WheelToPad();
            return false;
        }
        // A list sliding off to the left takes no new presses; only a pending click is settled.
        if (view.GlobalPosition.X < 0 && canvasPoint.X >= 0)
            return ClickDue(view);
        var entry = view.EntryAt(canvasPoint);
        // Over an entry or the list's column, the wheel goes to the list.
        if (entry != null || view.ColumnHas(canvasPoint))
            WheelToPad();
        // The press is taken only over an entry, so presses elsewhere stay for other handlers.
        if (entry is { } hit && Engine_UiPointer.TakeLeft())
        {
            _clickView = view;
            _clickItem = hit;
            _clickPointed = false;
            _clickAt = Time.GetTicksMsec();
        }
        return ClickDue(view);
    }

    // Passes the pending wheel steps on to the game as pointer input.
    private static void WheelToPad()
    {
        if (Engine_UiPointer.WheelSteps != 0)
            GameInput.QueuePointerButtons(false, Engine_UiPointer.TakeWheel());
    }

    // Moves a list to the scrollbar position, directly or as queued steps when the
    // guest cursor drives the game's own selection.
    private static void BarTo(Engine_FrontEndMenuView view, float position, bool grab)
    {
        if (view.Menu == null)
            return;
        if (!view.GuestCursor)
        {
            view.ScrollTo(position);
            return;
        }
        // Only the steps not yet sent since the grab are queued.
        if (grab)
        {
            // Steps still queued from earlier are cleared so they don't add to the new drag's
            // count.
            GameInput.ClearPointerSteps();
            // Steps are counted from the highlight at grab time, and _barSent grows with each
            // batch.
            _barStart = view.Menu.Model.CurrentHighlightIdx;
            _barSent = 0;
        }
        var due = Engine_UiCarouselBar.StepsToSend(_barStart, view.RowAtBar(position), _barSent);
        if (due != 0)
        {
            GameInput.QueuePointerSteps(due);
            _barSent += due;
        }
    }

    private static bool ClickDue(Engine_FrontEndMenuView view)
    {
        if (!ReferenceEquals(_clickView, view) || _clickItem is not { } item)
            return false;
        // A pending click is dropped when the menu is gone, the item's visible index is 0, or more
        // than ClickPatienceMs has passed.
        if (view.Menu == null || view.Menu.Model.VisibleIndexOf(item) == 0
            || Time.GetTicksMsec() - _clickAt > ClickPatienceMs)
        {
            _clickView = null;
            _clickItem = null;
            return false;
        }
        // While presses are gated, the click stays pending for a later frame.
        if (view.PressGated)
            return false;
        if (!ReferenceEquals(view.Menu.Highlighted, item))
        {
            if (_clickPointed)
            {
                _clickView = null;
                _clickItem = null;
                return false;
            }
            // Point at the item once and let a later frame report the press once it is seated.
            view.PointAt(item);
            _clickPointed = true;
            // If the item is seated at once and not gated, the press is reported in this same
            // frame.
            if (view.PressGated || !ReferenceEquals(view.Menu.Highlighted, item))
                return false;
        }
        // The click is cleared before returning true so it is reported only once.
        _clickView = null;
        _clickItem = null;
        return true;
    }

    // A book page's scrolling: its bar by drag, the wheel over the bar or the scroll region.
    private static void PointerPage(Engine_UiOwnedBook? book)
    {
        if (book == null || Engine_UiPointer.Canvas is not { } canvasPoint)
            return;
        if (ReferenceEquals(_pageDrag, book))
        {
            if (Input.IsMouseButtonPressed(MouseButton.Left))
            {
                // Past the track the drag follows the pointer, clamped to the track's ends.
                book.ScrollRegionTo(book.ScrollBarAt(canvasPoint, anyHeight: true).GetValueOrDefault());
                return;
            }
            _pageDrag = null;
        }
        if (book.ScrollBarAt(canvasPoint) is { } dragValue)
        {
            if (Engine_UiPointer.TakeLeft())
            {
                _pageDrag = book;
                book.ScrollRegionTo(dragValue);
            }
            // The wheel over the bar scrolls the page even without a press.
            if (Engine_UiPointer.WheelSteps != 0)
                book.AddScrollWheel(Engine_UiPointer.TakeWheel());
            return;
        }
        if (book.ScrollRegionRect is { } wheelRegion
            && wheelRegion.HasPoint(canvasPoint)
            && Engine_UiPointer.WheelSteps != 0)
            book.AddScrollWheel(Engine_UiPointer.TakeWheel());
    }

    // Presses and wheel turns over a book's pages are consumed so they don't reach the
    // screen behind, unless the screen's own list or scrollbar lies under the pointer.
    private void SwallowOverPages(Engine_UiOwnedBook book)
    {
        if (book == null || Engine_UiPointer.Canvas is not { } canvasPoint)
            return;
        if (!Engine_UiPointer.LeftPressed && Engine_UiPointer.WheelSteps == 0)
            return;
        // The screen's list or scrollbar under the point keeps its input.
        if (_screenMenuView?.EntryAt(canvasPoint) != null || _screenMenuView?.ScrollBarAt(canvasPoint) != null)
            return;
        if ((book.NodeFor("Foreground.Book.Pages") ?? book.Find("Pages")) is not { } pagesUnder)
            return;
        if (Engine_UiPointer.CanvasBounds(pagesUnder) is not { } under
            || !under.HasPoint(canvasPoint)
            || Engine_UiSeats.PointToLayout(pagesUnder, canvasPoint).X < 0)
            return;
        // A press on the preview ring is left to it; the wheel is always consumed.
        if (!PreviewRingHas(canvasPoint))
            Engine_UiPointer.TakeLeft();
        Engine_UiPointer.TakeWheel();
    }

    // The arrows beside the page numbers: -1 for left, 1 for right, 0 for none.
    private static int PageArrowClicked(Engine_UiOwnedBook book)
    {
        if (!Engine_UiPointer.LeftPressed || Engine_UiPointer.Canvas is not { } canvasPoint)
            return 0;
        foreach (var prefix in PageNumberGroups)
        foreach (var (arrow, direction) in new (string, int)[] { ("LeftArrow", -1), ("RightArrow", 1) })
        {
            var node = book.NodeFor(prefix + "." + arrow);
            if (node == null || !node.IsVisibleInTree())
                continue;
            // Grow(12) adds 12 on every side, so a 20-wide arrow is hit across 44.
            if (Engine_UiPointer.CanvasBounds(node) is { } bounds && bounds.Grow(12).HasPoint(canvasPoint))
            {
                // The press is taken, so the first visible arrow found wins.
                Engine_UiPointer.TakeLeft();
                return direction;
            }
        }
        return 0;
    }

    // Whether the point lies on the preview object's disc around its parent panel.
    private bool PreviewRingHas(Vector2 at)
    {
        if (_previewObject is { } bodyObject && bodyObject.IsVisibleInTree()
            && bodyObject.GetParent() is Node3D ringPanel && bodyObject.PanelSize > 0)
            return new Vector2(ringPanel.GlobalPosition.X, ringPanel.GlobalPosition.Y)
                .DistanceTo(at) <= bodyObject.PanelSize * 0.5f;
        return false;
    }

    // A press on the book's pages, unless a scrollbar or the screen's list under the point had it first.
    private bool PageClicked(Engine_UiOwnedBook book)
    {
        if (!Engine_UiPointer.LeftPressed)
            return false;
        if (Engine_UiPointer.Canvas is not { } canvasPoint
            || book.ScrollBarAt(canvasPoint) != null
            || _screenMenuView?.EntryAt(canvasPoint) != null
            || _screenMenuView?.ScrollBarAt(canvasPoint) != null)
            return false;
        if ((book.NodeFor("Foreground.Book.Pages") ?? book.Find("Pages")) is not { } pages)
            return false;
        if (Engine_UiPointer.CanvasBounds(pages) is not { } bounds
            || !bounds.HasPoint(canvasPoint)
            || Engine_UiSeats.PointToLayout(pages, canvasPoint).X < 0)
            return false;
        Engine_UiPointer.TakeLeft();
        return true;
    }

    public static bool WorldInteractionAllowed { get; private set; }

    // Decodes the text banks on a background thread so the load doesn't stall rendering.
    private static void WarmTextBanks()
    {
        Task.Run(() =>
        {
            // Reading BaseBank forces the load. Failures are caught and only warned about, so the
            // task never ends faulted.
            try { _ = Engine_BnkTextBankLoader.BaseBank; }
            catch (Exception error) { GD.PushWarning($"[babel] warming the text banks failed: {error.Message}"); }
        });
    }

    // Switches text and fonts when the host reports a different culture.
    private void FollowGuestCulture()
    {
        // Nothing changes unless Set reports true.
        if (!Engine_GameCulture.Set(HostBridge.GetCurrentCulture()))
            return;
        var culture = Engine_GameCulture.Current;
        GD.Print($"[game-ui] the guest's language is now '{culture}' — reading its text and fonts");
        // The bank cache is invalidated before the presentation reloads, so the reload reads the
        // new culture.
        Engine_BnkTextBankLoader.InvalidateCulture();
        _presentation?.ReloadForCulture(culture);
        _menuView?.Refresh();
    }
}
