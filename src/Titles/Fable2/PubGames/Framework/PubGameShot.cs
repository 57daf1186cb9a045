using System;
using Godot;
using Environment = System.Environment;

namespace Peldelix.Titles.Fable2.PubGames.Framework;

/// <summary>
/// Observation only: grabs the viewport image and saves it as PNG.
/// Env-armed and polled, so the scene tree never exits on its own in a real run.
/// </summary>
public sealed class PubGameShot
{
    private readonly string _path;
    private readonly int _frame;
    private int _frames;

    public PubGameShot()
    {
        // An unset variable leaves the path empty, which keeps the shot disarmed.
        _path = Environment.GetEnvironmentVariable("PELDELIX_PUBGAME_SHOT") ?? string.Empty;
        // A missing, non-numeric, zero or negative frame count falls back to 400.
        _frame = int.TryParse(Environment.GetEnvironmentVariable("PELDELIX_PUBGAME_SHOT_FRAME"), out int frame) && frame > 0
            ? frame
            : 400;
    }

    public bool Armed => _path.Length != 0;

    public void Tick(Node host)
    {
        // The counter runs only while armed. The shot fires once, on exactly the Nth tick, and
        // then the tree quits with code 0.
        if (!Armed || ++_frames != _frame)
            return;

        var image = ((Texture2D) host.GetViewport().GetTexture()).GetImage();
        image.SavePng(_path);
        GD.Print($"[pubgame] wrote {_path} ({image.GetWidth()}x{image.GetHeight()})");
        host.GetTree().Quit(0);
    }
}

/// <summary>
/// Centered fit of the game's stage into the viewport. The format-1 stage size is
/// 1800x1300 (PublicGames.cs:1671) and uses fixed factors; any other stage is fitted
/// by the smaller of the two axis ratios.
/// </summary>
public static class PubGameStageFit
{
    /// <summary>
    /// This is shared by every view; the last Apply call sets it.
    /// </summary>
    public static Rect2 Placed { get; private set; }

    public static float Scale(Vector2 viewport, Vector2 stage)
    {
        if (Mathf.IsEqualApprox(stage.X, 1800) && Mathf.IsEqualApprox(stage.Y, 1300))
            return Mathf.Min(viewport.Y * 0.001f, viewport.X * 0.00064285717f);

        // Max with 1 keeps a zero-size stage from dividing by zero. A 1280x720 viewport with a
        // 640x480 stage gives min(2.0, 1.5) = 1.5.
        return Mathf.Min(viewport.X / Mathf.Max(stage.X, 1), viewport.Y / Mathf.Max(stage.Y, 1));
    }

    /// <summary>
    /// Scales the view and centres it in the viewport, recording the placed rectangle.
    /// </summary>
    public static void Apply(Node2D view, Vector2 viewport, Vector2 stage)
    {
        float scale = Scale(viewport, stage);
        // Sizes are truncated to whole pixels. A 640x480 stage at 1.5 gives 960x720, placed at
        // (160, 0) in 1280x720.
        int width = (int) (stage.X * scale);
        int height = (int) (stage.Y * scale);
        view.Scale = new Vector2(scale, scale);
        view.Position = new Vector2(
            ((int) viewport.X - width) / 2,
            ((int) viewport.Y - height) / 2);
        Placed = new Rect2(view.Position, new Vector2(width, height));
    }
}
