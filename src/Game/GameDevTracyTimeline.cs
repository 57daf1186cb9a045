/*
 * Draws a zoomable, pannable Tracy timeline as a Godot control, one row per thread, GPU context
 * and CPU core. ReloadRows builds the row list from the host, and SetView, Zoom and Pan move the
 * visible time window and mark the control dirty. On the next visible _Process, Requery asks the
 * host for only the spans and intervals inside that window and lays the rows out vertically. _Draw
 * then paints the ruler, zones, running lanes, core slices and tooltip from that cached data.
 * Mouse input updates the hover target and raises UserMoved, while every view change raises
 * ViewChanged.
 */
using Godot;
using System;
using System.Collections.Generic;
using Peldelix.Host;

namespace Peldelix.Game;

/// A full-resolution Tracy timeline, drawn over real measurements.
///
/// Unlike our .realm traces (one row per sampled frame), these rows carry
/// every span with a printable address – zones, GPU passes, context
/// switches. It is a window over Tracy's own memory, re-queried as you
/// navigate, so nothing of the measured run is dropped to make it fit on
/// screen.
public partial class GameDevTracyTimeline : Control
{
    /// <summary>
    /// Thread rows can hold both zones and a running lane, GPU rows hold zones only, and Cpu rows
    /// hold only intervals whose Value is a thread id.
    /// </summary>
    enum Kind { Thread, Gpu, Cpu }

    /// One timeline row. Rows are entities; order here is the order on
    /// screen, host‑reported and preserved – threads in arrival order
    /// (which is when Tracy learned of them, itself a time‑ordered story),
    /// then GPU contexts, then per‑core switch rows.
    sealed class Row
    {
        /// <summary>
        /// Drawing and hit-testing branch on Kind, and only Kind.Cpu is treated as an interval-only
        /// row.
        /// </summary>
        public required Kind Kind;
        public required string Label;
        /// <summary>
        /// Used only by Thread rows; Index serves GPU and Cpu rows as the context or core number
        /// passed to the host.
        /// </summary>
        public ulong Thread;
        public int Index;
        public bool HasZones;
        public bool HasRunning;
        /// <summary>
        /// These buffers are reused on each requery, so their contents always match the last
        /// queried window.
        /// </summary>
        public readonly HostTracy.Spans Spans = new();
        public readonly HostTracy.Intervals Intervals = new();
        /// <summary>
        /// Depth, Top and Height are derived during Requery and are read by drawing and hit-testing
        /// until the next requery.
        /// </summary>
        public int Depth;
        public float Top;
        public float Height;
    }

    const float LabelWidth = 170f;
    const float RulerHeight = 22f;
    const float ZoneHeight = 17f;
    const float RunningHeight = 4f;
    const float RowGap = 8f;
    const int FontSize = 12;
    /// <summary>
    /// Caps how many spans or intervals one row may receive per query.
    /// </summary>
    const int Capacity = 20_000;
    const uint MaxDepth = 32;

    /// <summary>
    /// Ruler labels and tooltip times are shown relative to Origin, in the same units as the view.
    /// </summary>
    public long Origin { get; set; }

    readonly List<Row> _rows = [];
    readonly Dictionary<ulong, string> _threadNames = [];

    public long ViewStart { get; private set; }

    /// <summary>
    /// Starts at 1 so the span ViewEnd minus ViewStart is never zero before the first SetView.
    /// </summary>
    public long ViewEnd { get; private set; } = 1;

    /// <summary>
    /// UserMoved fires only from zoom, pan and double-click, while ViewChanged fires on every
    /// SetView, including programmatic ones.
    /// </summary>
    public event Action UserMoved;
    public event Action ViewChanged;

    /// <summary>
    /// Set by any view, size or row change, and consumed by Requery, so several changes within one
    /// frame cost a single query.
    /// </summary>
    bool _dirty = true;
    /// <summary>
    /// _hoverIndex indexes Spans or Intervals of _hoverRow, depending on whether that row is a Cpu
    /// row.
    /// </summary>
    int _hoverIndex = -1;
    Row _hoverRow;
    Vector2 _mouse;

    public GameDevTracyTimeline()
    {
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        ClipContents = true;
        MouseFilter = MouseFilterEnum.Stop;
        // A width change alters the time-per-pixel resolution, so data must be queried again.
        Resized += () => _dirty = true;
    }

    public int RowCount => _rows.Count;

    /// <summary>
    /// SetView(500, 400) yields the window [500, 501], because X and the ruler divide by the span.
    /// </summary>
    public void SetView(long start, long end)
    {
        ViewStart = start;
        ViewEnd = Math.Max(start + 1, end);
        _dirty = true;
        ViewChanged?.Invoke();
    }

    public void Invalidate() => _dirty = true;

    // ---------------- Rows ----------------

    public void ReloadRows()
    {
        // Both collections are rebuilt from scratch, and hover is dropped below because old row
        // references become stale.
        _rows.Clear();
        _threadNames.Clear();
        // Real threads first, in the order the host reported them. Each
        // thread's own queries are asked per visible range, so no big read
        // happens here.
        foreach (var thread in HostTracy.Threads())
        {
            _threadNames[thread.Id] = thread.Name;
            // The name is recorded before this skip, so a thread without a row still resolves by
            // name when it appears in a core slice.
            if (!thread.HasZones && !thread.HasContextSwitches) continue;
            _rows.Add(new Row
            {
                Kind = Kind.Thread,
                Label = thread.Name,
                Thread = thread.Id,
                HasZones = thread.HasZones,
                HasRunning = thread.HasContextSwitches,
            });
        }
        // The GPU row Index is the position in this list, and GpuZones later receives that same
        // value.
        var gpus = HostTracy.GpuContexts();
        for (var gpu = 0; gpu < gpus.Count; gpu++)
            _rows.Add(new Row { Kind = Kind.Gpu, Label = "GPU: " + gpus[gpu].Item1, Index = gpu, HasZones = true });
        var cpus = HostTracy.CpuCount();
        for (var core = 0; core < cpus; core++)
            _rows.Add(new Row { Kind = Kind.Cpu, Label = $"core {core}", Index = core });
        // Cpu rows never set HasZones or HasRunning, and Requery queries them by Kind alone.
        _hoverRow = null;
        _dirty = true;
    }

    /// <summary>
    /// Id 0 shows as "idle", and an id that was never reported, such as 42, falls back to "thread
    /// 42".
    /// </summary>
    public string ThreadName(ulong id) => id switch
    {
        0 => "idle",
        HostTracy.OtherProcessThread => "other processes",
        _ => _threadNames.TryGetValue(id, out var name) ? name : $"thread {id}",
    };

    // ---------------- Query ----------------

    public override void _Process(double delta)
    {
        // Changes made while the control is hidden stay pending and are queried once it becomes
        // visible.
        if (_dirty && IsVisibleInTree())
            Requery();
    }

    void Requery()
    {
        _dirty = false;
        var plotWidth = Mathf.Max(1f, Size.X - LabelWidth);
        // Time covered by one pixel, passed to the zone queries. For example, a 1,000,000 span
        // over a 1170-wide control gives a 1000-wide plot and a resolution of 1000.
        var resolution = (long)((ViewEnd - ViewStart) / plotWidth);
        var top = RulerHeight;
        foreach (var row in _rows)
        {
            switch (row.Kind)
            {
                case Kind.Thread:
                    if (row.HasZones)
                        HostTracy.Zones(row.Thread, ViewStart, ViewEnd, resolution, MaxDepth, Capacity, row.Spans);
                    if (row.HasRunning)
                        HostTracy.Running(row.Thread, ViewStart, ViewEnd, Capacity, row.Intervals);
                    break;
                case Kind.Gpu:
                    HostTracy.GpuZones(row.Index, ViewStart, ViewEnd, resolution, MaxDepth, Capacity, row.Spans);
                    break;
                case Kind.Cpu:
                    HostTracy.CpuSlices(row.Index, ViewStart, ViewEnd, Capacity, row.Intervals);
                    break;
            }
            // Depth is one more than the deepest span returned. Cpu rows never fill Spans, so
            // their depth stays 0.
            row.Depth = 0;
            for (var i = 0; i < row.Spans.Count; i++)
                row.Depth = Math.Max(row.Depth, row.Spans.Depth[i] + 1);
            row.Top = top;
            // A thread with depth 3 and a running lane gets 3*17+6 = 57 pixels, a row with no
            // spans still gets one 17-pixel lane, and a core row always gets 17.
            row.Height = row.Kind == Kind.Cpu
                ? ZoneHeight
                : Math.Max(1, row.Depth) * ZoneHeight + (row.HasRunning ? 6f : 0f);
            top += row.Height + RowGap;
        }
        // The total laid-out height becomes the minimum size, so an enclosing scroll container can
        // scroll through every row.
        CustomMinimumSize = new Vector2(0, top);
        // Hover indices point into buffers that were just refilled, so they are recomputed against
        // the new data.
        UpdateHover();
        QueueRedraw();
    }

    // ---------------- Pixel ↔ time ----------------

    float X(long time) =>
        LabelWidth + (float)((double)(time - ViewStart) / (ViewEnd - ViewStart) * (Size.X - LabelWidth));

    /// <summary>
    /// This inverts X. The width is clamped to at least 1 so a control narrower than the label
    /// column does not divide by zero.
    /// </summary>
    long TimeAt(float x) =>
        ViewStart + (long)((x - LabelWidth) / Mathf.Max(1f, Size.X - LabelWidth) * (ViewEnd - ViewStart));

    // ---------------- Drawing ----------------

    public override void _Draw()
    {
        DrawRect(new Rect2(Vector2.Zero, Size), new Color(0, 0, 0, 0.3f));
        var font = ThemeDB.FallbackFont;
        DrawRuler(font);
        foreach (var row in _rows)
        {
            DrawRect(new Rect2(0, row.Top, Size.X, row.Height), new Color(1, 1, 1, 0.025f));
            DrawString(font, new Vector2(4, row.Top + 13), Fit(row.Label, LabelWidth - 8),
                HorizontalAlignment.Left, -1, FontSize, new Color(0.8f, 0.88f, 1f));
            // Core rows draw their intervals as full-height coloured slices instead of zones plus
            // a running lane.
            if (row.Kind == Kind.Cpu)
            {
                DrawSlices(font, row);
                continue;
            }
            for (var i = 0; i < row.Spans.Count; i++)
                DrawZone(font, row, i);
            if (row.HasRunning)
            {
                // The running lane sits just below the zone stack, inside the 6 pixels that
                // Requery added for it.
                var lane = row.Top + Math.Max(1, row.Depth) * ZoneHeight + 1;
                for (var i = 0; i < row.Intervals.Count; i++)
                {
                    var (x0, x1) = Clip(row.Intervals.Start[i], row.Intervals.End[i]);
                    DrawRect(new Rect2(x0, lane, x1 - x0, RunningHeight), new Color(0.35f, 0.8f, 0.45f, 0.85f));
                }
            }
        }
        DrawTooltip(font);
    }

    (float x0, float x1) Clip(long start, long end)
    {
        // Keeps a span out of the label column and off the right edge, and makes it at least 1
        // pixel wide so tiny spans stay visible and hoverable.
        var x0 = Mathf.Max(LabelWidth, X(start));
        var x1 = Mathf.Min(Size.X, X(end));
        return (x0, Mathf.Max(x0 + 1, x1));
    }

    /// <summary>
    /// Zones stack downward by depth, with a 1-pixel gap between depth lanes.
    /// </summary>
    void DrawZone(Font font, Row row, int i)
    {
        var (x0, x1) = Clip(row.Spans.Start[i], row.Spans.End[i]);
        var y = row.Top + row.Spans.Depth[i] * ZoneHeight;
        var location = HostTracy.Location(row.Spans.SrcLoc[i]);
        var colour = ZoneColour(location);
        if (row == _hoverRow && i == _hoverIndex)
            colour = colour.Lightened(0.35f);
        DrawRect(new Rect2(x0, y, x1 - x0, ZoneHeight - 1), colour);
        // A label is drawn only on zones wider than 30 pixels, and it shows the location name
        // followed by the duration.
        if (x1 - x0 > 30)
            DrawString(font, new Vector2(x0 + 3, y + 12),
                Fit(location.Name + " " + FormatNs(row.Spans.End[i] - row.Spans.Start[i]), x1 - x0 - 6),
                HorizontalAlignment.Left, -1, FontSize, new Color(0.05f, 0.05f, 0.05f));
    }

    void DrawSlices(Font font, Row row)
    {
        for (var i = 0; i < row.Intervals.Count; i++)
        {
            var (x0, x1) = Clip(row.Intervals.Start[i], row.Intervals.End[i]);
            var thread = row.Intervals.Value[i];
            // Each thread keeps the same hashed colour on every core, and time spent by other
            // processes is shown in flat grey.
            var colour = thread == HostTracy.OtherProcessThread
                ? new Color(0.4f, 0.4f, 0.4f, 0.7f)
                : HashColour(ThreadName(thread));
            if (row == _hoverRow && i == _hoverIndex)
                colour = colour.Lightened(0.35f);
            DrawRect(new Rect2(x0, row.Top, x1 - x0, ZoneHeight - 1), colour);
            if (x1 - x0 > 40)
                DrawString(font, new Vector2(x0 + 3, row.Top + 12), Fit(ThreadName(thread), x1 - x0 - 6),
                    HorizontalAlignment.Left, -1, FontSize, new Color(0.05f, 0.05f, 0.05f));
        }
    }

    void DrawRuler(Font font)
    {
        var span = ViewEnd - ViewStart;
        var plot = Mathf.Max(1f, Size.X - LabelWidth);
        // For example, a 1,000,000 span over a 1000-pixel plot gives a spacing of 100,000.
        var spacing = span / plot * 100d; // Ticks ~100px apart.
        // The power of ten at or below the spacing, so a spacing of 130 gives a magnitude of 100.
        var magnitude = Math.Pow(10d, Math.Floor(Math.Log10(Math.Max(1d, spacing))));
        // Rounds up to 1, 2, 5 or 10 times the magnitude, so a spacing of 130 becomes a step of
        // 200 and 100,000 stays 100,000.
        long step = (long)(spacing <= magnitude ? magnitude : spacing <= 2 * magnitude ? 2 * magnitude : spacing <= 5 * magnitude ? 5 * magnitude : 10 * magnitude);
        // Origin sits on the step grid, so shifting the window scrolls the
        // caption instead of replacing it.
        var tick = Origin + (ViewStart - Origin) / step * step;
        // Ticks that fall left of the plot are skipped, not clamped, so no label lands over the
        // row names.
        for (; tick <= ViewEnd; tick += step)
        {
            var x = X(tick);
            if (x < LabelWidth) continue;
            DrawLine(new Vector2(x, 0), new Vector2(x, Size.Y), new Color(1, 1, 1, 0.06f));
            DrawString(font, new Vector2(x + 3, 14), FormatNs(tick - Origin),
                HorizontalAlignment.Left, -1, FontSize, new Color(1, 1, 1, 0.55f));
        }
        // The label column of the ruler shows the total width of the window.
        DrawString(font, new Vector2(4, 14), "view " + FormatNs(span),
            HorizontalAlignment.Left, -1, FontSize, new Color(1, 1, 1, 0.55f));
    }

    /// <summary>
    /// The first line is the thread or zone name, drawn in white. Zone tooltips add the function
    /// only when it differs from the name, and add the file only when one is known.
    /// </summary>
    void DrawTooltip(Font font)
    {
        if (_hoverRow is null || _hoverIndex < 0) return;
        var lines = new List<string>();
        if (_hoverRow.Kind == Kind.Cpu)
        {
            lines.Add(ThreadName(_hoverRow.Intervals.Value[_hoverIndex]));
            lines.Add(FormatNs(_hoverRow.Intervals.End[_hoverIndex] - _hoverRow.Intervals.Start[_hoverIndex]) + " on " + _hoverRow.Label);
        }
        else
        {
            var l = HostTracy.Location(_hoverRow.Spans.SrcLoc[_hoverIndex]);
            lines.Add(l.Name);
            lines.Add(FormatNs(_hoverRow.Spans.End[_hoverIndex] - _hoverRow.Spans.Start[_hoverIndex]) + "   at " + FormatNs(_hoverRow.Spans.Start[_hoverIndex] - Origin));
            if (l.Function.Length > 0 && l.Function != l.Name) lines.Add(l.Function);
            if (l.File.Length > 0) lines.Add($"{l.File}:{l.Line}");
        }
        var width = 0f;
        foreach (var line in lines)
            width = Mathf.Max(width, font.GetStringSize(line, HorizontalAlignment.Left, -1, FontSize).X);
        var position = _mouse + new Vector2(14, 14);
        var area = new Rect2(position, new Vector2(width + 12, lines.Count * (FontSize + 3) + 8));
        // If the box would run past the right edge, it is moved left to fit, but never past x = 0.
        if (area.End.X > Size.X) area.Position = new Vector2(Mathf.Max(0, Size.X - area.Size.X), area.Position.Y);
        DrawRect(area, new Color(0.08f, 0.09f, 0.11f, 0.95f));
        DrawRect(area, new Color(1, 1, 1, 0.3f), false, 1);
        for (var i = 0; i < lines.Count; i++)
            DrawString(font, area.Position + new Vector2(6, 15 + i * (FontSize + 3)), lines[i],
                HorizontalAlignment.Left, -1, FontSize, i == 0 ? Colors.White : new Color(0.8f, 0.85f, 0.9f));
    }

    // ---------------- Input ----------------

    public override void _GuiInput(InputEvent @event)
    {
        switch (@event)
        {
            // Wheel up scales the window by 0.8 to zoom in, and wheel down scales it by 1.25 to
            // zoom out, both around the cursor.
            case InputEventMouseButton
            {
                Pressed: true,
                ButtonIndex: MouseButton.WheelUp or MouseButton.WheelDown,
            } button:
                Zoom(button.Position.X, button.ButtonIndex == MouseButton.WheelUp ? 0.8 : 1.25);
                AcceptEvent();
                return;
            // Factors of zero or below are ignored, which keeps the division defined. A factor of
            // 2 gives a scale of 0.5, which zooms in twofold.
            case InputEventMagnifyGesture { Factor: > 0 } magnify:
                Zoom(magnify.Position.X, 1.0 / magnify.Factor);
                AcceptEvent();
                return;
            case InputEventPanGesture pan:
                Pan(pan.Delta.X * 8f);
                AcceptEvent();
                return;
            // This case must come before the plain left-press case, which matches only when
            // DoubleClick is false. Core slices are not framed.
            case InputEventMouseButton { Pressed: true, DoubleClick: true, ButtonIndex: MouseButton.Left }:
                if (_hoverRow is not null && _hoverRow.Kind != Kind.Cpu && _hoverIndex >= 0)
                {
                    // Frame one instance: its own bounds plus a margin, still
                    // only lazy data from here on.
                    var start = _hoverRow.Spans.Start[_hoverIndex];
                    var end = _hoverRow.Spans.End[_hoverIndex];
                    // A span of 2000 gets a margin of 100, which is 5% on each side. Spans shorter
                    // than 20 still get a margin of 1.
                    var margin = Math.Max(1, (end - start) / 20);
                    SetView(start - margin, end + margin);
                    UserMoved?.Invoke();
                }
                AcceptEvent();
                return;
            case InputEventMouseButton { Pressed: true, DoubleClick: false, ButtonIndex: MouseButton.Left } button:
                _mouse = button.Position;
                UpdateHover();
                QueueRedraw();
                return;
            case InputEventMouseMotion motion:
                _mouse = motion.Position;
                // Dragging with the left button pans, and hover tracking continues during the
                // drag.
                if ((motion.ButtonMask & MouseButtonMask.Left) != 0 && motion.Relative.X != 0)
                    Pan(motion.Relative.X);
                UpdateHover();
                QueueRedraw();
                return;
        }
    }

    /// <summary>
    /// With the window [0, 1000] and the cursor at time 500, a scale of 0.8 gives [100, 900] and a
    /// scale of 1.25 gives [-125, 1125]. The time under the cursor stays fixed.
    /// </summary>
    void Zoom(float x, double scale)
    {
        var anchor = TimeAt(x);
        SetView(
            anchor - (long)((anchor - ViewStart) * scale),
            anchor + (long)((ViewEnd - anchor) * scale));
        UserMoved?.Invoke();
    }

    /// <summary>
    /// Dragging 100 pixels right over a 1000-pixel plot showing a span of 1,000,000 shifts the
    /// window 100,000 earlier, so the content follows the cursor.
    /// </summary>
    void Pan(float pixels)
    {
        var shift = (long)(-pixels / Mathf.Max(1f, Size.X - LabelWidth) * (ViewEnd - ViewStart));
        SetView(ViewStart + shift, ViewEnd + shift);
        UserMoved?.Invoke();
    }

    public override void _Notification(int what)
    {
        // Clearing the row is enough to hide the tooltip, because DrawTooltip checks _hoverRow
        // before it reads the index.
        if (what == (int)NotificationMouseExit)
        {
            _hoverRow = null;
            QueueRedraw();
        }
    }

    /// <summary>
    /// Only the row under the cursor is searched. In a zone row only spans at the depth lane under
    /// the cursor count, and the first match wins.
    /// </summary>
    void UpdateHover()
    {
        _hoverRow = null;
        _hoverIndex = -1;
        if (_mouse.X < LabelWidth) return;
        foreach (var row in _rows)
        {
            if (_mouse.Y < row.Top || _mouse.Y >= row.Top + row.Height) continue;
            if (row.Kind == Kind.Cpu)
            {
                for (var i = 0; i < row.Intervals.Count; i++)
                {
                    var (x0, x1) = Clip(row.Intervals.Start[i], row.Intervals.End[i]);
                    if (_mouse.X >= x0 && _mouse.X < x1)
                    {
                        (_hoverRow, _hoverIndex) = (row, i);
                        return;
                    }
                }
                return;
            }
            // For example, a cursor 40 pixels below the row top gives depth 2. In the running lane
            // the depth equals the row depth, so no span matches there.
            var depth = (int)((_mouse.Y - row.Top) / ZoneHeight);
            for (var i = 0; i < row.Spans.Count; i++)
            {
                if (row.Spans.Depth[i] != depth) continue;
                var (x0, x1) = Clip(row.Spans.Start[i], row.Spans.End[i]);
                if (_mouse.X >= x0 && _mouse.X < x1)
                {
                    (_hoverRow, _hoverIndex) = (row, i);
                    return;
                }
            }
            return;
        }
    }

    // ---------------- Formatting ----------------

    public static string FormatNs(long ns)
    {
        // The unit is chosen from the absolute value, so negative offsets format like positive
        // ones. For example, 1,500,000 gives "1.5 ms" and 999 gives "999 ns".
        var t = Math.Abs((double)ns);
        if (t < 1000) return $"{ns} ns";
        if (t < 1_000_000) return $"{ns / 1e3:0.##} µs";
        if (t < 1_000_000_000) return $"{ns / 1e6:0.##} ms";
        return $"{ns / 1e9:0.###} s";
    }

    /// The user's colour, or one hashed from the name – Tracy zones are free.
    public static Color ZoneColour(HostTracy.SourceLocation location) =>
        location.Color != 0
            ? new Color(((location.Color >> 16) & 255) / 255f, ((location.Color >> 8) & 255) / 255f, (location.Color & 255) / 255f)
            : HashColour(location.Name);

    /// <summary>
    /// The hash is multiplied and xored over each character and reduced to a hue, at fixed
    /// saturation and value, so equal names always share a colour.
    /// </summary>
    public static Color HashColour(string text)
    {
        var hash = 0x811C9DC5u;
        foreach (var c in text) hash = (hash ^ c) * 0x01000193u;
        return Color.FromHsv((hash % 360) / 360f, 0.45f, 0.82f);
    }

    static string Fit(string text, float width)
    {
        // Assumes about 6.96 pixels per character. A width of 70 allows 10 characters, so a
        // 12-character label becomes 9 characters plus an ellipsis, and a width under about 14
        // gives an empty string.
        var fit = (int)(width / 6.96f);
        return fit > 1 ? text.Length > fit ? text[..(fit - 1)] + "…" : text : string.Empty;
    }
}
