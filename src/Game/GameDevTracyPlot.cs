/*
 * Plots one counter's samples over the span [t0, t1] given to Show. Show fills two fixed 800-entry
 * buffers through HostTracy.PlotData and keeps the count it returns. _Draw maps each sample's time
 * to x and its value to y against the plot's overall Min and Max, then prints a header that
 * formats values according to the plot's format.
 */
using Godot;
using System;
using Peldelix.Host;

namespace Peldelix.Game;

/// <summary>One plot over the timeline's range — a counter or sampled value wiggling over
/// time, like "VRAM used" or "GPU %".</summary>
public partial class GameDevTracyPlot : Control {
	const int FontSize = 12, Points = 800;
	int _count;
	long _t0;
	HostTracy.PlotInfo _plot;
	readonly long[] _time = new long[Points];
	readonly double[] _value = new double[Points];
	Vector2[] _line = Array.Empty<Vector2>();
	long _t1 = 1;
	
	public GameDevTracyPlot() {
		CustomMinimumSize = new Vector2(0, 74);
		SizeFlagsHorizontal = SizeFlags.ExpandFill;
	}
	
	public void Show(HostTracy.PlotInfo plot, long t0, long t1) {
		// Forcing t1 above t0 keeps the time divisor in _Draw at 1 ns or more.
		_plot = plot; _t0 = t0; _t1 = Math.Max(t0 + 1, t1);
		_count = HostTracy.PlotData(plot.Index, t0, t1, _time, _value);
		QueueRedraw();
	}
	
	public override void _Draw() {
		DrawRect(new Rect2(Vector2.Zero, Size), new Color(0, 0, 0, 0.3f));
		Font font = ThemeDB.FallbackFont;
		// A flat plot, where Max is not above Min, gets a span of 1 so the y scale does not divide
		// by zero.
		double lo = _plot.Min, hi = _plot.Max > lo ? _plot.Max : lo + 1;
		float top = 18, bottom = Size.Y - top - 4;
		if (_count > 0) {
			// The point buffer is reused and reallocated only when the sample count changes.
			if (_line.Length != _count)
				_line = new Vector2[_count];
			for (int i = 0; i < _count; i++) {
				float x = (float) ((_time[i] - _t0) / (double) (_t1 - _t0) * Size.X);
				float y = top + bottom - (float) ((_value[i] - lo) / (hi - lo) * bottom);
				_line[i] = new Vector2(x, y);
			}
			// A polyline needs at least two points, so a single sample is not drawn.
			if (_count >= 2)
				DrawPolyline(_line, GameDevTracyTimeline.HashColour(_plot.Name), 1.5f, true);
		}
		string last = _count > 0 ? Format(_value[_count - 1]) : "—";
		DrawString(font, new Vector2(4, 13), $"{_plot.Name}   {_plot.Count:N0} points   min {Format(_plot.Min)}   max {Format(_plot.Max)}   last {last}", fontSize: FontSize, modulate: new Color(1, 1, 1, 0.8f));
	}
	
	string Format(double value) {
		switch (_plot.Format) {
			// Bytes are shown in MiB: for example, 3145728 becomes "3.0 MB".
			case HostTracy.PlotFormat.Bytes: return $"{value / (1024 * 1024):0.0} MB";
			case HostTracy.PlotFormat.Percent: return $"{value:0.0} %";
			case HostTracy.PlotFormat.Watts: return $"{value:0.00} W";
			// Very large or very small nonzero values switch to exponent form, so 2500000 prints
			// as "2.5e6".
			default: return Math.Abs(value) >= 1e6 || (value != 0 && Math.Abs(value) < 1e-3) ? value.ToString("0.###e0") : value.ToString("0.###");
		}
	}
}
