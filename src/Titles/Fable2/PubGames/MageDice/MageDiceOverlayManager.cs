/*
 * Fills in the dice game's overlay screens: quick tips, the cash-game title and the tournament
 * subtitle, with the button pulses passed through to the game. InitQuickTips picks the tips frame
 * from the variant, swaps token and special images in from the reel images, and writes the odds
 * text and free-spin legend. UpdateQuickTips re-runs that setup when the active variant changes,
 * and rewrites the per-token pay values only when the board's cost per spin changes. The two
 * cached fields link the two methods.
 */
using System;
using System.Collections.Generic;
using Peldelix.Titles.Fable2.PubGames.Framework;

namespace Peldelix.Titles.Fable2.PubGames.MageDice;

public sealed class MageDiceOverlayManager : OverlayManager
{
	private readonly MageDice _mageDice;

	/// <summary>
	/// A value of -1 means not yet shown; the caches make UpdateQuickTips skip work that is already
	/// done.
	/// </summary>
	private int _lastVariant = -1;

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
		// Resetting the cached cost makes the next UpdateQuickTips rewrite all pay values for this
		// layout.
		_lastCost = -1;
		int gameType = _mageDice.Variant.GameType;
		// The frame is half the game type, so types 6 and 7 both give frame 3. Frame 3 moves to
		// frame 4 when the variant's chain does not pay on two.
		int frame = gameType / 2;
		if (frame == 3 && !_mageDice.Variant.ChainPaysOnTwo)
		{
			frame++;
		}
		clip.GotoAndStop(frame);
		List<string> reelImages = _mageDice.Variant.ReelImages;
		List<int> types = _mageDice.Variant.Types;
		string oddsKey = "txtOddsBodyNormal";
		int tokenIndex = 0;
		int specialReel = -1;
		// Types 5-7 mark the special reel, and the last one found wins. Types 8 and 9 fill token0,
		// token1, … in reel order. With no special reel, specialReel stays -1 and the normal odds text
		// remains.
		for (int i = 0; i < reelImages.Count; i++)
		{
			bool isToken = false;
			switch (types[i])
			{
			case 5:
				specialReel = i;
				oddsKey = "txtOddsBodyBonusReel";
				break;
			case 6:
				specialReel = i;
				oddsKey = "txtOddsBodyBonusMultiplier";
				break;
			case 7:
				specialReel = i;
				oddsKey = "txtOddsBodyBonusSpin";
				break;
			case 8:
			case 9:
				isToken = true;
				break;
			}
			if (isToken)
			{
				IPubClip token = clip.GetChild("token" + tokenIndex);
				if (token != null)
				{
					// Each token placeholder takes the image of its reel, so the tips show the
					// actual symbols.
					MageDice.ReplaceClip(clip, token, reelImages[i]);
				}
				tokenIndex++;
			}
		}
		LocalizeChild(clip, "oddsText", oddsKey);
		LocalizeChild(clip, "oddsText2", "txtOddsBodyGeneral");
		IPubClip title = clip.GetChild("title");
		if (title != null)
		{
			SetVariantTitle(title);
		}
		IPubClip special = clip.GetChild("special");
		if (special != null)
		{
			special.Visible = false;
			if (specialReel >= 0)
			{
				MageDice.ReplaceClip(clip, special, reelImages[specialReel]);
			}
		}
		IPubClip legend = clip.GetChild("freeSpinLegend");
		if (legend == null)
		{
			return;
		}
		if (!_mageDice.Variant.HasBonusSpin)
		{
			legend.Visible = false;
			return;
		}
		// Writes one legend entry per match count from 2 up to the game type, using the special
		// reel's index (-1 when there is none). These values are not multiplied by the spin cost.
		for (int j = 2; j <= gameType; j++)
		{
			int pay = _mageDice.Variant.TokenPays(specialReel, j);
			IPubClip freeLabel = legend.GetChild("free" + j);
			if (freeLabel != null)
			{
				Localizer.Localize(freeLabel, (pay <= 0) ? "txtOddsPayValueNone" : "txtOddsPayValue", new Dictionary<string, string> { { "value", pay.ToString() } });
			}
		}
	}

	protected override void UpdateQuickTips(IPubClip clip)
	{
		// A variant change rebuilds the whole layout first, which also clears the cached cost.
		if (_lastVariant != _mageDice.ActiveVariantIndex)
		{
			InitQuickTips(clip);
		}
		int cost = _mageDice.GetBoard(0).CostPerSpin();
		if (_lastCost == cost)
		{
			return;
		}
		_lastCost = cost;
		int gameType = _mageDice.Variant.GameType;
		List<int> types = _mageDice.Variant.Types;
		int tokenIndex = 0;
		for (int i = 0; i < types.Count; i++)
		{
			if (types[i] != 8 && types[i] != 9)
			{
				continue;
			}
			for (int j = 2; j <= gameType; j++)
			{
				// Pays are scaled by the current cost per spin. For example, a table pay of 4 at a
				// cost of 10 shows 40 in the child named "pay" plus count plus token index, such
				// as "pay31" for three matches of the second token.
				int pay = _mageDice.Variant.TokenPays(i, j) * cost;
				IPubClip child = clip.GetChild("pay" + j + tokenIndex);
				if (child != null)
				{
					Localizer.Localize(child, (pay <= 0) ? "txtOddsPayValueNone" : "txtOddsPayValue", new Dictionary<string, string> { { "value", pay.ToString() } });
				}
			}
			tokenIndex++;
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

	/// <summary>
	/// Tournaments use one fixed title. Otherwise one trailing digit and then a leading "SB" are
	/// removed before the key is built, so "SBAbc3" looks up "txtVariantSpinnerBoxAbc".
	/// </summary>
	private void SetVariantTitle(IPubClip t)
	{
		if (base.Game.Tournament)
		{
			Localizer.Localize(t, "txtTournamentTitle", null);
			return;
		}
		string text = base.Game.VariantName;
		if (text.Length > 0 && char.IsDigit(text[text.Length - 1]))
		{
			text = text.Substring(0, text.Length - 1);
		}
		if (text.StartsWith("SB", StringComparison.Ordinal))
		{
			text = text.Substring(2);
		}
		Localizer.Localize(t, "txtVariantSpinnerBox" + text, null);
	}

	/// <summary>
	/// A missing child is skipped silently, since not every tips frame has every text field.
	/// </summary>
	private void LocalizeChild(IPubClip clip, string childName, string key)
	{
		IPubClip child = clip.GetChild(childName);
		if (child != null)
		{
			Localizer.Localize(child, key, null);
		}
	}
}
