/*
 * Models one spinning element whose value is drawn at random from a reel of the game variant,
 * remembering the value before the last change. Switches can be linked into a graph through
 * Neighbors, with a Visited flag for callers to set, and Dispose drops those links. NewSpin does
 * nothing here and can be overridden by subclasses.
 */
using System;
using System.Collections.Generic;
using Peldelix.Titles.Fable2.PubGames.Framework;

namespace Peldelix.Titles.Fable2.PubGames.MageDice;

public class Switch
{
	private readonly List<int> _reel;

	private readonly IPubRandom _random;

	public int ID { get; }

	public int Value { get; protected set; } = -1;


	public int LastValue { get; protected set; } = -1;


	public List<Switch> Neighbors { get; }

	public bool Visited { get; set; }

	public Switch(GameVariant variant, int id, int reeltype, int value, IPubRandom random)
	{
		Neighbors = new List<Switch>();
		ID = id;
		_reel = variant.Reel(reeltype);
		_random = random;
		Value = value;
		LastValue = value;
	}

	public virtual void Dispose()
	{
		Neighbors.Clear();
	}

	public void AddNeighbor(Switch s1)
	{
		Neighbors.Add(s1);
	}

	public virtual void NewSpin()
	{
	}

	public void Roll()
	{
		LastValue = Value;
		// Scales a random double by the reel length and floors it to pick an entry; a draw of 0.5
		// on a 6-entry reel picks index 3.
		Value = _reel[(int)Math.Floor(_random.NextDouble() * (double)_reel.Count)];
	}

	public void DebugForceValue(int x)
	{
		// Keeps the previous value, just as Roll does, so comparisons against LastValue still work
		// after a forced value.
		LastValue = Value;
		Value = x;
	}
}
