using System;
using System.Collections.Generic;
using Peldelix.Titles.Fable2.PubGames.Framework;

namespace Peldelix.Titles.Fable2.PubGames.MageDice;

/// <summary>
/// Drives the MageDice odds/tips screen, the cash and tournament titles, and the overlay button
/// pulses.
/// </summary>
public sealed class MageDiceOverlayManager : OverlayManager
{
	private readonly MageDice _mageDice;

	/// <summary>
	/// -1 means nothing has been built yet, so the first UpdateQuickTips always runs InitQuickTips.
	/// </summary>
	private int _lastVariant = -1;

	/// <summary>
	/// -1 forces the pay labels to redraw on the next UpdateQuickTips.
	/// </summary>
	private int _lastCost = -1;

	private Localizer Localizer => Game.Localizer;

	public MageDiceOverlayManager(MageDice mageDice, IPubClip root)
		: base(mageDice, root)
	{
		_mageDice = mageDice;
	}

	protected override int GetPlays()
	{
		return _mageDice.TotalSpins;
	}

	protected override void InitQuickTips(IPubClip clip)
	{
		_lastVariant = _mageDice.ActiveVariantIndex;
		// Resetting the cost makes UpdateQuickTips redraw the pays for the new variant, even when
		// the cost per spin is unchanged.
		_lastCost = -1;
		int gameType = _mageDice.Variant.GameType;
		// Integer half of the game type picks the frame: 6 gives frame 3, or frame 4 when the
		// chain does not pay on two.
		int num = gameType / 2;
		if (num == 3 && !_mageDice.Variant.ChainPaysOnTwo)
		{
			num++;
		}
		clip.GotoAndStop(num);
		List<string> reelImages = _mageDice.Variant.ReelImages;
		List<int> types = _mageDice.Variant.Types;
		string child = "txtOddsBodyNormal";
		int num2 = 0;
		int num3 = -1;
		// Types 5-7 mark the special reel, and the last one found wins. Types 8 and 9 fill token0,
		// token1, … in reel order. With no special reel, num3 stays -1 and the normal odds text
		// remains.
		for (int i = 0; i < reelImages.Count; i++)
		{
			bool flag = false;
			switch (types[i])
			{
			case 5:
				num3 = i;
				child = "txtOddsBodyBonusReel";
				break;
			case 6:
				num3 = i;
				child = "txtOddsBodyBonusMultiplier";
				break;
			case 7:
				num3 = i;
				child = "txtOddsBodyBonusSpin";
				break;
			case 8:
			case 9:
				flag = true;
				break;
			}
			if (flag)
			{
				IPubClip child2 = clip.GetChild("token" + num2);
				if (child2 != null)
				{
					MageDice.ReplaceClip(clip, child2, reelImages[i]);
				}
				num2++;
			}
		}
		LocalizeChild(clip, "oddsText", child);
		LocalizeChild(clip, "oddsText2", "txtOddsBodyGeneral");
		IPubClip child3 = clip.GetChild("title");
		if (child3 != null)
		{
			SetVariantTitle(child3);
		}
		IPubClip child4 = clip.GetChild("special");
		if (child4 != null)
		{
			// The special clip stays hidden either way; only its image is swapped when a special
			// reel exists.
			child4.Visible = false;
			if (num3 >= 0)
			{
				MageDice.ReplaceClip(clip, child4, reelImages[num3]);
			}
		}
		IPubClip child5 = clip.GetChild("freeSpinLegend");
		if (child5 == null)
		{
			return;
		}
		if (!_mageDice.Variant.HasBonusSpin)
		{
			child5.Visible = false;
			return;
		}
		// One legend entry for each count from 2 to GameType. A pay of zero or less shows the
		// "none" text.
		for (int j = 2; j <= gameType; j++)
		{
			int num4 = _mageDice.Variant.TokenPays(num3, j);
			IPubClip child6 = child5.GetChild("free" + j);
			if (child6 != null)
			{
				Localizer.Localize(child6, (num4 <= 0) ? "txtOddsPayValueNone" : "txtOddsPayValue", new Dictionary<string, string> { { "value", num4.ToString() } });
			}
		}
	}

	protected override void UpdateQuickTips(IPubClip clip)
	{
		if (_lastVariant != _mageDice.ActiveVariantIndex)
		{
			InitQuickTips(clip);
		}
		// Only board 0's cost is read, and the labels are redrawn only when that cost changes.
		int num = _mageDice.GetBoard(0).CostPerSpin();
		if (_lastCost == num)
		{
			return;
		}
		_lastCost = num;
		int gameType = _mageDice.Variant.GameType;
		List<int> types = _mageDice.Variant.Types;
		int num2 = 0;
		for (int i = 0; i < types.Count; i++)
		{
			if (types[i] != 8 && types[i] != 9)
			{
				continue;
			}
			for (int j = 2; j <= gameType; j++)
			{
				// The label name joins the count and the token index: count 3 of the second token
				// is "pay31". A pay of 4 at cost 5 shows 20.
				int num3 = _mageDice.Variant.TokenPays(i, j) * num;
				IPubClip child = clip.GetChild("pay" + j + num2);
				if (child != null)
				{
					Localizer.Localize(child, (num3 <= 0) ? "txtOddsPayValueNone" : "txtOddsPayValue", new Dictionary<string, string> { { "value", num3.ToString() } });
				}
			}
			num2++;
		}
	}

	protected override void InitCashGameOverlay(IPubClip clip)
	{
		IPubClip child = clip.GetChild("title");
		if (child != null)
		{
			SetVariantTitle(child);
		}
	}

	protected override void UpdateTournamentOverlay(IPubClip clip)
	{
		IPubClip child = clip.GetChild("subtitle");
		if (child != null)
		{
			Localizer.Localize(child, "txtTournamentGames", new Dictionary<string, string>
			{
				{
					"game",
					_mageDice.TotalSpins.ToString()
				},
				{
					"total",
					base.Game.TournamentRounds.ToString()
				}
			});
		}
	}

	protected override void PulseBankButton()
	{
		_mageDice.PulseBankButton();
	}

	protected override void PulseStandingsButton()
	{
		_mageDice.PulseStandingsButton();
	}

	protected override void PulseQuickTipsButton()
	{
		_mageDice.PulseQuickTipsButton();
	}

	private void SetVariantTitle(IPubClip t)
	{
		if (base.Game.Tournament)
		{
			Localizer.Localize(t, "txtTournamentTitle", null);
			return;
		}
		string text = base.Game.VariantName;
		// One trailing digit is cut before the "SB" prefix is removed, so "SBClassic2" gives the
		// key "txtVariantSpinnerBoxClassic".
		if (text.Length > 0 && char.IsDigit(text[text.Length - 1]))
		{
			string text2 = text;
			text = text2.Substring(0, text2.Length - 1);
		}
		if (text.StartsWith("SB", StringComparison.Ordinal))
		{
			text = text.Substring(2);
		}
		Localizer.Localize(t, "txtVariantSpinnerBox" + text, null);
	}

	private void LocalizeChild(IPubClip clip, string child, string key)
	{
		IPubClip child2 = clip.GetChild(child);
		if (child2 != null)
		{
			Localizer.Localize(child2, key, null);
		}
	}
}
