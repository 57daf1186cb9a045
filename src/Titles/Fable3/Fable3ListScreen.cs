/*
 * Each frame a subclass composes a page, and the base class binds it to a front-end menu view and
 * paints it. Frame opens or closes the screen when the composed page appears or vanishes. It
 * rebuilds the menu only when a text signature of the page changes, and it caches the selection,
 * description and query so that redraws are queued only on change. Pointer hover, clicks and the
 * wheel become steps toward a row. _Draw reads the state Frame cached and paints the title, then
 * either the query overlay or the description panel and prompt strip, all scaled by viewport
 * height.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Godot;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable3;

/// <summary>
/// Base for a menu screen that composes a list page each frame, binds its rows
/// to a front-end menu view and draws the title, the description, the button
/// prompts and any query over the list.
/// </summary>
public abstract partial class Fable3ListScreen : Fable3Canvas
{
    /// <summary>
    /// Layout values are in canvas units and are multiplied by scale, which is viewport height over
    /// CanvasHeight. A viewport twice CanvasHeight tall gives scale 2, so the title is drawn at y
    /// 80.
    /// </summary>
    private const float TitleY = 40f;
    private const float DescriptionBottom = 110f;
    private const float PromptsBottom = 56f;
    private const float PromptGap = 36f;
    private const float Padding = 16f;
    private const float QueryTitleY = 88f;
    private const float QueryTextY = 3f;
    private const float QueryTextWidth = 704f;
    /// <summary>
    /// This is negative because DrawQuery subtracts it: centre.Y - (-79 * scale) puts the query
    /// buttons 79 scaled units below centre.
    /// </summary>
    private const float QueryButtonsY = -79f;
    private const float QueryLeftButtonX = -320f;
    private const float QueryRightButtonX = 320f;

    /// <summary>
    /// _menu holds the items and _view displays them. Build binds the two and must run before Frame
    /// or ThemeChanged, since both dereference _view.
    /// </summary>
    private readonly Engine_FrontEndMenu _menu = new();
    private Fable3ScreenPage _page = Fable3ScreenPage.Closed;
    private Engine_FrontEndMenuView _view;

    /// <summary>
    /// Signature of the last bound page. Resetting it to empty forces a rebuild, because even a
    /// blank page yields at least "|".
    /// </summary>
    private string _shown = string.Empty;
    private string _description = string.Empty;
    /// <summary>
    /// A value of -1 means no row is selected.
    /// </summary>
    private int _selected = -1;
    private bool _open;
    private string _querySignature = string.Empty;
    /// <summary>
    /// Limits the canvas probe report to once per opening. It is reset on close.
    /// </summary>
    private bool _probed;

    /// <summary>
    /// The query being drawn. It is replaced only when the query signature changes.
    /// </summary>
    private Fable3ScreenPage.QueryBox _query;
    private static readonly Color TitleColour = new(1f, 0.86f, 0.55f);
    private static readonly Color Panel = new(0f, 0f, 0f, 0.55f);
    private static readonly Color QueryTitleColour = new(241f / 255f, 201f / 255f, 115f / 255f);
    private static readonly Color QueryDim = new(0f, 0f, 0f, 0.6f);

    protected abstract string LogTag { get; }

    /// <summary>The page to show this frame, or null while the screen is closed.</summary>
    protected abstract Fable3ScreenPage? Compose(double delta);

    protected virtual string LogContext => string.Empty;

    protected virtual bool Framed => false;

    public bool IsOpen => _open;

    /// <summary>Looks a text tag up in the current string tables.</summary>
    protected static string Resolve(string tag)
    {
        return Engine_UiGuiText.Resolve(tag, Fable3Strings.Current);
    }

    protected override void Build()
    {
        _view = Engine_FrontEndMenuView.Dressed(Name + "List", null, false, null, Theme);
        _view.GuestCursor = true;
        _view.Visible = false;
        _view.Bind(_menu);
        Root.AddChild(_view);
        // The screen comes up closed, so its canvas does not render yet.
        CanvasViewport.RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled;
        Visible = false;
    }

    protected override void ThemeChanged()
    {
        // Clearing the signature makes the next Frame rebind the rows under the new theme.
        _view.Redress(Theme, null, null, null);
        _shown = string.Empty;
        QueueRedraw();
    }

    protected override void Frame(double delta)
    {
        // Compose runs every frame, and null means the screen is closed.
        Fable3ScreenPage? composed = Compose(delta);
        bool open = composed.HasValue;
        // This block runs only on open or close transitions.
        if (open != _open)
        {
            _open = open;
            // Drops pending pointer input and stepping so that none carries across an open or
            // close.
            Engine_UiPointer.EndFrame();
            Fable3PointerSteps.Cancel();
            Visible = open;
            _view.Visible = open;
            CanvasViewport.RenderTargetUpdateMode = open ? SubViewport.UpdateMode.Always : SubViewport.UpdateMode.Disabled;
            _shown = string.Empty;
            QueueRedraw();
            if (!open)
            {
                // On close, the menu, page, query and probe flag are reset, so the next opening
                // rebinds, logs its query again and probes again.
                _menu.Clear();
                _view.Refresh();
                _page = Fable3ScreenPage.Closed;
                _query = null;
                _querySignature = string.Empty;
                _probed = false;
            }
        }

        if (!composed.HasValue) return;
        Fable3ScreenPage page = composed.Value;

        // The signature covers the title, each row's name, line and ghosted flag, and the prompts.
        // Changes to descriptions, Selected, Cursor or the query do not rebuild the menu. A
        // ghosted row "a" with line "Start" adds "a=Start-|".
        StringBuilder signature = new();
        signature.Append(page.Title).Append('|');
        foreach (Fable3ScreenPage.Row row in page.Rows)
            signature.Append(row.Name).Append('=').Append(row.Line).Append(row.Ghosted ? "-|" : "|");
        foreach (Fable3ScreenPage.Prompt prompt in page.Prompts)
            signature.Append(prompt.Button).Append(prompt.Label).Append('|');

        bool rebuilt = false;
        string shown = signature.ToString();
        if (shown != _shown)
        {
            _shown = shown;
            _menu.Clear();
            foreach (Fable3ScreenPage.Row row in page.Rows)
                _menu.Add(new Engine_UiExpandableMenu.Item(row.Name, row.Name, (string)null)
                {
                    StatedLabel = row.Line,
                    Ghosted = row.Ghosted
                });
            // Resetting to -1, together with rebuilt, forces the selection step below to highlight
            // and refresh the new items.
            _selected = -1;
            rebuilt = true;
            QueueRedraw();
        }

        _page = page;
        _view.CursorShown = page.Cursor;
        // Point checks page.Query itself, because _view.Visible is only updated after this call.
        Point(page, delta);

        // The list is hidden while a query is up.
        bool listShown = page.Query == null;
        if (_view.Visible != listShown)
        {
            _view.Visible = listShown;
            QueueRedraw();
        }

        Fable3ScreenPage.QueryBox query = page.Query;
        // Title, text and prompts form the query signature, so any change re-logs and redraws it.
        string querySignature = query != null
            ? $"'{query.Title}' '{query.Text}' [{string.Join(" | ", query.Prompts)}]"
            : string.Empty;
        if (querySignature != _querySignature)
        {
            _querySignature = querySignature;
            _query = page.Query;
            QueueRedraw();
            GD.Print(querySignature.Length > 0
                ? "[" + LogTag + "] query up: " + querySignature
                : "[" + LogTag + "] query down");
        }

        // An out-of-range Selected counts as none. For example, Selected 5 with 3 rows becomes -1,
        // and the page description is shown.
        int selected = page.Selected >= 0 && page.Selected < page.Rows.Count ? page.Selected : -1;
        if (selected != _selected || rebuilt)
        {
            _selected = selected;
            if (selected >= 0)
                _menu.Highlight(page.Rows[selected].Name);
            _view.Refresh();
            // An empty row description falls back to the page's. Only text starting with GUI_ or
            // TEXT_ is looked up, and anything else is shown literally.
            string description = selected >= 0 ? page.Rows[selected].Description : page.Description;
            if (description.Length == 0)
                description = page.Description;
            if (description.StartsWith("GUI_", StringComparison.Ordinal)
                || description.StartsWith("TEXT_", StringComparison.Ordinal))
                description = Resolve(description);
            if (description != _description)
            {
                _description = description;
                QueueRedraw();
            }
        }

        if (rebuilt)
        {
            List<string> lines = new(page.Rows.Count);
            foreach (Fable3ScreenPage.Row row in page.Rows)
                lines.Add(row.Line);
            (int first, int last) = Engine_FrontEndMenuView.Window(page.Selected + 1, page.Rows.Count);
            // This diagnostic log is written only when the rows are rebound.
            GD.Print($"[{LogTag}] {LogContext}'{page.Title}' row {page.Selected + 1}: {page.Rows.Count} row(s) bound, " +
                     $"window rows {first}..{Math.Min(last, page.Rows.Count)}, view drew {_view.RowsDrawn} " +
                     $"(labels without glyphs {_view.LabelsWithoutGlyphs}, theme {(Theme?.Fonts == null ? "MISSING" : "bound")}, " +
                     $"view {(_view.IsVisibleInTree() ? "shown" : "HIDDEN")}): {string.Join(" | ", lines)}");
            if (!_probed)
            {
                _probed = true;
                Fable3CanvasProbe.Report(LogTag, this, CanvasViewport, CanvasCamera, _view);
            }
        }
    }

    /// <summary>
    /// Maps a pointer hit to the first row with the matching name. A move or click steps toward
    /// that row, and the wheel steps from the current selection, clamped to the list. With Selected
    /// 2, 3 rows and a wheel of +1, the target is clamp(3, 0, 2) = 2. Tick runs every frame, even
    /// while a query is up.
    /// </summary>
    private void Point(Fable3ScreenPage page, double delta)
    {
        Engine_UiPointer.Resolve(CanvasCamera, CanvasViewport, GetViewportRect().Size);
        Vector2? canvas = Engine_UiPointer.Canvas;
        if (page.Query == null && _view.Visible && canvas.HasValue)
        {
            int row = -1;
            Engine_UiExpandableMenu.Item entry = _view.EntryAt(canvas.Value);
            if (entry != null)
            {
                for (int i = 0; i < page.Rows.Count; i++)
                {
                    if (page.Rows[i].Name == entry.Name)
                    {
                        row = i;
                        break;
                    }
                }
            }

            // The click is taken whenever the list is shown under the pointer, so a click that
            // lands on no row is consumed and ignored.
            bool clicked = Engine_UiPointer.TakeLeft();
            if (row >= 0 && (Engine_UiPointer.Moved || clicked))
                PointAt(row, clicked);

            int wheel = Engine_UiPointer.TakeWheel();
            if (wheel != 0 && page.Rows.Count > 0)
            {
                int from = page.Selected >= 0 ? page.Selected : 0;
                PointAt(Math.Clamp(from + wheel, 0, page.Rows.Count - 1), false);
            }
        }
        Fable3PointerSteps.Tick(page.Selected, delta);
    }

    /// <summary>
    /// Subclasses can override this to act on a pointed row instead of stepping toward it.
    /// </summary>
    protected virtual void PointAt(int row, bool clicked)
    {
        Fable3PointerSteps.Toward(row, clicked);
    }

    public override void _Draw()
    {
        // Nothing is drawn while the screen is closed or while the theme has no Normal font.
        if (!_open || Theme?.Fonts == null) return;
        UiFont font = Theme.Fonts.Get(UiFontBucket.Normal);
        if (font == null) return;

        Vector2 size = GetViewportRect().Size;
        float scale = size.Y / CanvasHeight;

        if (_page.Title.Length > 0)
        {
            // The title is drawn at 1.25 times scale and centred horizontally.
            float fontScale = scale * 1.25f;
            float width = Engine_UiCanvasText.Measure(font, _page.Title) * fontScale;
            Engine_UiCanvasText.DrawLine(this, font, _page.Title,
                new Vector2((size.X - width) * 0.5f, TitleY * scale), fontScale, TitleColour);
        }

        // A query replaces the description box and the screen's prompts.
        if (_query != null)
        {
            DrawQuery(_query, font, size, scale);
            return;
        }

        if (_description.Length > 0)
        {
            // CanvasHeight * scale equals the viewport height. The wrap width is therefore the
            // smaller of the viewport height and the viewport width less padding on both sides.
            float wrapWidth = Mathf.Min(CanvasHeight * scale, size.X - 2f * Padding * scale);
            // The wrapped line count times the scaled line height, plus top and bottom padding,
            // gives the panel height. The panel's bottom sits DescriptionBottom scaled units above
            // the viewport bottom.
            float height = Engine_UiCanvasText.MeasureWrappedLines(font, _description, wrapWidth, scale)
                           * font.Font.LineHeight * scale + 2f * Padding * scale;
            Rect2 panel = new(new Vector2((size.X - wrapWidth) * 0.5f - Padding * scale,
                size.Y - DescriptionBottom * scale - height),
                new Vector2(wrapWidth + 2f * Padding * scale, height));
            // Framed screens keep the text but skip the dark panel.
            if (!Framed)
                DrawRect(panel, Panel);
            Engine_UiCanvasText.DrawWrapped(this, font, _description,
                panel.Position + new Vector2(Padding * scale, Padding * scale),
                wrapWidth, scale, Colors.White);
        }

        if (_page.Prompts.Count > 0)
        {
            // total adds a gap after every prompt, including the last, and adding one gap back
            // when centring cancels that trailing gap. For widths 100 and 60 at scale 1, total is
            // 232 and the strip starts at (W - 196) / 2.
            float total = 0f;
            foreach (Fable3ScreenPage.Prompt prompt in _page.Prompts)
                total += Fable3Prompts.Measure(font, prompt.Label, scale) + PromptGap * scale;
            Vector2 at = new((size.X - total + PromptGap * scale) * 0.5f, size.Y - PromptsBottom * scale);
            foreach (Fable3ScreenPage.Prompt prompt in _page.Prompts)
                at.X += Fable3Prompts.Draw(this, font, prompt.Button, prompt.Label, at, scale,
                    Colors.White) + PromptGap * scale;
        }
    }

    private void DrawQuery(Fable3ScreenPage.QueryBox query, UiFont font, Vector2 size, float scale)
    {
        // Dims the whole viewport behind the query.
        DrawRect(new Rect2(Vector2.Zero, size), QueryDim);

        Vector2 centre = size * 0.5f;
        float lineHeight = font.Font.LineHeight * scale;

        if (query.Title.Length > 0)
        {
            float titleScale = scale * 1.125f;
            float titleWidth = Engine_UiCanvasText.Measure(font, query.Title) * titleScale;
            Engine_UiCanvasText.DrawLine(this, font, query.Title,
                new Vector2(centre.X - titleWidth * 0.5f, centre.Y - QueryTitleY * scale - lineHeight * 0.5f),
                titleScale, QueryTitleColour);
        }

        // Query text wraps at no more than 704 canvas units.
        float width = Mathf.Min(QueryTextWidth * scale, size.X - 2f * Padding * scale);
        float height = Engine_UiCanvasText.MeasureWrappedLines(font, query.Text, width, scale)
                       * lineHeight;
        // The panel is centred on the wrapped text, 3 scaled units above the viewport centre.
        Rect2 panel = new(new Vector2(centre.X - width * 0.5f - Padding * scale,
            centre.Y - QueryTextY * scale - height * 0.5f - Padding * scale),
            new Vector2(width + 2f * Padding * scale, height + 2f * Padding * scale));
        DrawRect(panel, Panel);
        Engine_UiCanvasText.DrawWrapped(this, font, query.Text,
            panel.Position + new Vector2(Padding * scale, Padding * scale),
            width, scale, Colors.White);

        // The first prompt starts left of centre, the second ends right of it.
        float buttonY = centre.Y - QueryButtonsY * scale - lineHeight * 0.5f;
        // Only the first two query prompts are drawn.
        for (int i = 0; i < query.Prompts.Count && i < 2; i++)
        {
            Fable3ScreenPage.Prompt prompt = query.Prompts[i];
            float buttonX = centre.X + (i == 0 ? QueryLeftButtonX : QueryRightButtonX) * scale;
            // Subtracting the measured width makes the second prompt end 320 scaled units right of
            // centre.
            if (i == 1) buttonX -= Fable3Prompts.Measure(font, prompt.Label, scale);
            Fable3Prompts.Draw(this, font, prompt.Button, prompt.Label, new Vector2(buttonX, buttonY),
                scale, Colors.White);
        }
    }
}
