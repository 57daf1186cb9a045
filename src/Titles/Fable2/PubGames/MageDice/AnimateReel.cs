/*
 * Builds a frame-by-frame schedule for one reel spin and then plays it back. Two parallel lists
 * hold, for each step, a clip frame and a reel image index. The constructor lays out the steps in
 * order: the clip's opening frames, a randomly cycling spin section, then the clip's closing
 * frames. An instant reel has a single step. SpinTo and Instant build an action and pass it to the
 * inherited Add. Run maps the elapsed fraction onto a step, moves the clip to that frame, and
 * fires the spin and end sounds.
 */
using System;
using System.Collections.Generic;
using Peldelix.Titles.Fable2.PubGames.Framework;
using Action = Peldelix.Titles.Fable2.PubGames.Framework.Action;

namespace Peldelix.Titles.Fable2.PubGames.MageDice;

public sealed class AnimateReel : Action
{
    public const int NumStartFrames = 60;
    public const int NumLoopFrames = 28;
    public const int FramesPerImage = 8;
    public const int FramesPerSubImage = 2;

    private readonly IPubClip _clip;
    private readonly AnimatingSwitch _flitswitch;
    private readonly List<int> _frames = new();
    private readonly List<int> _images = new();
    private readonly string? _endSound;
    private readonly Audio _audio;
    private bool _sound;
    private int _frame = -1;

    public AnimateReel(
        IPubClip clip,
        AnimatingSwitch flitswitch,
        int startImageIndex,
        int finalImageIndex,
        string? endSound,
        double duration,
        object? group,
        Audio audio,
        IPubRandom random)
        : base(null, 0.0)
    {
        InitActionData();
        _clip = clip;
        _flitswitch = flitswitch;
        _endSound = endSound;
        _audio = audio;
        // Duration is set in milliseconds from a length given in seconds, and the spin path below
        // recomputes it after rounding.
        Duration = duration * 1000.0;
        Group = group;

        // A zero or negative length gives one step: the clip's last frame showing the final image,
        // with no spin sounds.
        if (duration <= 0.0)
        {
            _sound = false;
            _frames.Add(clip.TotalFrames);
            _images.Add(finalImageIndex);
            return;
        }

        _sound = true;

        // Worked example with TotalFrames 100 and a length of 2.05 s: 123 frames in total, 12 tail
        // frames, so spinFrames is 51. Rounding lifts that to 56, the total becomes 128, and
        // Duration becomes about 2133 ms.
        int totalFrames = (int)Math.Floor(duration * 60.0);
        // These are the clip frames after the start and loop sections, played once as the stopping
        // tail.
        int loopRemainingFrames = clip.TotalFrames - NumStartFrames - NumLoopFrames;
        int spinFrames = Math.Max(0, totalFrames - loopRemainingFrames - NumStartFrames);
        int spinFramesRemainder = spinFrames % FramesPerImage;

        if (spinFramesRemainder != 0)
        {
            // The spin is rounded up to a whole number of 8-frame image slots, so the real
            // duration can slightly exceed the one asked for.
            spinFrames += FramesPerImage - spinFramesRemainder;
        }

        totalFrames = NumStartFrames + spinFrames + loopRemainingFrames;
        int spinStartFrame = NumStartFrames + spinFrames;
        Duration = totalFrames / 60.0 * 1000.0;

        // Clip frames are 1-based: the start section is frames 1 to 60, the loop is 61 to 88, and
        // the tail begins at 89.
        const int loopStartFrame = NumStartFrames + 1;
        const int loopEndFrame = loopStartFrame + NumLoopFrames;

        // Both lists are padded with -1 so the loops can assign by index, and the tail can be
        // filled before the spin section.
        EnsureCapacity(_frames, totalFrames);
        EnsureCapacity(_images, totalFrames);

        for (int i = 0; i < NumStartFrames; i++)
        {
            _frames[i] = 1 + i;
            _images[i] = startImageIndex;
        }

        for (int i = 0; i < loopRemainingFrames; i++)
        {
            _frames[spinStartFrame + i] = loopEndFrame + i;
            _images[spinStartFrame + i] = finalImageIndex;
        }

        // The loop is entered at 61 plus an even offset from 0 to 26, which keeps the start frame
        // inside the 28-frame loop.
        int frame = loopStartFrame + (int)Math.Floor(random.NextDouble() * 14.0) * FramesPerSubImage;
        int image = startImageIndex;
        int numImages = flitswitch.ReelImages.Count;

        for (int i = 0; i < spinFrames; i++)
        {
            int at = NumStartFrames + i;
            _frames[at] = frame;
            frame++;
            if (frame >= loopEndFrame)
            {
                frame = loopStartFrame;
            }

            // A new image is picked only at the start of each 8-frame slot and held for the whole
            // slot.
            if (i % FramesPerImage == 0)
            {
                int newImage = (int)Math.Floor(numImages * random.NextDouble());
                // The pick must differ from the current image and from the images one slot before
                // and one slot after. On the last slot, the slot after lies in the tail and holds
                // the final image, so the reel never shows the final image just before stopping on
                // it. Collisions step to the next index and wrap to 0.
                while (newImage == image || newImage == At(_images, at - FramesPerImage) || newImage == At(_images, at + FramesPerImage))
                {
                    newImage++;
                    if (newImage >= numImages)
                    {
                        newImage = 0;
                    }
                }

                image = newImage;
            }

            _images[at] = image;
        }
    }

    /// <summary>
    /// Pads the list with -1 up to count entries and never shrinks it.
    /// </summary>
    private static void EnsureCapacity(List<int> list, int count)
    {
        while (list.Count < count)
        {
            list.Add(-1);
        }
    }

    /// <summary>
    /// An out-of-range index yields int.MinValue, which no image index can equal, so neighbour
    /// checks at the schedule's edges always pass.
    /// </summary>
    private static int At(List<int> list, int index)
    {
        return index >= 0 && index < list.Count ? list[index] : int.MinValue;
    }

    public static AnimateReel SpinTo(
        IPubClip clip,
        AnimatingSwitch flitswitch,
        int startImageIndex,
        int finalImageIndex,
        string endSound,
        double duration,
        object? group,
        Audio audio,
        IPubRandom random)
    {
        return Add(new AnimateReel(clip, flitswitch, startImageIndex, finalImageIndex, endSound, duration, group, audio, random));
    }

    public static AnimateReel Instant(
        IPubClip clip,
        AnimatingSwitch flitswitch,
        int finalImageIndex,
        string? endSound,
        object? group,
        Audio audio,
        IPubRandom random)
    {
        return Add(new AnimateReel(clip, flitswitch, finalImageIndex, finalImageIndex, endSound, 0.0, group, audio, random));
    }

    public override bool Run(double ticks, object? callbackData, bool groupActive)
    {
        // When speed-up is on, the reel speed boost scales elapsed ticks, so the fraction done
        // advances faster.
        if (MageDice.SpeedAnimation && MageDice.Game != null)
        {
            ticks *= MageDice.Game.ReelSpeedBoost;
        }

        // When IncrementTime returns false, Run returns false without touching the clip.
        if (!IncrementTime(ticks))
        {
            return false;
        }

        bool done = PercentDone >= 1.0;
        int frames = _frames.Count;
        // Example: with 128 steps and PercentDone 0.5, step 64 is shown. At 100% the step is
        // clamped to 127.
        int frame = (int)Math.Floor(PercentDone * frames);
        if (frame >= frames)
        {
            frame = frames - 1;
        }

        if (frame != _frame && frame >= 0)
        {
            _frame = frame;
            _clip.GotoAndStop(_frames[_frame]);

            var image = _clip.GetChild("image");
            // The image is attached only when the image holder has no "img" child, so one already
            // attached is left in place. An index of -1 shows the "engraving" clip.
            if (image != null && image.GetChild("img") == null)
            {
                int imageIndex = _images[_frame];
                image.AttachMovie(imageIndex >= 0 ? _flitswitch.ReelImages[imageIndex] : "engraving", "img", 0);
            }

            if (_sound)
            {
                // Once the playback is inside the last 15 steps, the spin-end sound plays once and
                // _sound turns off, so later steps request no ticks.
                if (_frame > _frames.Count - 16)
                {
                    _sound = false;
                    _audio.PlaySound("M_flitSpinEnd");
                }
                else if (_frame > NumStartFrames)
                {
                    // Each step change past the start section asks the game for a spin tick sound.
                    MageDice.RequestAudioTick = true;
                }
            }
        }

        if (done && _endSound != null)
        {
            _audio.PlaySound(_endSound);
        }

        return done;
    }
}
