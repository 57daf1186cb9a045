using Godot;
using System;
using System.Collections.Generic;
using Peldelix.Host;

namespace Peldelix.Game;

/// <summary>Which region of which thread a report or a search covers: the whole capture or the
/// timeline view (as it is now), and one thread or all of them. Every tool that has a range
/// shares one of these so they do not each grow their own pair of pickers.</summary>
public partial class GameDevTracyScope : HBoxContainer {
	public event Action Changed;
	
	readonly OptionButton _range = new OptionButton();
	readonly OptionButton _thread = new OptionButton();
	readonly List<ulong> _threadIds = new List<ulong>();
	
	public GameDevTracyScope() {
		AddThemeConstantOverride("separation", 8);
		AddChild(new Label { Text = "range" });
		_range.AddItem("whole capture");
		_range.AddItem("timeline view");
		AddChild(_range);
		AddChild(new Label { Text = "thread" });
		_thread.AddItem("all threads");
		_thread.CustomMinimumSize = new Vector2(220, 0);
		AddChild(_thread);
		_range.ItemSelected += _ => Changed?.Invoke();
		_thread.ItemSelected += _ => Changed?.Invoke();
	}
	
	/// <summary>
	/// Item 0 is "all threads", so item i maps to _threadIds[i - 1]. Zero means all threads, and so
	/// does an index the list does not cover.
	/// </summary>
	public ulong Thread => _thread.Selected > 0 && _thread.Selected - 1 < _threadIds.Count ? _threadIds[_thread.Selected - 1] : 0UL;
	public bool Whole => _range.Selected == 0 && Thread == 0;
	/// <summary>
	/// Choosing the timeline view when none is set falls back to the full long range.
	/// </summary>
	public (long From, long To) Range => _range.Selected == 1 && GameDevTabTracy.TimelineView is (long v0, long v1) ? (v0, v1) : (long.MinValue, long.MaxValue);
	
	public string Describe() => (_range.Selected == 1 && GameDevTabTracy.TimelineView is (long t0, long t1)
		? "timeline view (" + GameDevTracyTimeline.FormatNs(t1 - t0) + ")"
		: "whole capture") + (Thread != 0 ? ", " + _thread.GetItemText(_thread.Selected) : string.Empty);
	
	/// <summary>Call after each capture finishes: the threads are whatever was recorded.</summary>
	public void ReloadThreads() {
		// Read before clearing, because Thread depends on both the picker and the list.
		ulong keep = Thread;
		_threadIds.Clear();
		_thread.Clear();
		_thread.AddItem("all threads");
		foreach (HostTracy.ThreadInfo t in HostTracy.Threads()) {
			// Threads with neither zones nor samples have nothing to report, so they are left out.
			if (!t.HasZones && !t.HasSamples)
				continue;
			_threadIds.Add(t.Id);
			_thread.AddItem(t.Name);
			if (t.Id == keep)
				_thread.Select(_threadIds.Count);
		}
	}
}
