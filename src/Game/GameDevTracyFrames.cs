using Godot;
using System;

namespace Peldelix.Game;

/// Recent frames drawn to scale against their own worst frame, so a hitch stands out without hiding the rest.
public partial class GameDevTracyFrames : Control {
    const float Bar = 5f;
    const int FontSize = 12;
    const double Budget120 = 1e9 / 120, Budget60 = 1e9 / 60;

    long[] _start = Array.Empty<long>(), _end = Array.Empty<long>();
    int _count;
    ulong _first, _total, _selected = ulong.MaxValue;
    int _hover = -1;
    float _dragged;

    public event Action<long, long, ulong> FrameSelected;
    public event Action UserMoved;

    /// Anchored to the newest frame rather than to a scroll offset: a session's index only ever grows, so an offset pins the
    /// view to a stretch of frames that is only in memory for a few minutes. Scrolling by hand drops the anchor.
    public bool Follow { get; set; } = true;

    public GameDevTracyFrames() {
        CustomMinimumSize = new Vector2(0, 96); SizeFlagsHorizontal = SizeFlags.ExpandFill; MouseFilter = MouseFilterEnum.Stop;
    }

    public ulong Total => _total;
    public void Clear() { _count = 0; _total = 0; _first = 0; _selected = ulong.MaxValue; QueueRedraw(); }

    /// The last `frames` on screen, for the place that needs their range rather than their image.
    public (long first, long past)? Newest(int frames) {
        if (_count == 0) return null;
        var a = Math.Max(0, _count - frames);
        return (_start[a], _end[_count - 1]);
    }

    public void Reload() {
        var show = Math.Max(1, (int)(Size.X / Bar));
        _total = Peldelix.Host.HostTracy.Frames(0, 0).Total;
        if (Follow) _first = _total > (ulong)show ? _total - (ulong)show : 0;
        // Keeps _first a valid index when the total shrinks, and at 0 when empty.
        _first = Math.Min(_first, _total > 0 ? _total - 1 : 0);
        var (s, e, n, _) = Peldelix.Host.HostTracy.Frames(_first, show);
        // The buffers are reused across reloads and only reallocated when too small.
        if (_start.Length < n) { _start = new long[show]; _end = new long[show]; }
        Array.Copy(s, _start, n); Array.Copy(e, _end, n);
        _count = n; QueueRedraw();
    }

    public override void _Draw() {
        DrawRect(new Rect2(Vector2.Zero, Size), new Color(0, 0, 0, .35f));
        var font = ThemeDB.FallbackFont;
        if (_count == 0) { DrawString(font, new Vector2(8, 20), "no frames yet", HorizontalAlignment.Left, -1, FontSize, new Color(1, 1, 1, .5f)); return; }

        // Scaled against the worst frame in view, with a floor above the 60fps budget so short frames don't fill the strip.
        var top = Math.Max(Budget60 * 1.25, 500_000);
        long sum = 0, worst = 0;
        for (var i = 0; i < _count; i++) {
            var d = _end[i] - _start[i];
            top = Math.Max(top, d);
            sum += d; worst = Math.Max(worst, d);
        }
        // The 16 px at the top is left for the summary line.
        var height = Size.Y - 16;
        // Pixels measured up from the bottom. For example, top 20.8 ms with height 80 puts an 8.33
        // ms bar 32 px tall.
        float Y(double ns) => Size.Y - (float)(ns / top * height);

        foreach (var (budget, label) in new[] { (Budget120, "120 fps"), (Budget60, "60 fps") }) {
            var y = Y(budget);
            DrawLine(new Vector2(0, y), new Vector2(Size.X, y), new Color(1, 1, 1, .18f));
            DrawString(font, new Vector2(4, y - 2), label, HorizontalAlignment.Left, -1, 11, new Color(1, 1, 1, .4f));
        }
        for (var i = 0; i < _count; i++) {
            var duration = _end[i] - _start[i];
            var color = duration <= Budget120 ? new Color(.35f, .8f, .45f) : duration <= Budget60 ? new Color(.9f, .8f, .3f) : new Color(.9f, .35f, .3f);
            // The selection is matched by session index, not column, so it stays on its frame
            // while scrolling. The default ulong.MaxValue casts to -1 and never matches. Selection
            // wins over hover.
            if ((long)_first + i == (long)_selected) color = Colors.White; else if (i == _hover) color = color.Lightened(.4f);
            var x = i * Bar;
            DrawRect(new Rect2(x, Y(duration), 4, Size.Y - Y(duration)), color);
        }

        var summary = _hover >= 0 && _hover < _count
            ? $"frame {_first + (ulong)_hover}: {GameDevTracyTimeline.FormatNs(_end[_hover] - _start[_hover])}"
            : $"frames {_first}-{_first + (ulong)_count - 1} of {_total}   ·   mean {GameDevTracyTimeline.FormatNs(sum / _count)}   ·   worst {GameDevTracyTimeline.FormatNs(worst)}";
        DrawString(font, new Vector2(Size.X - 8 - font.GetStringSize(summary, HorizontalAlignment.Left, -1, FontSize).X, 13), summary, HorizontalAlignment.Left, -1, FontSize, new Color(1, 1, 1, .75f));
    }

    public override void _GuiInput(InputEvent @event) {
        if (@event is InputEventMouseButton b && b.Pressed) {
            switch (b.ButtonIndex) {
                case MouseButton.Left:
                    if ((int)(b.Position.X / Bar) is var i && i >= 0 && i < _count) {
                        _selected = _first + (ulong)i; FrameSelected?.Invoke(_start[i], _end[i], _selected); QueueRedraw();
                    }
                    break;
                // A wheel step moves a quarter of the visible frames, at least one.
                case MouseButton.WheelUp: Scroll(-Math.Max(1, (int)(Size.X / Bar) / 4)); break;
                case MouseButton.WheelDown: Scroll(Math.Max(1, (int)(Size.X / Bar) / 4)); break;
                // Other buttons return without AcceptEvent, so the event goes on to other
                // controls.
                default: return;
            }
            AcceptEvent(); return;
        }
        // Pan gestures report the content's motion, so scrolling through past frames goes the way the thumb travels.
        if (@event is InputEventPanGesture g) { _dragged -= g.Delta.X * 8; ScrollByDrag(); AcceptEvent(); return; }
        if (@event is InputEventMouseMotion m) {
            // This may point past the loaded frames; _Draw checks the bounds.
            _hover = (int)(m.Position.X / Bar);
            if (((int)m.ButtonMask & (int)MouseButtonMask.Left) != 0 && m.Relative.X != 0) { _dragged -= m.Relative.X; ScrollByDrag(); }
            QueueRedraw();
        }
    }

    /// Pan gestures and click drags both lead here, so the remainder accumulates and a slow drag across a couple of pixels
    /// isn't a no-op on every motion event.
    void ScrollByDrag() { var f = (int)(_dragged / Bar); if (f != 0) { _dragged -= f * Bar; Scroll(f); } }

    void Scroll(long frames) {
        var show = Math.Max(1, (int)(Size.X / Bar));
        // Kept within [0, total - show], so the last page is always full; with fewer frames than
        // fit, the view stays at 0.
        _first = (ulong)Math.Clamp((long)_first + frames, 0, Math.Max(0, (long)_total - show));
        // Follow must be cleared before Reload runs, or Reload would snap the view back to the
        // newest frames.
        Follow = false; UserMoved?.Invoke(); Reload();
    }

    public override void _Notification(int what) { if (what == NotificationMouseExit) { _hover = -1; QueueRedraw(); } }
}
