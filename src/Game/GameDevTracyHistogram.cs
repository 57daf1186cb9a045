/*
 * Draws a bar chart of how many found instances fell into each duration bucket, for the result
 * handed to Show. Fraction maps a duration to a 0–1 position across the width, and At does the
 * reverse; both use a log scale when the result asks for one and Min is positive, and a linear one
 * otherwise. _Draw uses Fraction to place the median and p95 lines. Mouse input turns the cursor's
 * x into a bucket index kept in _hover, and _Draw then asks At for that bucket's edges to build
 * the readout.
 */
using Godot;
using System;
using Peldelix.Host;

namespace Peldelix.Game;

/// <summary>How often each duration occurred, for all instances of the zone the Find zones tab
/// picked. The median and the 95th percentile overlay the histogram; pointing at a bar shows a count for
/// the part of the distribution under the cursor.</summary>
public partial class GameDevTracyHistogram : Control {
	const int FontSize = 12;
	HostTracy.FindZoneResult _result;
	/// <summary>
	/// Bucket index under the cursor, or -1 when the cursor is outside the control.
	/// </summary>
	int _hover = -1;
	
	public GameDevTracyHistogram() {
		CustomMinimumSize = new Vector2(0, 150);
		SizeFlagsHorizontal = SizeFlags.ExpandFill;
		MouseFilter = MouseFilterEnum.Stop;
	}
	
	public void Show(HostTracy.FindZoneResult result) {
		_result = result;
		QueueRedraw();
	}
	
	double Fraction(long ns) {
		HostTracy.FindZoneResult r = _result;
		// Returns 0 when there is no result or no spread, so the lines sit at the left edge.
		if (r == null || r.Max <= r.Min) return 0;
		// Log example: with Min 10 ns and Max 1000 ns, 100 ns gives (ln 100 − ln 10) / (ln 1000 −
		// ln 10) = 0.5, where the linear branch would give 90/990 ≈ 0.09. Durations are clamped to
		// 1 so the log of zero is never taken.
		if (r.LogScale && r.Min > 0)
			return (Math.Log(Math.Max(ns, 1)) - Math.Log(r.Min)) / (Math.Log(r.Max) - Math.Log(r.Min));
		return (double) (ns - r.Min) / (r.Max - r.Min);
	}
	
	long At(double t) {
		HostTracy.FindZoneResult r = _result;
		// Inverse of Fraction, for example t = 0.5 with Min 10 and Max 1000 on a log scale gives
		// exp(ln 10 + 0.5·ln 100) = 100 ns. It is only called from _Draw once _result is known to
		// be non-null.
		if (!r.LogScale || r.Min <= 0) return r.Min + (long) (t * (r.Max - r.Min));
		return (long) Math.Exp(Math.Log(r.Min) + t * (Math.Log(r.Max) - Math.Log(r.Min)));
	}
	
	public override void _Draw() {
		DrawRect(new Rect2(Vector2.Zero, Size), new Color(0, 0, 0, 0.35f));
		Font font = ThemeDB.FallbackFont;
		HostTracy.FindZoneResult r = _result;
		if (r == null || r.Count == 0) {
			DrawString(font, new Vector2(8, 20), "pick a zone above to find all its instances", fontSize: FontSize, modulate: new Color(1, 1, 1, 0.5f));
			return;
		}
		// The peak starts at 1 so an all-zero histogram does not divide by zero.
		ulong peak = 1;
		foreach (ulong n in r.Histogram) peak = Math.Max(peak, n);
		// The 18 px at the top hold the readout and the 16 px at the bottom hold the min and max
		// labels.
		float top = 18, bottom = Size.Y - top - 16, w = Size.X / r.Histogram.Length;
		for (int i = 0; i < r.Histogram.Length; i++) {
			float h = (float) ((double) r.Histogram[i] / peak * bottom);
			DrawRect(new Rect2(i * w, top + bottom - h, Mathf.Max(1, w - 1), h), i == _hover ? new Color(0.6f, 0.8f, 1) : new Color(0.35f, 0.6f, 0.9f));
		}
		foreach ((long ns, string label, Color colour) in new[] { (r.Median, "median", new Color(0.4f, 0.9f, 0.5f)), (r.P95, "p95", new Color(0.95f, 0.75f, 0.3f)) }) {
			float x = (float) (Fraction(ns) * Size.X);
			DrawLine(new Vector2(x, top), new Vector2(x, top + bottom), colour, 1.5f);
			DrawString(font, new Vector2(x + 3, top + 12), label + " " + GameDevTracyTimeline.FormatNs(ns), fontSize: FontSize, modulate: colour);
		}
		DrawString(font, new Vector2(4, Size.Y - 3), GameDevTracyTimeline.FormatNs(r.Min), fontSize: FontSize, modulate: new Color(1, 1, 1, 0.6f));
		string hi = GameDevTracyTimeline.FormatNs(r.Max);
		DrawString(font, new Vector2(Size.X - 6 - font.GetStringSize(hi, fontSize: FontSize).X, Size.Y - 3), hi, fontSize: FontSize, modulate: new Color(1, 1, 1, 0.6f));
		string readout = _hover < 0 || _hover >= r.Histogram.Length
			? string.Format("{0:N0} instances, {1} scale", r.Count, r.LogScale ? "log" : "linear")
			: string.Format("{0} – {1}: {2:N0} instances", GameDevTracyTimeline.FormatNs(At((double) _hover / r.Histogram.Length)), GameDevTracyTimeline.FormatNs(At((double) (_hover + 1) / r.Histogram.Length)), r.Histogram[_hover]);
		DrawString(font, new Vector2(4, 13), readout, fontSize: FontSize, modulate: new Color(1, 1, 1, 0.8f));
	}
	
	public override void _GuiInput(InputEvent @event) {
		if ((@event is InputEventMouseMotion || @event is InputEventMouseButton { Pressed: true }) && _result != null) {
			Vector2 at = @event is InputEventMouse m ? m.Position : Vector2.Zero;
			// At the far right edge the index can equal Histogram.Length, which the readout treats
			// as no hover. Mathf.Max avoids dividing by a zero width.
			_hover = (int) (at.X / Mathf.Max(1, Size.X) * _result.Histogram.Length);
			QueueRedraw();
		}
	}
	
	public override void _Notification(int what) {
		if (what == NotificationMouseExit) {
			_hover = -1;
			QueueRedraw();
		}
	}
}
