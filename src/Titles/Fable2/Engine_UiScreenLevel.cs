/*
 * Turns options-screen input into numeric action codes for the guest UI. Drive runs each frame
 * with pad or keyboard input, and Pointer handles the mouse. Both send codes through Post, which
 * holds them while a newly opened page is still settling and sends them once that window ends.
 * Follow resets all per-page state whenever Engine_UiOptionsPending reports a different page.
 * Mouse clicks on rows move the cursor with single vertical steps, and slider drags send
 * horizontal steps. Both check Engine_UiOptionsPending.Row to see how far the cursor actually
 * moved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable2;

public sealed class Engine_UiScreenLevel
{
    /// <summary>
    /// Maps each page name to row node paths. The array index is the row index compared against
    /// Engine_UiOptionsPending.Row and passed to SliderValue.
    /// </summary>
    private static readonly Dictionary<string,string[]> Rows = new()
    {
        ["Game"] = ["Options.Subtitles_pickbox","Options.BreadcrumbSize_pickbox","Options.TutorialBoxes_pickbox","Options.MultiplayerOrbs_pickbox","Options.Auto_joinable_pickbox"],
        ["Controls"] = ["Page2.Contents.pickbox1"],
        ["Video"] = ["Page3.Contents.slider1"],
        ["Audio"] = ["Page4.Contents.slider1","Page4.Contents.slider2","Page4.Contents.slider3","Page4.Contents.pickbox1"]
    };
    /// <summary>
    /// An axis held down repeats after 0.34 s, then every 0.12 s.
    /// </summary>
    private static Engine_UiNavigationClock PageClock() => new() { FirstInterval = .34, SubsequentInterval = .12 };
    private readonly Queue<uint> _held = new();
    private Engine_UiNavigationClock? _vertical, _horizontal;
    private string _page = string.Empty;
    private int _dragRow = -1, _walkTarget = -1;
    public const double OpenQuiet = .55;
    private double _openFor;
    /// <summary>
    /// Codes posted beyond this many during the quiet window are dropped.
    /// </summary>
    private const int HeldCap = 16;

    public void Drive(Engine_UiSurfaceInput input)
    {
        // Follow runs first so that a page change clears the held queue before anything is flushed
        // or posted.
        Follow(input.Delta);
        if (!Quiet)
            Flush();
        _vertical ??= PageClock();
        _horizontal ??= PageClock();
        for (int i = _vertical.Steps(input.Direction, input.Delta); i > 0; i--)
            Post((uint)(input.Direction < 0 ? 28 : 29));
        for (int i = _horizontal.Steps(input.Horizontal, input.Delta); i > 0; i--)
            Post((uint)(input.Horizontal < 0 ? 30 : 31));
        // Accept takes precedence, so Back is posted only when Accept is not pressed.
        if (input.Accept) Post(36); else if (input.Back) Post(37);
    }
    /// <summary>
    /// The page's pointer surface: a click on a prompt sends its code, a press on a slider drags it
    /// while the button is held, and a click on any other row walks the cursor to it.
    /// </summary>
    public void Pointer(Engine_UiOwnedBook book, double delta)
    {
        // A walk the guest has not caught up with yet goes on, a step per frame.
        if (_walkTarget >= 0)
            Walk();
        if (Engine_UiPointer.Canvas is not { } at)
            return;
        if (_dragRow >= 0)
        {
            // A drag lasts only while the left button stays down. Once it is released, the drag
            // ends and this frame's click is handled normally below.
            if (Input.IsMouseButtonPressed(MouseButton.Left) && Rows.TryGetValue(_page, out var held) && _dragRow < held.Length)
            {
                SetSlider(book, held[_dragRow], _dragRow, at);
                return;
            }
            _dragRow = -1;
        }
        if (!Engine_UiPointer.TakeLeft())
            return;
        if (PromptAt(book, at) is { } code)
        {
            Post(code);
            return;
        }
        if (!Rows.TryGetValue(_page, out var rows))
            return;
        int row = RowAt(book, rows, at);
        if (row < 0)
            return;
        // Rows that report a slider value start a drag. All other rows are walked to instead.
        if (Engine_UiOptionsPending.SliderValue(row) is not null)
        {
            _dragRow = row;
            SetSlider(book, rows[row], row, at);
            return;
        }
        WalkTo(row);
    }
    private void Follow(double delta)
    {
        string page = Engine_UiOptionsPending.Page;
        if (page != _page)
        {
            _page = page;
            _openFor = 0;
            _dragRow = -1;
            _walkTarget = -1;
            _held.Clear();
        }
        _openFor += delta;
    }
    /// <summary>
    /// Quiet applies only when the host options page is not open, and only during the first 0.55 s
    /// after a page change.
    /// </summary>
    private bool Quiet => !Peldelix.Ui.Engine_UiHostOptionsPage.Open && _openFor < OpenQuiet;
    private void Post(uint code)
    {
        if (Quiet)
        {
            if (_held.Count < HeldCap) _held.Enqueue(code);
            return;
        }
        // Held codes go out before the new one so their order is kept.
        Flush();
        Send(code);
    }
    private void Flush()
    {
        while (_held.Count > 0)
            Send(_held.Dequeue());
    }
    private static void Send(uint code)
    {
        if (Peldelix.Ui.Engine_UiHostOptionsPage.Open)
        {
            // With the host page open, codes go to the pending options tracker instead of the
            // guest.
            Engine_UiOptionsPending.Track(code);
            return;
        }
        Engine_UiSource.Current.ScreenAction(code);
        // Each code from 28 to 31 is also sent a second time as code + 4.
        if (code is >= 28 and <= 31)
            Engine_UiSource.Current.ScreenAction(code + 4);
    }
    private void WalkTo(int row)
    {
        _walkTarget = row;
        Walk();
    }
    private void Walk()
    {
        // At most 32 steps per call. If a step leaves the row unchanged, the target is kept, and
        // Pointer retries it next frame.
        for (int i = 0; _walkTarget >= 0 && Engine_UiOptionsPending.Row != _walkTarget && i < 32; i++)
        {
            int before = Engine_UiOptionsPending.Row;
            Send((uint)(_walkTarget < before ? 28 : 29));
            if (Engine_UiOptionsPending.Row == before)
                return;
        }
        _walkTarget = -1;
    }
    private static void Step(int direction) => Send((uint)(direction < 0 ? 30 : 31));

    private void SetSlider(Engine_UiOwnedBook book, string path, int row, Vector2 at)
    {
        if (book.NodeFor(path + ".grp") is not { } group || Engine_UiOptionsPending.SliderValue(row) is not { } before)
            return;
        WalkTo(row);
        // Steps are sent only once the cursor is on the slider's row. Otherwise they would change
        // a different row.
        if (Engine_UiOptionsPending.Row != row)
            return;
        // The pointer is taken into the slider group's local space. Local X from -210 to 230 maps
        // to 0..1, and each step is 1/20. For example, with before = 0.5 and local X = 120, after
        // is 330/440 = 0.75, which gives 5 steps to the right.
        Vector3 local = group.GlobalTransform.AffineInverse() * new Vector3(at.X, at.Y, group.GlobalPosition.Z);
        float after = Mathf.Clamp((local.X + 210f) / 440f, 0, 1);
        int steps = Mathf.RoundToInt((after - before) * 20);
        for (int i = 0; i < Math.Abs(steps); i++) Step(steps < 0 ? -1 : 1);
    }
    private static int RowAt(Engine_UiOwnedBook book, string[] rows, Vector2 at)
    {
        for (int i = 0; i < rows.Length; i++)
            if (book.NodeFor(rows[i]) is { } row && row.IsVisibleInTree() && Engine_UiPointer.CanvasBounds(row) is { } r &&
                at.Y >= r.Position.Y - 6 && at.Y <= r.End.Y + 6 && at.X >= r.Position.X - 460 && at.X <= r.End.X + 40)
                return i;
        return -1;
    }
    private static uint? PromptAt(Engine_UiOwnedBook book, Vector2 at)
    {
        if (Peldelix.Ui.Engine_UiHostOptionsPage.Open)
        {
            foreach ((string name, uint code) in new[] { ("Learn", 36u), ("Unlearn", 37u) })
                if (book.NodeFor("Page1.Contents.Buttons.Buttons." + name) is { } button && button.IsVisibleInTree() &&
                    Engine_UiPointer.CanvasBounds(button) is { } r && r.Grow(4).HasPoint(at))
                    return code;
            // For the uint? return type, default is null, the same as no prompt.
            return default;
        }
        foreach ((string name, uint code) in new[] { ("icon_button_a", 36u), ("icon_button_b", 37u) })
            if (Find(book, name, at))
                return code;
        return null;
    }
    private static bool Find(Node node, string name, Vector2 at)
    {
        // A hidden Node3D hides its whole subtree, so the search does not descend into it.
        if (node is Node3D visible && !visible.Visible)
            return false;
        if (node is Node3D drawn && drawn.Name == name && Engine_UiPointer.CanvasBounds(drawn) is { } r && r.Grow(4).HasPoint(at))
            return true;
        foreach (Node child in node.GetChildren())
            if (Find(child, name, at))
                return true;
        return false;
    }
}
