using Peldelix.Entities;
using Peldelix.Host;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable2;
using System;

/// The expression meter: the bar, its fill, its flash and the pips above it, published from
/// the host's meter state.
public static class Engine_UiHudExpressionMeter
{
	// The pips above the bar: the hero's, the henchman's, or both at once.
	public const string HeroPip = "HeroPip", HenchmanPip = "HenchmanPip", BothPip = "BothPip";

	/// The smoothing constants: the share of the last drawn value retained, the leap that
	/// stands as a flick, and the seconds a position is predicted along the last speed.
	const float PipRetain = 0.35f, PipFlick = 15f, PipPredictWindow = 0.15f;

	public static void Publish(HostBridge.ExpressionMeter meter, IEvaluatedExpressionHud hud, bool mine = true, int ownPip = 0)
	{
		var values = hud.Values;
		var shown = meter.Up && mine;
		State(values, "ExpressionMeter", shown);
		// A fill size with no value counts as empty.
		var fill = values.Meter(Engine_HudValues.Handle.For("ExpressionFillSize")) ?? 0f;
		// In mode 3 the fill stays shown even when empty.
		State(values, "ExpressionFill", shown && (meter.Mode == 3 || meter.Live || fill > 0f));
		State(values, "FlashExpressionMeter", shown && meter.Mode == 3 && meter.Band == 2);
		hud.ExpressionBand = shown ? meter.Band : -1;
		// With no pip running, or the bar hidden, the pip goes and its smoothing restarts.
		if (!meter.PipRunning || !shown)
		{
			hud.ExpressionPip = null;
			hud.PipLastPosition = float.NaN;
			hud.PipDrawn = float.NaN;
			return;
		}
		// ownPip 2 or 1 forces the henchman or hero pip. Otherwise both armed gives BothPip, only
		// B gives the henchman, and anything else gives the hero.
		var which = ownPip == 2 ? HenchmanPip : ownPip == 1 ? HeroPip
			: !meter.ArmedA || !meter.ArmedB ? meter.ArmedB ? HenchmanPip : HeroPip : BothPip;
		// Maps a 0..100 position to -65..65: 50 gives 0, 100 gives 65.
		hud.ExpressionPip = (which, Smoothed(meter, hud) * 1.3f - 65f);
	}

	static float Smoothed(HostBridge.ExpressionMeter meter, IEvaluatedExpressionHud hud)
	{
		var now = Engine_DrawnFrame.NowUsec;
		// A NaN last position never equals any value, so the first call after a restart always
		// takes this branch.
		if (meter.Position != hud.PipLastPosition)
		{
			hud.PipLastPosition = meter.Position;
			hud.PipLastUsec = now;
			// A leap over 15 snaps to the new position. Otherwise drawn 40 and position 50 give
			// 40*0.35 + 50*0.65 = 46.5.
			hud.PipDrawn = float.IsNaN(hud.PipDrawn) || Math.Abs(hud.PipDrawn - meter.Position) > PipFlick
				? meter.Position
				: hud.PipDrawn * PipRetain + meter.Position * (1f - PipRetain);
			return hud.PipDrawn;
		}
		if (meter.Speed == 0f || float.IsNaN(hud.PipDrawn))
			return meter.Position;
		var dt = (now - hud.PipLastUsec) * 1e-6f;
		// Prediction only runs for 0.15 s after the last change.
		if (dt > PipPredictWindow)
			return meter.Position;
		var predicted = hud.PipDrawn + meter.Speed * dt;
		// Overshoot reflects off the ends: 104 gives 96 and -3 gives 3.
		if (predicted > 100f)
			predicted = Math.Max(0f, 200f - predicted);
		else if (predicted < 0f)
			predicted = Math.Min(100f, -predicted);
		return predicted;
	}

	static void State(Engine_HudValues values, string name, bool on)
		=> values.StateVisible(Peldelix.Core.Engine_GameHash.Fnv1(name), on);
}
