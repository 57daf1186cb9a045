/*
 * Holds up to four gamepad slots filled from outside, plus one extra pad built from keyboard
 * state. SetPadValue creates a slot's GamePad the first time that slot is written, and Update
 * advances every slot that has been created. Slots never written stay null, so GetPadState returns
 * null for them as well as for out-of-range indices. UpdateFromKeyboard asks a caller-supplied
 * predicate which keys are down and folds them into trigger, stick and button values. It pushes
 * those values through SetKeyboardState, which updates the keyboard pad at once, so Update never
 * touches that pad.
 */
using System;

namespace Peldelix.Titles.Fable2.PubGames.Framework;

public sealed class Input
{
    /// <summary>
    /// Bounds both the slot array and the index checks in SetPadValue and GetPadState.
    /// </summary>
    public const int MaxPads = 4;

    /// <summary>
    /// Key codes passed to the isDown predicate in UpdateFromKeyboard, so the caller's predicate
    /// must use the same numbering.
    /// </summary>
    public const int KeyBackspace = 8;
    public const int KeyEnter = 13;

    public const int KeyLeft = 37;
    public const int KeyUp = 38;
    public const int KeyRight = 39;
    public const int KeyDown = 40;

    public const int KeyA = 65;
    public const int KeyB = 66;
    public const int KeyL = 76;
    public const int KeyR = 82;
    public const int KeyX = 88;
    public const int KeyY = 89;

    public const int KeyNumpad1 = 97;
    public const int KeyNumpad2 = 98;
    public const int KeyNumpad3 = 99;
    public const int KeyNumpad4 = 100;
    public const int KeyNumpad6 = 102;
    public const int KeyNumpad7 = 103;
    public const int KeyNumpad8 = 104;
    public const int KeyNumpad9 = 105;

    /// <summary>
    /// Every slot starts null and gets its GamePad on the first SetPadValue call for that index.
    /// </summary>
    private readonly GamePad[] _pads = new GamePad[MaxPads];
    private readonly GamePad _keyboardPad = new();

    public void SetPadValue(int index, double leftTrigger, double rightTrigger, double thumbLX, double thumbLY, double thumbRX, double thumbRY, int buttons)
    {
        // Out-of-range indices are ignored without an error.
        if (index < 0 || index >= MaxPads)
        {
            return;
        }

        // A slot reads as null from GetPadState until values have been written to it at least
        // once.
        _pads[index] ??= new GamePad();
        _pads[index]!.SetValue(leftTrigger, rightTrigger, thumbLX, thumbLY, thumbRX, thumbRY, buttons);
    }

    public GamePad? GetPadState(int index)
    {
        if (index < 0 || index >= MaxPads)
        {
            return null;
        }

        return _pads[index];
    }

    public GamePad GetKeyboardPadState()
    {
        return _keyboardPad;
    }

    /// <summary>
    /// Only the slot pads are advanced here, and null slots are skipped.
    /// </summary>
    public void Update()
    {
        foreach (GamePad? pad in _pads)
        {
            pad?.Update();
        }
    }
    public void SetKeyboardState(double leftTrigger, double rightTrigger, double thumbLX, double thumbLY, double thumbRX, double thumbRY, int buttons)
    {
        _keyboardPad.SetValue(leftTrigger, rightTrigger, thumbLX, thumbLY, thumbRX, thumbRY, buttons);
        _keyboardPad.Update();
    }

    public void UpdateFromKeyboard(Func<int, bool> isDown)
    {
        double leftTrigger = 0;
        double rightTrigger = 0;
        double thumbLX = 0;
        double thumbLY = 0;
        double thumbRX = 0;
        double thumbRY = 0;
        int buttons = 0;

        // Opposing keys cancel on the axis. With Right and Left both down, thumbLX goes to +1 and
        // then back to 0, while bits 8 and 4 are both still set.
        if (isDown(KeyRight))
        {
            buttons |= 8;
            thumbLX += 1;
        }

        if (isDown(KeyLeft))
        {
            buttons |= 4;
            thumbLX -= 1;
        }

        if (isDown(KeyUp))
        {
            buttons |= 1;
            thumbLY += 1;
        }

        if (isDown(KeyDown))
        {
            buttons |= 2;
            thumbLY -= 1;
        }

        // The numpad direction keys drive only the right stick and set no button bits.
        if (isDown(KeyNumpad6))
        {
            thumbRX += 1;
        }

        if (isDown(KeyNumpad4))
        {
            thumbRX -= 1;
        }

        if (isDown(KeyNumpad8))
        {
            thumbRY += 1;
        }

        if (isDown(KeyNumpad2))
        {
            thumbRY -= 1;
        }

        // Each of these keys ORs in its own single bit, so any combination of held keys gives a
        // distinct buttons value.
        if (isDown(KeyA))
        {
            buttons |= 4096;
        }

        if (isDown(KeyB))
        {
            buttons |= 8192;
        }

        if (isDown(KeyX))
        {
            buttons |= 16384;
        }

        if (isDown(KeyY))
        {
            buttons |= 32768;
        }

        if (isDown(KeyL))
        {
            buttons |= 64;
        }

        if (isDown(KeyR))
        {
            buttons |= 128;
        }

        // The triggers are either 0 or 255 and never take a partial value.
        if (isDown(KeyNumpad7))
        {
            leftTrigger = 255;
        }

        if (isDown(KeyNumpad9))
        {
            rightTrigger = 255;
        }

        if (isDown(KeyNumpad1))
        {
            buttons |= 256;
        }

        if (isDown(KeyNumpad3))
        {
            buttons |= 512;
        }

        if (isDown(KeyEnter))
        {
            buttons |= 16;
        }

        if (isDown(KeyBackspace))
        {
            buttons |= 32;
        }

        // With no keys down, every value passed on is zero.
        SetKeyboardState(leftTrigger, rightTrigger, thumbLX, thumbLY, thumbRX, thumbRY, buttons);
    }
}
