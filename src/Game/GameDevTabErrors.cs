/*
 * Collects the errors Godot reports into deduplicated buckets and shows them in a dev-menu tab.
 * GameDevErrorLog is registered once with OS.AddLogger. Each _LogError call forwards a one-line
 * summary to HostBridge, then, under a lock, raises the count and last-seen time of the bucket
 * keyed by location and message, creating that bucket with a formatted backtrace the first time it
 * appears. The tab polls Snapshot every second to rebuild the table and ages, and re-renders the
 * detail pane for the picked message. Clear empties the shared dictionary.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Godot;
using Peldelix.Host;

namespace Peldelix.Game;

/// <summary>
/// Loud is bad. Everything Godot complains about since the client started,
/// collapsed the way a crash-rate dashboard would collapse it: same place and
/// message, counted once.
/// </summary>
public partial class GameDevTabErrors : GameDevTab
{
    public override string Title => "Errors";
    public override double RefreshSeconds => 1.0;

    private readonly GameDevTable _table = new(
        new[] { "message", "kind", "count", "last s", "where" }, 3);
    private readonly Label _summary = new();
    private readonly TextEdit _detail = new()
    {
        Editable = false, CustomMinimumSize = new Vector2(0, 170), WrapMode = TextEdit.LineWrappingMode.Boundary,
    };
    /// <summary>
    /// Holds the picked message text, not the bucket key, so the same message logged from several
    /// places shows whichever matching entry the snapshot lists first.
    /// </summary>
    private string _picked = string.Empty;

    public GameDevTabErrors()
    {
        var bar = new HBoxContainer();
        _summary.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        bar.AddChild(_summary);
        var clear = new Button { Text = "Clear" };
        clear.Pressed += () =>
        {
            GameDevErrorLog.Clear();
            _picked = string.Empty;
            _detail.Text = string.Empty;
            Refresh();
        };
        bar.AddChild(clear);
        AddChild(bar);
        AddChild(_table);
        AddChild(_detail);
        _table.Picked += row =>
        {
            _picked = row[0];
            ShowDetail();
        };
    }

    public override void Refresh()
    {
        var rows = new List<string[]>();
        // Seconds since engine start, the same clock _LogError stamps. With now 120.4 and
        // LastSeconds 117.0, "last s" shows 3.
        double now = Time.GetTicksMsec() / 1000.0;
        int total = 0;
        foreach (GameDevErrorLog.Entry e in GameDevErrorLog.Snapshot())
        {
            total += e.Count;
            rows.Add(new[]
            {
                e.Message, e.Kind, e.Count.ToString(), $"{now - e.LastSeconds:0}", e.Where,
            });
        }
        // total sums Count over every bucket, while rows.Count counts the buckets themselves.
        _summary.Text = $"{rows.Count} distinct, {total} in all, since startup"
            + "   (last s = seconds ago)";
        _table.Show(rows);
        if (_picked.Length > 0)
        {
            ShowDetail();
        }
    }

    /// <summary>
    /// If no entry matches the picked message, the pane keeps its previous text.
    /// </summary>
    private void ShowDetail()
    {
        foreach (GameDevErrorLog.Entry e in GameDevErrorLog.Snapshot())
        {
            if (e.Message == _picked)
            {
                _detail.Text = $"{e.Kind}  x{e.Count}\n{e.Where}\n{e.Code}\n\n{e.Backtrace}";
                return;
            }
        }
    }
}

/// <summary>
/// The Logger itself — added with OS.AddLogger, so it sees every error from
/// then on. One bucket per place and message, with its first backtrace
/// attached.
/// </summary>
public partial class GameDevErrorLog : Logger
{
    public sealed class Entry
    {
        public required string Message { get; init; }
        public required string Kind { get; init; }
        public required string Where { get; init; }
        public required string Code { get; init; }
        public int Count { get; set; }
        public double LastSeconds { get; set; }
        public string Backtrace { get; set; } = string.Empty;
    }

    private static readonly object Gate = new();
    private static readonly Dictionary<string, Entry> Entries = new();
    /// <summary>
    /// Set by Install so the logger is added only once however often Install is called.
    /// </summary>
    private static GameDevErrorLog? _installed;
    /// <summary>
    /// Caps distinct buckets. Once the cap is reached, new places or messages are dropped, but
    /// existing buckets keep counting.
    /// </summary>
    private const int MaxEntries = 500;

    public static void Install()
    {
        if (_installed != null)
        {
            return;
        }
        _installed = new GameDevErrorLog();
        OS.AddLogger(_installed);
    }

    public static List<Entry> Snapshot()
    {
        lock (Gate)
        {
            // Copies the values under the lock so callers can iterate while the logger adds
            // buckets. The Entry objects themselves are shared, so their counts can still change
            // during that iteration.
            return new List<Entry>(Entries.Values);
        }
    }

    public static void Clear()
    {
        lock (Gate)
        {
            Entries.Clear();
        }
    }

    public override void _LogError(
        string function, string file, int line, string code, string rationale,
        bool editorNotify, int errorType, Godot.Collections.Array<ScriptBacktrace> scriptBacktraces)
    {
        // Any errorType outside the three named kinds is labelled "error".
        Logger.ErrorType kind = (Logger.ErrorType)errorType;
        string kindName = kind switch
        {
            Logger.ErrorType.Warning => "warning",
            Logger.ErrorType.Script => "script",
            Logger.ErrorType.Shader => "shader",
            _ => "error",
        };

        // Prefers the rationale and falls back to the code text when the rationale is empty.
        string message = rationale.Length > 0 ? rationale : code;
        string where = $"{file}:{line} {function}";
        string bucket = where + "|" + message;
        double seconds = Time.GetTicksMsec() / 1000.0;

        // Runs before the lock and the cap check, so HostBridge receives every error even when the
        // table is full. The code is appended in brackets only when it adds something beyond the
        // message.
        HostBridge.NoteEngineError(code.Length > 0 && code != message
            ? $"{kindName} {where}: {message} [{code}]"
            : $"{kindName} {where}: {message}");

        lock (Gate)
        {
            if (!Entries.TryGetValue(bucket, out Entry? entry))
            {
                if (Entries.Count >= MaxEntries)
                {
                    return;
                }
                var backtrace = new StringBuilder();
                // Only a bucket's first occurrence keeps a backtrace; later hits update only the
                // count and time.
                foreach (ScriptBacktrace frames in scriptBacktraces)
                {
                    backtrace.Append(frames.Format(0, 4));
                }
                entry = new Entry
                {
                    Message = message, Kind = kindName, Where = where, Code = code,
                    Backtrace = backtrace.ToString(),
                };
                Entries[bucket] = entry;
            }
            // Also runs for a freshly created bucket, so a new entry starts at a count of 1.
            entry.Count++;
            entry.LastSeconds = seconds;
        }
    }
}
