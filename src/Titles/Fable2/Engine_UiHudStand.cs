using System;
using System.Collections.Generic;
using Peldelix.Core;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable2;

/// <summary>
/// Plays one screen's slides each frame and keeps per-node results indexed by node ordinal.
/// </summary>
public sealed class Engine_UiHudStand
{
	readonly Engine_UiSlidePlayback _playback;

	// Per node: not told inactive.
	public bool[] Active { get; }
	// Per node: told active.
	public bool[] SwitchedOn { get; }
	public float[] Animated => _playback.Values;
	public bool[] Closed => _playback.Closed;
	// Per node: the moving transform values, null when the slide does not move.
	public float?[][] Transform { get; }
	public string[] Texts { get; }
	public uint[] Textures { get; }
	public int[] Slides { get; private set; } = Array.Empty<int>();

	ulong _toldWrites;
	ulong _toldSeen;
	ulong _textureGeneration = ulong.MaxValue;
	IReadOnlyList<(int Ordinal, float Shown)> _meters;

	int[] _rest = Array.Empty<int>();
	readonly float?[][] _rowPool;
	readonly int[] _stated;
	readonly int[] _lastStated;
	readonly Dictionary<int, Engine_UiSlideStatements.Told?> _statedSlides = new();
	readonly Dictionary<int, string> _statedTexts = new();
	public ulong Generation { get; private set; }

	public Engine_UiHudStand(Engine_UiScreen screen)
	{
		Screen = screen;
		Count = screen.Nodes.Length;
		RootHash = Count > 0 ? screen.Nodes[0].Element.NameHash : 0;
		_playback = new Engine_UiSlidePlayback(screen, null);
		Active = new bool[Count];
		SwitchedOn = new bool[Count];
		Texts = new string[Count];
		Textures = new uint[Count];
		Transform = new float?[Count][];
		_rowPool = new float?[Count][];
		_stated = new int[Count];
		_lastStated = new int[Count];
		// -1 never matches a stated slide, which defaults to 0, so the first frame always
		// recomputes the rest state.
		Array.Fill(_lastStated, -1);
	}

	public Engine_UiScreen Screen { get; }
	public int Count { get; }
	public uint RootHash { get; }
	public uint Presentation { get; private set; }

	/// One frame: the stated rest slides stand, the timed writes of anything animating play
	/// out to their due times. The draw list's flags say what the renderer showed this frame;
	/// the predicate says which one-shot slots have played.
	public void Stand(uint presentation, IReadOnlyList<int> stated, IReadOnlyList<bool> drawn,
		long now, Func<int, bool> played = null,
		IReadOnlyList<(int Ordinal, float Shown)> meters = null)
	{
		// A new presentation replays its writes from the start. Owned texts are restored and all
		// others cleared until statements resend them.
		if (presentation != Presentation)
		{
			Presentation = presentation;
			_playback.Reset(0);
			_toldWrites = 0;
			_toldSeen = 0;
			_textureGeneration = ulong.MaxValue; // forces one send per asked element
			Array.Clear(Texts);
			Array.Clear(Textures);
			foreach (var (ordinal, text) in _statedTexts)
				Texts[ordinal] = text;
		}
		// The first frame always recomputes. Nodes missing from the stated list count as slide 0.
		var changed = _rest.Length != Count;
		for (var ordinal = 0; ordinal < Count; ordinal++)
		{
			_stated[ordinal] = stated != null && ordinal < stated.Count ? stated[ordinal] : 0;
			changed |= _stated[ordinal] != _lastStated[ordinal];
		}
		if (changed)
		{
			Array.Copy(_stated, _lastStated, Count);
			_rest = Engine_UiRestState.Slides(Screen, _stated, null);
		}
		// Kept for the Timed callback that Step invokes.
		_meters = meters;
		Slides = _playback.Step(_rest, drawn, now, played, Timed, Told,
			Engine_UiSlideStatements.Sequence);
		var active = _playback.ToldActive;
		for (var ordinal = 0; ordinal < Count; ordinal++)
		{
			// A node nobody told counts as active but not as switched on.
			Active[ordinal] = active[ordinal] != false;
			SwitchedOn[ordinal] = active[ordinal] == true;
		}
		StandTransforms();
		TakeTexts();
	}

	void StandTransforms()
	{
		var values = _playback.Values;
		for (var ordinal = 0; ordinal < Count; ordinal++)
		{
			// Each node owns 13 playback values.
			var slot = ordinal * 13;
			float?[] row = null;
			// The first six values of a node's slot are its transform.
			for (var op = 0; op <= 5; op++)
			{
				var value = values[slot + op];
				if (!float.IsNaN(value))
					(row ??= _rowPool[ordinal] ??= new float?[6])[op] = value;
			}
			// A pooled row may still hold last frame's values; ops not set now are nulled.
			if (row != null)
				for (var op = 0; op <= 5; op++)
					if (float.IsNaN(values[slot + op]))
						row[op] = null;
			Transform[ordinal] = row;
		}
	}

	// Slide statements, last value per node: text then texture, each only on change.
	void TakeTexts()
	{
		var sequence = Engine_UiSlideStatements.Sequence;
		if (sequence != _toldSeen)
			foreach (var (ordinal, text) in Engine_UiSlideStatements.TextsSince(
				Presentation, RootHash, _toldSeen))
				if (ordinal >= 0 && ordinal < Count && !_statedTexts.ContainsKey(ordinal) && Texts[ordinal] != text)
				{
					Texts[ordinal] = text;
					Generation++;
				}
		if (Engine_UiSlideStatements.TextureGeneration != _textureGeneration)
		{
			_textureGeneration = Engine_UiSlideStatements.TextureGeneration;
			foreach (var (ordinal, texture) in Engine_UiSlideStatements.TexturesSince(
				Presentation, RootHash, _toldSeen))
				if (ordinal >= 0 && ordinal < Count && Textures[ordinal] != texture)
				{
					Textures[ordinal] = texture;
					Generation++;
				}
		}
		// Must follow the texture read, which starts from the same cursor as the texts.
		_toldSeen = sequence;
	}

	// Timed meter: a fader binding that is not a layout meter.
	public static bool PlaysMeter(Engine_UiBindings.Binding binding) =>
		binding.Kind == Engine_UiBindings.Kind.SlideFader && !Engine_UiBindings.IsLayoutMeter(binding.Name);

	void Timed(long now)
	{
		// Slide statements in stream order, then the meters, 10 ticks per unit of value.
		foreach (var write in Engine_UiSlideStatements.WritesSince(Presentation, RootHash, _toldWrites))
		{
			// Advancing per write means the next call resumes after the last write consumed.
			_toldWrites = write.Sequence;
			if (write.IsActive)
				_playback.TellActive(write.Ordinal, write.Value != 0u, write.Sequence);
			else
				_playback.Tell(write.Ordinal, write.Attribute, write.Value, write.Sequence);
		}
		if (_meters != null)
			foreach (var (ordinal, shown) in _meters)
				_playback.GoToTime(ordinal, (int)(Math.Clamp(shown, 0f, 100f) * 10f), now);
	}

	/// <summary>
	/// The path names children below the root, dot-separated. Returns -1 when the screen has no
	/// nodes or a step is missing.
	/// </summary>
	public int Find(string path)
	{
		if (Count == 0)
			return -1;
		var node = Screen.Nodes[0];
		foreach (var name in path.Split('.'))
		{
			var child = node.Children.Find(c => c.Name == name);
			if (child == null)
				return -1;
			node = child;
		}
		return node.Ordinal;
	}

	public void Reset()
	{
		// Presentation 0 makes the next Stand with a real presentation take the reset path.
		Presentation = 0;
		_playback.Reset(0);
		Array.Fill(_lastStated, -1);
	}

	/// <summary>
	/// An owned node with no statement yet gets null, never the shared statement.
	/// </summary>
	Engine_UiSlideStatements.Told? Told(int ordinal) => _statedSlides.TryGetValue(ordinal, out var told) ? told : Engine_UiSlideStatements.Of(Presentation, RootHash, ordinal);

	public void OwnSlide(int ordinal)
	{
		if (ordinal < 0 || ordinal >= Count)
			return;
		// An existing statement is kept.
		_statedSlides.TryAdd(ordinal, null);
	}

	public void OwnText(int ordinal)
	{
		if (ordinal < 0 || ordinal >= Count)
			return;
		// A fresh writer's text starts at the rest, the element's own markup.
		if (_statedTexts.TryAdd(ordinal, null))
		{
			Texts[ordinal] = null;
			Generation++;
		}
	}

	public void StateSlide(int ordinal, int slide)
	{
		// Unowned nodes and slides of 0 or less are ignored.
		if (!_statedSlides.ContainsKey(ordinal) || slide <= 0)
			return;
		// A fresh statement, stamped for sequencing.
		_statedSlides[ordinal] = new Engine_UiSlideStatements.Told(slide, Engine_UiSlideStatements.Stamp(), null, 0);
	}

	public void StateText(int ordinal, string text)
	{
		// Unowned nodes are ignored, as is a repeat of the same text.
		if (!_statedTexts.ContainsKey(ordinal) || Texts[ordinal] == text)
			return;
		_statedTexts[ordinal] = text;
		Texts[ordinal] = text;
		Generation++;
	}
}
