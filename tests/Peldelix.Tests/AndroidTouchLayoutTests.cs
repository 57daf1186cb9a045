using Godot;
using Peldelix.AndroidRuntime;
using Xunit;

namespace Peldelix.Tests;

/// <summary>
/// The phone's touch layout editor: a control the player moved and resized on a screen is kept in
/// the layouts file and laid over the built controls the next time the file is loaded.
/// </summary>
public sealed class AndroidTouchLayoutTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("peldelix-touch-").FullName;

    // The layouts are the program's own statics: left with no file behind them.
    public void Dispose()
    {
        AndroidTouchCustomLayout.Load(string.Empty);
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public void A_moved_and_resized_control_is_saved_and_laid_over_the_built_layout()
    {
        var size = new Vector2(1280, 720);
        string path = Path.Combine(_root, AndroidTouchCustomLayout.FileName);
        AndroidTouchCustomLayout.Load(path);
        IReadOnlyList<TouchControl> built = AndroidTouchLayout.Build(size, 1f, TouchContext.World);
        TouchControl key = built.First(AndroidTouchCustomLayout.Editable);
        TouchControl stick = built.First(control => control.Kind == TouchControlKind.Stick);
        // Halfway to the screen's centre, then two size steps up.
        Vector2 delta = (size / 2 - key.Bounds.GetCenter()) / 2;

        AndroidTouchCustomLayout.Move(TouchContext.World, key.Id, delta, size);
        AndroidTouchCustomLayout.Move(TouchContext.World, stick.Id, delta, size);
        AndroidTouchCustomLayout.Resize(TouchContext.World, key.Id, 2);
        AndroidTouchCustomLayout.Load(path);
        IReadOnlyList<TouchControl> laid = AndroidTouchCustomLayout.Apply(
            AndroidTouchLayout.Build(size, 1f, TouchContext.World), size, TouchContext.World);

        Rect2 moved = laid.First(control => control.Id == key.Id).Bounds;
        Assert.True(moved.GetCenter().IsEqualApprox(key.Bounds.GetCenter() + delta), $"{moved} from {key.Bounds}");
        Assert.True(moved.Size.IsEqualApprox(key.Bounds.Size * 1.2f), $"{moved} from {key.Bounds}");
        // A stick is not the player's to move, and another screen keeps its own layout.
        Assert.Equal(stick.Bounds, laid.First(control => control.Kind == TouchControlKind.Stick).Bounds);
        Assert.Empty(AndroidTouchCustomLayout.Current(TouchContext.Menu));

        // The default preset puts every control back.
        AndroidTouchCustomLayout.LoadPreset(AndroidTouchCustomLayout.DefaultName);
        Assert.Empty(AndroidTouchCustomLayout.Current(TouchContext.World));
    }
}
