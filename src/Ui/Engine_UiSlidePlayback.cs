/*
 * Tracks a screen's slide animation state: thirteen float channels per element, a closed flag per
 * element from its timeoffset/endtime window, and each element's current slide. The constructor
 * splits slides by owner element, gives every slide owner a clock and points each element at its
 * nearest owning ancestor, so descendants are timed by that clock. Each frame's Step advances
 * clocks and enters slides, then evaluates tracks and recomputes closed flags. Tell and TellActive
 * write outside values between steps, and sequence watermarks set by slide entry reject writes
 * that are older.
 */
using System;
using System.Collections.Generic;
using Peldelix.Core;

namespace Peldelix.Ui;

/// The bgf animation engine, evaluated state over time.
public sealed class Engine_UiSlidePlayback
{
	/// <summary>
	/// Values are laid out as ordinal * Channels + (int)channel, so this must equal the Channel
	/// member count; element 2's Opacity (12) sits at 2 * 13 + 12 = 38.
	/// </summary>
	public const int Channels = 13;

	/// <summary>
	/// Attributes missing here are ignored by track setup, Tell and Apply.
	/// </summary>
	static readonly Dictionary<uint, Channel> ChannelById = new()
	{
		[Engine_GameHash.AttributeId("position.x")] = Channel.PositionX,
		[Engine_GameHash.AttributeId("position.y")] = Channel.PositionY,
		[Engine_GameHash.AttributeId("position.z")] = Channel.PositionZ,
		[Engine_GameHash.AttributeId("scale.x")] = Channel.ScaleX,
		[Engine_GameHash.AttributeId("scale.y")] = Channel.ScaleY,
		[Engine_GameHash.AttributeId("scale.z")] = Channel.ScaleZ,
		[Engine_GameHash.AttributeId("rotation.x")] = Channel.RotationX,
		[Engine_GameHash.AttributeId("rotation.y")] = Channel.RotationY,
		[Engine_GameHash.AttributeId("rotation.z")] = Channel.RotationZ,
		[Engine_GameHash.AttributeId("pivot.x")] = Channel.PivotX,
		[Engine_GameHash.AttributeId("pivot.y")] = Channel.PivotY,
		[Engine_GameHash.AttributeId("pivot.z")] = Channel.PivotZ,
		[Engine_GameHash.AttributeId("opacity")] = Channel.Opacity,
	};

	static readonly uint TimeOffsetId = Engine_GameHash.AttributeId("timeoffset");
	static readonly uint EndTimeId = Engine_GameHash.AttributeId("endtime");

	public enum Channel
	{
		PositionX,
		PositionY,
		PositionZ,
		ScaleX,
		ScaleY,
		ScaleZ,
		RotationX,
		RotationY,
		RotationZ,
		PivotX,
		PivotY,
		PivotZ,
		Opacity,
	}

	/// The attribute id that drives `channel`, or 0 when none does.
	public static uint AttributeOf(Channel channel)
	{
		// Linear scan; each channel appears once in the map, so the first match is the only one.
		foreach (var (attribute, mapped) in ChannelById)
			if (mapped == channel) return attribute;
		return 0;
	}

	/// One channel's clock.
	sealed class Clock
	{
		public int Slide;

		public int Stated;

		public bool Live;

		/// <summary>
		/// Raw time is now - Start while running; Frozen holds it while paused.
		/// </summary>
		public long Start;

		public int Frozen;

		public bool Paused;

		public int Duration;

		public int Passes;          // Flags 0x0-0x1.

		public bool PingPong;       // Flags bit 3.

		public bool Next;           // Flags bit 4: the next slide starts when this one ends.

		/// <summary>
		/// The last TimeAt reading, which InheritedTime hands to descendants.
		/// </summary>
		public int Time;

		/// <summary>
		/// The step sequence when the clock last went live; notes at or before it are ignored.
		/// </summary>
		public ulong LiveSince;

		public ulong Told;

		public ulong ToldPause;

		/// <summary>
		/// Example: Start = 1000, now = 1250 gives 250, clamped to int.MaxValue for long gaps.
		/// </summary>
		public int Raw(long now) => Paused ? Frozen : (int)Math.Min(now - Start, int.MaxValue);

		public void SetPaused(bool paused, long now)
		{
			if (paused == Paused) return;
			// Pausing captures the running time; resuming back-dates Start so time continues, e.g.
			// Frozen 250 resumed at 5000 gives Start 4750.
			if (paused) Frozen = Raw(now);
			else Start = now - Frozen;
			Paused = paused;
		}
	}

	readonly Engine_UiScreen _screen;
	readonly BgfAnimation[] _tracks;
	/// <summary>
	/// Stays null for tracks with no keys, an out-of-range element or an unmapped attribute, and
	/// Step skips those.
	/// </summary>
	readonly Channel?[] _trackChannel;
	readonly bool[] _trackOn;

	/// Each element's own slides, in stream order.
	readonly List<BgfSlide>[] _owned;

	/// The first master slide applying to each element, applied at every slide's start before the slide's own.
	readonly BgfSlide[] _master;

	/// One clock per element that owns slides. A descendant reads the nearest owner's clock.
	readonly Clock[] _clocks;
	/// <summary>
	/// The nearest ancestor that owns slides, or -1; an owner's own entry points past itself to an
	/// ancestor owner.
	/// </summary>
	readonly int[] _clockOf;

	/// <summary>
	/// Elements whose closed flag Step recomputes.
	/// </summary>
	readonly int[] _windowed;

	/// Each element's channels, `float.NaN` where nothing has been applied.
	readonly float[] _values;

	readonly bool[] _closed;

	/// Each element's slide number.
	readonly int[] _slides;

	/// The sequence `Step` last advanced to.
	ulong _stepped;

	/// Whether this playback evaluates the tracks itself.
	readonly bool _evaluatesTracks;

	/// <summary>
	/// Null means no outside active state; Apply clears it when a slide touches the element.
	/// </summary>
	readonly bool?[] _told;
	/// <summary>
	/// Per-element and per-channel watermarks raised by slide entry; TellActive and Tell accept
	/// only newer sequences.
	/// </summary>
	readonly ulong[] _activeAt;
	readonly ulong[] _writtenAt;
	ulong _entering;

	/// The first tick's time.
	long _opened = long.MinValue;

	/// <summary>
	/// A non-null windowsOf means tracks are evaluated elsewhere and only those elements get
	/// windows here.
	/// </summary>
	public Engine_UiSlidePlayback(Engine_UiScreen screen, IReadOnlyCollection<int>? windowsOf = null)
	{
		_screen = screen;
		_evaluatesTracks = windowsOf is null;
		var len = screen.Nodes.Length;
		_tracks = screen.Document.Animations;
		_trackChannel = new Channel?[_tracks.Length];
		_trackOn = new bool[_tracks.Length];
		for (var i = 0; i < _tracks.Length; i++)
		{
			var track = _tracks[i];
			if (track.Keys.Length == 0 || track.ElementOrdinal < 0 || track.ElementOrdinal >= len) continue;
			if (ChannelById.TryGetValue(track.AttributeId, out var channel)) _trackChannel[i] = channel;
		}

		_owned = new List<BgfSlide>[len];
		_master = new BgfSlide[len];
		var linked = new HashSet<int>();
		foreach (var slide in screen.Document.Slides)
		{
			var owner = slide.OwnerElement;
			if (owner < 0 || owner >= len) continue;
			// Only the first master slide per owner is kept; owned slides keep stream order, and
			// slide numbers are 1-based indices into that list.
			if (slide.IsMaster) _master[owner] ??= slide;
			else (_owned[owner] ??= []).Add(slide);

			// Any element a slide retimes needs a window even without its own attributes.
			foreach (var entry in slide.Entries)
				foreach (var command in entry.Commands ?? [])
					if (command.Id == TimeOffsetId || command.Id == EndTimeId)
						if (entry.ElementOrdinal >= 0 && entry.ElementOrdinal < len) linked.Add(entry.ElementOrdinal);
		}

		_clocks = new Clock[len];
		_clockOf = new int[len];
		for (var ordinal = 0; ordinal < len; ordinal++)
		{
			if (_owned[ordinal] is not null) _clocks[ordinal] = new Clock();
			_clockOf[ordinal] = -1;
			for (var parent = screen.Nodes[ordinal].Parent; parent is not null; parent = parent.Parent)
				if (parent.Ordinal >= 0 && parent.Ordinal < len && _owned[parent.Ordinal] is not null) { _clockOf[ordinal] = parent.Ordinal; break; }

			if (screen.Nodes[ordinal].Element is not { } element) continue;
			if (element.TryGetAttribute(TimeOffsetId, out _) || element.TryGetAttribute(EndTimeId, out _)) linked.Add(ordinal);
		}

		// Only elements in both sets stay windowed.
		if (windowsOf is not null) linked.IntersectWith(windowsOf);
		_windowed = [.. linked];
		_values = new float[len * Channels];
		_closed = new bool[len];
		_told = new bool?[len];
		_activeAt = new ulong[len];
		_writtenAt = new ulong[len * Channels];
		_slides = new int[len];
		// Sets the starting state the fields need before the first Step.
		Reset();
	}

	public bool?[] ToldActive => _told;

	public void Tell(int ordinal, uint attribute, uint value, ulong sequence = ulong.MaxValue)
	{
		if (ordinal < 0 || ordinal >= _closed.Length) return;
		if (!ChannelById.TryGetValue(attribute, out var channel)) return;
		if (sequence <= _writtenAt[ordinal * Channels + (int)channel]) return;

		// The value is a float's bit pattern, reinterpreted rather than converted.
		_values[ordinal * Channels + (int)channel] = BitConverter.UInt32BitsToSingle(value);
	}

	public void TellActive(int ordinal, bool on, ulong sequence = ulong.MaxValue)
	{
		if (ordinal < 0 || ordinal >= _told.Length) return;
		// Strictly newer only: an equal sequence loses to the slide entry that set the watermark.
		if (sequence > _activeAt[ordinal]) _told[ordinal] = on;
	}

	public float[] Values => _values;
	public bool[] Closed => _closed;

	/// Returns every slide, every track and every displayed state to its load.
	public void Reset(ulong sequence = 0)
	{
		// Clocks going live later take this as LiveSince.
		_stepped = sequence;
		for (var i = 0; i < _tracks.Length; i++) _trackOn[i] = _tracks[i].ActiveOnLoad;
		Array.Fill(_values, float.NaN);
		Array.Clear(_closed);
		Array.Clear(_told);
		Array.Clear(_activeAt);
		Array.Clear(_writtenAt);
		foreach (var clock in _clocks)
		{
			if (clock is null) continue;
			// Other clock fields stay until the next Enter overwrites them.
			clock.Live = false;
			clock.Slide = clock.Stated = 0;
		}
		// The next Step restarts the presentation clock.
		_opened = long.MinValue;
	}

	/// Starts an element's clock, keeping the time it was paused at.
	public void Play(int ordinal, long now) => ClockFor(ordinal)?.SetPaused(false, now);

	/// Jumps an element's clock to a time.
	public void GoToTime(int ordinal, int time, long now)
	{
		if (ClockFor(ordinal) is not { } clock) return;
		// Example: running at now 2000 with time 300 gives Start 1700.
		if (clock.Paused) clock.Frozen = time;
		else clock.Start = now - time;
		// Refreshed at once so descendants read the new time before the next Step.
		clock.Time = TimeAt(clock.Raw(now), clock.Duration, clock.Passes, clock.PingPong, out _);
	}

	/// The clock an animation verb on `ordinal` addresses, which is its own or else the nearest owner's.
	Clock? ClockFor(int ordinal)
	{
		if (ordinal < 0 || ordinal >= _clocks.Length) return null;
		if (_clocks[ordinal] is { } own) return own;
		return _clockOf[ordinal] < 0 ? null : _clocks[_clockOf[ordinal]];
	}

	/// The frame's own animation pass: advances each owner's slide and clock, evaluates the tracks and opens or closes the linked elements' windows.
	public int[] Step(IReadOnlyList<int> stated, IReadOnlyList<bool>? drawn, long now, Func<int, bool>? played = null, Action<long>? timed = null, Func<int, Engine_UiSlideStatements.Told?>? told = null, ulong sequence = 0)
	{
		if (_opened == long.MinValue) _opened = now;
		for (var ordinal = 0; ordinal < _clocks.Length; ordinal++)
		{
			// Owners missing from stated count as slide 0.
			var slide = ordinal < stated.Count ? stated[ordinal] : 0;
			_slides[ordinal] = slide;

			var clock = _clocks[ordinal];
			if (clock is null) continue;
			// An unstated, undrawn or closed owner stops its clock; the next live step re-enters
			// its slide.
			if (slide <= 0 || (drawn is not null && ordinal < drawn.Count && !drawn[ordinal]) || _closed[ordinal])
			{
				clock.Live = false;
				clock.Stated = slide;
				continue;
			}

			// Told resets so notes from before this activation cannot replay.
			if (!clock.Live) { clock.LiveSince = _stepped; clock.Told = clock.ToldPause = 0; }
			// played overrides a slide's start-paused flag.
			if (!clock.Live || slide != clock.Stated) Enter(ordinal, clock, slide, now, played?.Invoke(ordinal) == true, sequence);

			if (told?.Invoke(ordinal) is { } note)
			{
				if (note.Sequence > clock.LiveSince && note.Sequence != clock.Told && note.Slide > 0)
				{
					Enter(ordinal, clock, note.Slide, now, false, note.Sequence);
					clock.Told = note.Sequence;
				}

				// A pause note must be newer than both the activation and the last told slide.
				if (note.Paused is { } paused && note.PauseSequence != clock.ToldPause && note.PauseSequence > Math.Max(clock.LiveSince, clock.Told))
				{
					clock.SetPaused(paused, now);
					clock.ToldPause = note.PauseSequence;
				}
			}

			clock.Live = true;
			clock.Stated = slide;
			clock.Time = TimeAt(clock.Raw(now), clock.Duration, clock.Passes, clock.PingPong, out var completed);
			// Auto-advances only after a finite, completed run with the Next flag, and never past
			// the last slide.
			if (completed && clock.Next && _owned[ordinal] is { } ownedSlides && clock.Slide < ownedSlides.Count)
			{
				Enter(ordinal, clock, clock.Slide + 1, now, false, sequence);
				clock.Time = 0;
			}

			// Reports the clock's actual slide, which notes or auto-advance may have moved off the
			// stated one.
			_slides[ordinal] = clock.Slide;
		}
		_stepped = sequence;
		timed?.Invoke(now);
		// Milliseconds, or whatever unit now uses, since the first Step.
		var elapsed = (int)Math.Min(now - _opened, int.MaxValue);
		if (_evaluatesTracks)
		for (var i = 0; i < _tracks.Length; i++)
		{
			if (!_trackOn[i] || _trackChannel[i] is not { } channel) continue;
			var track = _tracks[i];
			// A track waits while its owner's clock is not live.
			if (InheritedTime(track.ElementOrdinal, elapsed) is not { } time) continue;
			_values[track.ElementOrdinal * Channels + (int)channel] = track.Evaluate(time);
		}

		foreach (var ordinal in _windowed)
		{
			// An element whose owner clock is not live gets no time and so stays open.
			_closed[ordinal] = InheritedTime(ordinal, elapsed) is { } time && !Window(ordinal).IsOpen(time);
		}

		// The same array every call, overwritten by the next Step.
		return _slides;
	}

	/// The time an element is evaluated against: its owner's clock while that clock is live, else the presentation clock when it has no owner.
	int? InheritedTime(int ordinal, int presentation)
	{
		var owner = _clockOf[ordinal];
		if (owner < 0) return presentation;
		var clock = _clocks[owner];
		return clock.Live ? clock.Time : null;
	}

	/// An element's own window, merged with its owner's master and current slide entries for that element.
	Engine_UiTimeline.Window Window(int ordinal)
	{
		var element = _screen.Nodes[ordinal].Element!;
		// Missing attributes leave the window unbounded on that side.
		var start = element.TryGetAttribute(TimeOffsetId, out var offsetAttribute) ? offsetAttribute.AsInt() : int.MinValue;
		var end = element.TryGetAttribute(EndTimeId, out var endAttribute) ? endAttribute.AsInt() : int.MaxValue;
		if (_clockOf[ordinal] is var owner && owner >= 0 && _clocks[owner] is { Slide: > 0 } ownClock && _owned[owner] is { } ownSets && ownClock.Slide <= ownSets.Count)
		{
			// Master entries first, then the current slide, so the slide's values win.
			WindowFrom(_master[owner], ordinal, ref start, ref end);
			WindowFrom(ownSets[ownClock.Slide - 1], ordinal, ref start, ref end);
		}
		return new Engine_UiTimeline.Window(ordinal, start, end);
	}

	/// One slide's own per-element `timeoffset`/`endtime` for one element.
	static void WindowFrom(BgfSlide? slide, int ordinal, ref int start, ref int end)
	{
		if (slide?.Entries is not { } entries) return;
		foreach (var entry in entries)
		{
			if (entry.ElementOrdinal != ordinal || entry.Commands is not { } commands) continue;
			foreach (var command in commands)
			{
				// Later commands overwrite earlier ones for the same element.
				if (command.Id == TimeOffsetId) start = command.AsInt();
				else if (command.Id == EndTimeId) end = command.AsInt();
			}
		}
	}

	/// Enters a slide: applies the master and the slide, then restarts the clock from the slide's timing and flags.
	void Enter(int owner, Clock clock, int slide, long now, bool play, ulong sequence)
	{
		_entering = sequence;
		var slides = _owned[owner];
		// Example: asking for slide 5 of 3 enters slide 3.
		slide = Math.Clamp(slide, 1, slides.Count);
		var applied = slides[slide - 1];
		Apply(_master[owner]);
		Apply(applied);
		clock.Slide = slide;
		clock.Duration = applied.EndTime - applied.StartTime;
		// Bits 0-1 are passes, bit 2 starts paused, bit 3 ping-pong, bit 4 next.
		clock.Passes = applied.Flags & 3;
		clock.Paused = !play && (applied.Flags & 4) != 0;
		clock.PingPong = (applied.Flags & 8) != 0;
		clock.Next = (applied.Flags & 16) != 0;
		clock.Start = now;
		clock.Frozen = 0;
		clock.Time = 0;
	}

	void Apply(BgfSlide? slide)
	{
		if (slide is null) return;
		foreach (var entry in slide.Entries)
		{
			if (entry.ElementOrdinal is var ordinal && ordinal >= 0 && ordinal < _closed.Length)
			{
				// Entry cancels outside active state and older Tell writes by raising the
				// watermarks to the entering sequence.
				_told[ordinal] = null; _activeAt[ordinal] = Math.Max(_activeAt[ordinal], _entering);
				foreach (var command in entry.Commands ?? [])
					if (ChannelById.TryGetValue(command.Id, out var channel))
					{
						// Cleared to NaN so the slide's channels hold no stale value until a track
						// or newer Tell writes them.
						_values[ordinal * Channels + (int)channel] = float.NaN;
						_writtenAt[ordinal * Channels + (int)channel] = Math.Max(_writtenAt[ordinal * Channels + (int)channel], _entering);
					}
			}

			foreach (var animationEvent in entry.AnimationEvents ?? [])
				if (animationEvent is { IsTrack: true, Index: var track } && track < _trackOn.Length) _trackOn[track] = animationEvent.On;
		}
	}

	/// What one tick's time reading is.
	public static int TimeAt(int raw, int duration, int passes, bool pingPong, out bool completed)
	{
		completed = false;
		if (raw < 0) return 0;

		// Passes or duration of 0 means the clock runs unbounded.
		var finite = passes != 0 && duration != 0;
		if (finite && raw > passes * duration) raw = passes * duration;
		if (duration == 0) return raw;
		// Example: duration 1000, passes 2, raw 2500 clamps to 2000, completes and returns 1000;
		// ping-pong clocks never reach this branch, so they never report completion.
		if (!pingPong && finite && raw == passes * duration) { completed = true; return duration; }
		// Odd passes run backwards: raw 1300 with duration 1000 gives 1000 - 300 = 700.
		if (pingPong && raw / duration % 2 >= 1) return duration - raw % duration;
		return raw % duration;
	}
}
