using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Host;

namespace Peldelix.Game;

/// <summary>
/// The plots and the messages — the two things in a capture that are numbers-over-time rather than zones: frame times,
/// entity counts, memory levels on one side, and the log lines instrumented code emitted on the other.
///
/// Every plot's chart covers the whole capture, from its first to its last timestamp. A capture that hasn't happened
/// reads as nothing: no plot and no messages. The tab is re-read once a second rather than every frame.
/// </summary>
public partial class GameDevTabTracyPlots : GameDevTab
{
	public override string Title => "Tracy plots";
	public override double RefreshSeconds => 1.0;
	private const int MessageCapacity = 500;

	private readonly Label _summary = Readout();
	private readonly VBoxContainer _charts = new() { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
	private readonly List<GameDevTracyPlot> _plots = [];
	private readonly GameDevTable _messages = new(["message", "at", "thread"], -1);

	public GameDevTabTracyPlots()
	{
		AddChild(_summary);

		var split = new VSplitContainer { SizeFlagsVertical = Control.SizeFlags.ExpandFill };
		// A capture can hold many plots, so the charts scroll.
		var charts = new ScrollContainer
		{
			SizeFlagsVertical = Control.SizeFlags.ExpandFill,
			HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
			CustomMinimumSize = new Vector2(0f, 200f),
		};
		charts.AddChild(_charts);
		split.AddChild(charts);
		_messages.CustomMinimumSize = new Vector2(0f, 140f);
		split.AddChild(_messages);
		AddChild(split);
	}

	public override void Refresh()
	{
		var status = HostTracy.GetStatus();
		if (status.Capture == HostTracy.CaptureState.None)
		{
			_summary.Text = "no capture — start one on the Tracy tab";
			Resize(0);
			_messages.Show([]);
			return;
		}

		var plots = HostTracy.Plots();
		Resize(plots.Count);
		for (var i = 0; i < plots.Count; i++)
		{
			// Every chart gets the capture's first and last timestamps, so all charts share one
			// time axis.
			_plots[i].Show(plots[i], status.FirstNs, status.LastNs);
		}

		// Maps thread id to name, rebuilt on each refresh. If an id repeats, the last name wins.
		var threads = new Dictionary<ulong, string>();
		foreach (var thread in HostTracy.Threads())
		{
			threads[thread.Id] = thread.Name;
		}
		// This call asks for zero messages and is used only for the total.
		var (_, total) = HostTracy.Messages(0, 0);
		// Only the newest messages are shown, so the total is read first to find where they start.
		var first = total > MessageCapacity ? (long)total - MessageCapacity : 0;
		var rows = new List<string[]>();
		// With 1,200 messages and a capacity of 500, reading starts at index 700 and shows
		// messages 700 to 1,199.
		foreach (var message in HostTracy.Messages((ulong)first, MessageCapacity).Item1)
		{
			// Threads missing from the list show their numeric id instead.
			rows.Add(new[]
			{
				message.Text,
				GameDevTracyTimeline.FormatNs(message.Time - status.FirstNs),
				threads.GetValueOrDefault(message.Thread, message.Thread.ToString()),
			});
		}
		_messages.Show(rows);

		// The span is clamped at zero in case the last timestamp is earlier than the first.
		_summary.Text = $"{plots.Count} plots over {GameDevTracyTimeline.FormatNs(Math.Max(0L, status.LastNs - status.FirstNs))}"
			+ $"   ·   {total:N0} messages"
			+ (total > MessageCapacity ? $" (newest {MessageCapacity} shown)" : string.Empty);
	}

	/// <summary>
	/// Keeps exactly one chart per plot, index for index. Existing charts are reused, and extras
	/// are added or removed at the end. A count of zero clears them all.
	/// </summary>
	private void Resize(int count)
	{
		while (_plots.Count < count)
		{
			var plot = new GameDevTracyPlot();
			_plots.Add(plot);
			_charts.AddChild(plot);
		}
		while (_plots.Count > count)
		{
			// QueueFree frees the node later, so it is removed from the list now to keep the count
			// in step.
			_plots[^1].QueueFree();
			_plots.RemoveAt(_plots.Count - 1);
		}
	}
}
