/*
 * Keeps per-name card state and clip helpers shared by the deal and sweep actions. Get and Ref
 * create and cache one entry per card name on first use, until Clear empties both caches.
 * SymbolFor maps a card value to a library symbol, and Swap replaces a named card clip in place
 * with another symbol.
 */
using Peldelix.Titles.Fable2.PubGames.Framework;
using System.Collections.Generic;

namespace Peldelix.Titles.Fable2.PubGames.WizardsTower;

public sealed class CardClipData
{
	public bool Stacked { get; set; }

	public bool Bonus { get; set; }

	public bool Jackpot { get; set; }

	public bool Idle { get; set; }

	public int CardValue { get; set; }
}

public static class Cards
{
	private static readonly Dictionary<string, CardClipData> Data = new Dictionary<string, CardClipData>();

	private static readonly Dictionary<string, CardRef> Refs = new Dictionary<string, CardRef>();

	public static IPubClip CardClips { get; set; }

	public static CardClipData Get(string cardName)
	{
		// An unknown name gets a new entry with CardValue -1, the value that SymbolFor maps to the
		// back.
		if (!Data.TryGetValue(cardName, out var value))
		{
			value = new CardClipData
			{
				CardValue = -1
			};
			Data[cardName] = value;
		}
		return value;
	}

	public static CardRef Ref(string cardName)
	{
		if (!Refs.TryGetValue(cardName, out var value))
		{
			value = new CardRef(cardName);
			Refs[cardName] = value;
		}
		return value;
	}

	public static void Clear()
	{
		Data.Clear();
		Refs.Clear();
	}

	/// <summary>
	/// Negative values give the back and 0 gives the knight; other values append the number, so 7
	/// gives Card7.
	/// </summary>
	public static string SymbolFor(int cardValue)
	{
		if (cardValue < 0)
		{
			return "CardBack";
		}
		if (cardValue == 0)
		{
			return "CardKnight";
		}
		return "Card" + cardValue;
	}

	public static IPubClip Swap(IPubClip container, string cardName, string symbol)
	{
		IPubClip oldClip = container?.GetChild(cardName);
		if (container == null || oldClip == null)
		{
			return null;
		}
		// Depth and transform are read before the old clip is removed and are then copied onto the
		// replacement; if attaching fails, the old clip is already gone and null is returned.
		int depth = oldClip.GetDepth();
		float x = oldClip.X;
		float y = oldClip.Y;
		float xScale = oldClip.XScale;
		float yScale = oldClip.YScale;
		float rotation = oldClip.Rotation;
		oldClip.RemoveMovieClip();
		IPubClip newClip = container.AttachMovie(symbol, cardName, depth);
		if (newClip == null)
		{
			return null;
		}
		newClip.X = x;
		newClip.Y = y;
		newClip.XScale = xScale;
		newClip.YScale = yScale;
		newClip.Rotation = rotation;
		return newClip;
	}
}
