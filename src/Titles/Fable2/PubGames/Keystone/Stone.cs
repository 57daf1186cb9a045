/*
 * Wraps one stone clip so animations can move it between its placed position on the arch and a
 * point off screen. It also keeps the clip's trim child on the chosen skin frame whenever the
 * clip's frame changes.
 */
using Peldelix.Titles.Fable2.PubGames.Framework;

namespace Peldelix.Titles.Fable2.PubGames.Keystone;

public sealed class Stone : IAnimPos, IAnimFrame
{
    public const double ExitDistance = 800.0;

    private readonly IPubClip _stone;
    private readonly int _skinFrame;

    public Stone(IPubClip clip, double angle, int skinIndex)
    {
        _stone = clip;
        BaseX = clip.X;
        BaseY = clip.Y;
        BaseRotation = clip.Rotation;
        Angle = angle;

        int skinFrame = skinIndex + 1;
        // Skin indexes 0 and 1 swap to trim frames 2 and 1; index 2 and above become index + 1.
        _skinFrame = skinFrame < 3 ? 3 - skinFrame : skinFrame;

        // The off-screen point lies ExitDistance along angle, in degrees. Y is subtracted, so
        // angle 0 gives (BaseX + 800, BaseY) and angle 90 gives (BaseX, BaseY − 800).
        OffX = (float)(BaseX + (ExitDistance * Math.Cos((angle * Math.PI) / 180.0)));
        OffY = (float)(BaseY - (ExitDistance * Math.Sin((angle * Math.PI) / 180.0)));
        Removed = false;
        SetFrame(clip.TotalFrames);
    }

    public IPubClip Clip => _stone;

    public double Angle { get; }
    public float BaseX { get; }
    public float BaseY { get; }
    public float BaseRotation { get; }
    public float OffX { get; }
    public float OffY { get; }
    public bool Removed { get; set; }

    public float X
    {
        get => _stone.X;
        set => _stone.X = value;
    }

    public float Y
    {
        get => _stone.Y;
        set => _stone.Y = value;
    }

    public void SetX(float value) => X = value;

    public void SetY(float value) => Y = value;

    public void SetFrame(int frame)
    {
        _stone.GotoAndStop(frame);
        // Reapplies the skin frame after every frame change; skipped when GetChild returns null.
        _stone.GetChild("trim")?.GotoAndStop(_skinFrame);
    }

    public void SetOffScreen()
    {
        _stone.X = OffX;
        _stone.Y = OffY;
        Removed = true;
    }

    public void SetOnArch()
    {
        _stone.X = BaseX;
        _stone.Y = BaseY;
        Removed = false;
    }
}
