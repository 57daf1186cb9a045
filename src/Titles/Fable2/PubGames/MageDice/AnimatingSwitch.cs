/*
 * Binds a reel to its clips on the board. It finds the reel clip and the chain of win circle clips
 * by name. SpinReel queues an AnimateReel from the previous value to the current one. Reveal
 * builds an instant reel action and runs it once, so the current value appears at construction.
 * BonusSwitch adds a shutter, which Show opens before a bonus spin and Hide (called from NewSpin
 * when open) closes through queued fade and frame actions.
 */
using System.Collections.Generic;
using Peldelix.Titles.Fable2.PubGames.Framework;
using Action = Peldelix.Titles.Fable2.PubGames.Framework.Action;

namespace Peldelix.Titles.Fable2.PubGames.MageDice;

public class AnimatingSwitch : Switch
{
    private readonly IPubClip _boardMC;
    private readonly IPubClip? _reelMC;
    private readonly List<IPubClip> _winMCs = new();
    private readonly Audio _audio;
    private readonly IPubRandom _random;

    public AnimatingSwitch(GameVariant variant, int id, int reeltype, int value, IPubClip boardMC, Audio audio, IPubRandom random)
        : base(variant, id, reeltype, value, random)
    {
        _boardMC = boardMC;
        _audio = audio;
        _random = random;
        ReelImages = variant.ReelImages;
        // When no reel clip is found, spinning and revealing do nothing.
        _reelMC = boardMC.GetChild($"reel{ID}");

        string suffix = string.Empty;
        IPubClip? circle;
        // Circles are gathered as circle{ID}, circle{ID}x, circle{ID}xx and so on until one is
        // missing. Each is reset and hidden, and its list position is the win level that plays it.
        while ((circle = boardMC.GetChild($"circle{ID}{suffix}")) != null)
        {
            circle.GotoAndStop(1);
            circle.Visible = false;
            _winMCs.Add(circle);
            suffix += "x";
        }

        Reveal();
    }

    public List<string> ReelImages { get; }

    protected IPubClip Board => _boardMC;

    protected IPubClip? ReelClip => _reelMC;

    public float X => _reelMC?.X ?? 0f;

    public float Y => _reelMC?.Y ?? 0f;

    public void SpinReel(double duration, string? endSound)
    {
        if (_reelMC != null)
        {
            // A null endSound is allowed here; AnimateReel then plays no closing sound.
            AnimateReel.SpinTo(_reelMC, this, LastValue, Value, endSound!, duration, "SwitchAnim", _audio, _random);
        }
    }

    public void Reveal()
    {
        if (_reelMC == null)
        {
            return;
        }

        // Running with 1.0 ticks completes the instant reel at once, so the current value is drawn
        // without waiting for the action queue.
        AnimateReel.Instant(_reelMC, this, Value, null, "SwitchAnim", _audio, _random).Run(1.0, null, false);
    }

    public void PlayWinAnimation(int level)
    {
        // A level with no matching circle passes null to AnimateWin.Timed.
        AnimateWin.Timed(level >= 0 && level < _winMCs.Count ? _winMCs[level] : null, 1.0, "Payout");
    }
}

public sealed class BonusSwitch : AnimatingSwitch
{
    private readonly IPubClip? _shutterMC;
    private bool _open;

    public BonusSwitch(GameVariant variant, int id, int reeltype, int value, IPubClip boardMC, Audio audio, IPubRandom random)
        : base(variant, id, reeltype, value, boardMC, audio, random)
    {
        _shutterMC = boardMC.GetChild("bonusShutter");
        _open = false;
    }

    public override void NewSpin()
    {
        // The shutter is closed only if Show opened it.
        if (_open)
        {
            Hide();
        }
    }

    public void Hide()
    {
        if (ReelClip == null || _shutterMC == null)
        {
            return;
        }

        // Queues a fade of the reel, the shutter animation back to frame 1, then an instant hide
        // of the shutter. Value -1 marks the reel as empty.
        Action.BlockOn<Fade>(Fade.Out(ReelClip, 0.5, "SwitchAnim"));
        Action.EaseOut<Animate>(Action.BlockOn<Animate>(Animate.Once(_shutterMC, 1.0, _shutterMC.TotalFrames / 60.0, "SwitchAnim")));
        Fade.InstantOut(_shutterMC, "SwitchAnim");
        _open = false;
        Value = -1;
    }

    public void Show()
    {
        if (ReelClip == null || _shutterMC == null)
        {
            return;
        }

        // The reel is reset to frame 1 with the engraving placeholder. LastValue -1 makes the next
        // spin start from image -1, which AnimateReel also draws as the engraving.
        ReelClip.GotoAndStop(1);
        var image = ReelClip.GetChild("image");
        if (image != null && image.GetChild("img") == null)
        {
            image.AttachMovie("engraving", "img", 0);
        }
        LastValue = -1;
        _shutterMC.GotoAndStop(1);
        // Order: a short wait, then the shutter appears and plays to its last frame, then the reel
        // fades in.
        Wait.Seconds(0.5, "SwitchAnim");
        Fade.InstantIn(_shutterMC, "SwitchAnim");
        Action.EaseIn<Animate>(Action.BlockOn<Animate>(Animate.Once(_shutterMC, _shutterMC.TotalFrames, _shutterMC.TotalFrames / 60.0, "SwitchAnim")));
        Action.BlockOn<Fade>(Fade.In(ReelClip, 0.5, "SwitchAnim"));
        _open = true;
    }
}
