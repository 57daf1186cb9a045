/*
 * Tails either the Godot log or the newest guest log into a read-only text view. Refresh resolves
 * the path each time and resets when it changes, starting at most 256 KiB before the end of the
 * file. ReadNew appends lines written since _position, and Render shows up to the last 600 lines
 * that match the filter. Render runs only when _dirty is set or the filter text differs from
 * _shownFilter.
 */
using System.IO;
using Godot;
using FileAccess = System.IO.FileAccess;

namespace Peldelix.Game;

public partial class GameDevTabLog : GameDevTab
{
    /// <summary>
    /// Caps the lines shown; the stored buffer is allowed to grow to four times this before
    /// trimming.
    /// </summary>
    private const int MaxLines = 600;

    public override string Title => "Log";

    private readonly OptionButton _source;
    private readonly LineEdit _filter;
    private readonly CheckBox _follow;
    private readonly TextEdit _view;
    private readonly List<string> _lines;

    private string _path;
    private long _position;
    private string _shownFilter;
    private bool _dirty;

    public GameDevTabLog()
    {
        _source = new OptionButton();
        _source.AddItem("Godot log");
        _source.AddItem("Guest log");
        // Switching source empties the buffer at once; the next Refresh then sees a path differing
        // from the cleared _path and opens the new file.
        _source.ItemSelected += _ => Reset();

        _filter = new LineEdit { PlaceholderText = "filter (case-insensitive)…", SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _follow = new CheckBox { Text = "follow", ButtonPressed = true };

        _view = new TextEdit
        {
            Editable = false,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            WrapMode = TextEdit.LineWrappingMode.None,
        };
        _view.AddThemeFontOverride("font", new SystemFont { FontNames = new[] { "monospace" } });
        _view.AddThemeFontSizeOverride("font_size", 13);

        var bar = new HBoxContainer();
        bar.AddChild(_source);
        bar.AddChild(_filter);
        bar.AddChild(_follow);
        AddChild(bar);
        AddChild(_view);

        _lines = new List<string>();
        _path = string.Empty;
        _shownFilter = string.Empty;
    }

    private void Reset()
    {
        _path = string.Empty;
        _position = 0;
        _lines.Clear();
        _dirty = true;
    }

    public override void Refresh()
    {
        // The guest log is looked up again on every Refresh, so a newer guest log replaces the
        // shown one automatically.
        var path = _source.Selected == 0 ? GameLogPaths.GodotLog : NewestGuestLog();
        if (path != _path)
        {
            Reset();
            _path = path;
            try
            {
                var length = new FileInfo(path).Length;
                // For a 1,000,000-byte file reading starts at 737,856 (1,000,000 − 262,144); files
                // under 256 KiB are read from 0.
                _position = Math.Max(0, length - 256 * 1024);
            }
            catch (Exception) { _position = 0; }
        }

        ReadNew();
        if (_dirty || _filter.Text != _shownFilter) Render();
    }

    private void ReadNew()
    {
        // An empty path, such as when no guest log was found, reads nothing.
        if (_path.Length == 0) return;
        try
        {
            // ReadWrite sharing lets the file be opened while another process still has it open
            // for writing.
            using var stream = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // A file now shorter than the saved position has been truncated or replaced, so
            // reading restarts from the beginning with an empty buffer.
            if (stream.Length < _position)
            {
                _position = 0;
                _lines.Clear();
            }
            if (stream.Length == _position) return;

            stream.Seek(_position, SeekOrigin.Begin);
            using var reader = new StreamReader(stream);
            // When we have to start mid-way through a line, throw the partial
            // line away instead of showing half a record.
            var trim = _position != 0 && _lines.Count == 0;
            while (reader.ReadLine() is { } line)
            {
                if (trim) { trim = false; continue; }
                _lines.Add(line);
            }
            // The next read resumes at the file length as seen now, not at the reader's buffered
            // position.
            _position = stream.Length;
            // When the buffer passes 2,400 lines, the oldest are dropped down to 1,200: at 2,401,
            // 1,201 are removed.
            if (_lines.Count > MaxLines * 4)
                _lines.RemoveRange(0, _lines.Count - MaxLines * 2);
            _dirty = true;
        }
        catch (Exception ex)
        {
            // A read failure is shown as a line in the view itself rather than being thrown.
            _lines.Add($"[dev-menu] cannot read {_path}: {ex.Message}");
            _dirty = true;
        }
    }

    private void Render()
    {
        _dirty = false;
        _shownFilter = _filter.Text;
        // Keep the scroll position across the rebuild: a user reading the log
        // should not be yanked to the bottom by every refresh.
        var before = (int)(_view.GetVScrollBar()?.Value ?? 0);

        var kept = new List<string>(MaxLines);
        // The loop walks from newest to oldest so it can stop once 600 matches are found, and the
        // reverse below restores chronological order.
        for (var i = _lines.Count - 1; i >= 0 && kept.Count < MaxLines; i--)
            if (_shownFilter.Length == 0 || _lines[i].Contains(_shownFilter, StringComparison.OrdinalIgnoreCase))
                kept.Add(_lines[i]);
        kept.Reverse();

        _view.Text = string.Join('\n', kept);
        // With follow on, scrolling to the line count puts the newest line in view; otherwise the
        // earlier position is restored.
        if (_follow.ButtonPressed) _view.ScrollVertical = _view.GetLineCount();
        else _view.ScrollVertical = before;
    }

    /// <summary>
    /// Returns the file matching the guest pattern with the latest UTC write time; on a tie the
    /// first one found stays. No match or any error gives an empty string, which ReadNew skips.
    /// </summary>
    private static string NewestGuestLog()
    {
        try
        {
            var log = Peldelix.Core.Engine_Title.Active;
            var directory = log.LogsDirectory;
            var newest = string.Empty;
            var stamp = DateTime.MinValue;
            foreach (var file in Directory.GetFiles(directory, log.GuestLogPattern))
            {
                var time = File.GetLastWriteTimeUtc(file);
                if (time <= stamp) continue;
                stamp = time;
                newest = file;
            }
            return newest;
        }
        catch (Exception) { return string.Empty; }
    }
}
