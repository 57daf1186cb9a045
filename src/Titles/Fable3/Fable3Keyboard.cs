using System;
using Godot;
using Peldelix.Core;
using Peldelix.Host;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable3;

/// <summary>
/// Fable 3's on-screen keyboard, opened by <c>@Keyboard.Open</c>. The typed
/// text, or a cancel, is posted to the front end as an action.
/// </summary>
public partial class Fable3Keyboard : Control
{
    public readonly record struct Request(
        string Title,
        string Description,
        string Default,
        int MaxUnits);

    private static Request? _pending;
    private static ulong _generation;

    /// <summary>
    /// Registers <c>@Keyboard.Open</c>. The request is kept until the next frame
    /// and a new generation is issued for it.
    /// </summary>
    public static void Register(Engine_UiGuiNatives router)
    {
        router.Register("@Keyboard.Open", call =>
        {
            _pending = new Request(
                Title: call.Argument(1).Text,
                Description: call.Argument(2).Text,
                Default: call.Argument(3).Text,
                MaxUnits: Math.Max(1, (int) call.Argument(4).Number));
            // A new generation makes the next frame open the entry even when the text matches the
            // last request. When several opens arrive in one frame, only the last one is shown.
            _generation++;
        });
    }

    /// <summary>
    /// True while the keyboard is open.
    /// </summary>
    public static bool IsOpen { get; private set; }

    public override void _Ready()
    {
        SetAnchorsPreset(LayoutPreset.FullRect);

        // The control covers the whole screen, so it ignores the mouse and lets clicks reach what
        // lies behind it.
        MouseFilter = MouseFilterEnum.Ignore;

        _entry = new Engine_UiTextEntry { Name = "Entry" };
        _entry.Accepted += text => Answer(text);
        _entry.Cancelled += () => Answer(null);
        AddChild(_entry);
    }

    private Engine_UiTextEntry _entry = null!;

    // Which generation is on screen. Each new @Keyboard.Open issues a
    // generation number; a request that arrived between frames still opens the
    // keyboard exactly once.
    private ulong _shown;

    public override void _Process(double delta)
    {
        // After an answer, both checks fail, so a request that has been answered is never shown
        // again. An open that arrives while the entry is up replaces the request on screen.
        if (_shown != _generation && _pending is { } request)
        {
            _shown = _generation;
            _entry.Open(request.Title, request.Description, request.Default, request.MaxUnits - 1);
            IsOpen = true;
            GD.Print($"[fable3-keyboard] open '{request.Title}' (max {request.MaxUnits - 1} character(s))");
        }
    }

    /// <summary>
    /// Closes the keyboard and posts the typed text, or a cancel, to the front end.
    /// </summary>
    private void Answer(string? text)
    {
        IsOpen = false;
        // Clearing the request keeps the next frame from reopening an answered keyboard.
        _pending = null;

        // Input stays held until released, so the answering key does not carry
        // over into the page behind the keyboard.
        Engine_TitleGame.Active.Input.HoldUntilReleased();

        // Empty typed text is sent as "keyboard:", which stays distinct from a cancel.
        uint depth = HostBridge.PostFrontEndAction(text is null ? "keyboard-cancel" : "keyboard:" + text);
        GD.Print($"[fable3-keyboard] answered {(text is null ? "cancel" : "'" + text + "'")} (queue depth {depth})");
    }
}
