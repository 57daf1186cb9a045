/*
 * Holds one controller's latest state and derives per-frame edges from it. SetValue stores the raw
 * triggers, thumb axes and button bits. Update, called once per frame after SetValue, compares
 * these with the previous Update to find buttons that were newly pressed and triggers that crossed
 * the threshold in either direction. The properties then answer held, pressed and direction
 * questions from that snapshot.
 */
using System.Linq;

namespace Peldelix.Titles.Fable2.PubGames.Framework;

public sealed class GamePad
{
  /// <summary>
  /// These are bits of the buttons mask; bits 10 and 11 are not assigned here.
  /// </summary>
  public const int DpadUp = 1 << 0;
  public const int DpadDown = 1 << 1;
  public const int DpadLeft = 1 << 2;
  public const int DpadRight = 1 << 3;
  public const int DpadAll = DpadUp | DpadDown | DpadLeft | DpadRight;

  public const int Start = 1 << 4;
  public const int Back = 1 << 5;

  public const int LeftThumbButton = 1 << 6;
  public const int RightThumbButton = 1 << 7;

  public const int LeftShoulderButton = 1 << 8;
  public const int RightShoulderButton = 1 << 9;
  public const int AButton = 1 << 12;
  public const int BButton = 1 << 13;
  public const int XButton = 1 << 14;
  public const int YButton = 1 << 15;

  /// <summary>
  /// A trigger counts as down at a value of 30 or more, in whatever units SetValue receives.
  /// </summary>
  public const int TriggerThreshold = 30;

  // Recommended deadzones from xinput.h, scaled to the range 0..1
  public const double LeftThumbDeadzone = 7849 / 32767.0;
  public const double RightThumbDeadzone = 8689 / 32767.0;

  public void Update()
  {
    // Pressed means set now but not at the previous Update: with A held last time and A plus Start
    // held now, only Start shows as pressed. Calling Update twice without new values clears the
    // pressed set.
    _pressedButtons = ~_lastButtons & _buttons;
    _lastButtons = _buttons;
 
    bool triggerDown = _leftTrigger >= TriggerThreshold;
    // Each trigger is reduced to down or up against the threshold and then edged the same way, so
    // a press and a release cannot both be set in one Update.
    _pressedLeftTrigger = triggerDown && !_lastLeftTrigger;
    _releasedLeftTrigger = !triggerDown && _lastLeftTrigger;
    _lastLeftTrigger = triggerDown;

    triggerDown = _rightTrigger >= TriggerThreshold;
    _pressedRightTrigger = triggerDown && !_lastRightTrigger;
    _releasedRightTrigger = !triggerDown && _lastRightTrigger;
    _lastRightTrigger = triggerDown;
  }

  public void SetValue(double leftTrigger,
                       double rightTrigger,
                       double thumbLX,
                       double thumbLY,
                       double thumbRX,
                       double thumbRY,
                       int buttons)
  {
    _buttons = buttons;
    _leftTrigger = leftTrigger;
    _rightTrigger = rightTrigger;
    _thumbLX = thumbLX;
    _thumbLY = thumbLY;
    _thumbRX = thumbRX;
    _thumbRY = thumbRY;
  }

  /// <summary>
  /// Centered means exactly zero on both axes, not merely inside the deadzone, so a stick resting
  /// slightly off zero is neither centered nor pointing in a direction.
  /// </summary>
  public bool LeftThumbCentered => _thumbLX == 0 && _thumbLY == 0;
  /// <summary>
  /// Up requires a positive Y beyond the deadzone, which is about 0.24 on the left stick and 0.27
  /// on the right.
  /// </summary>
  public bool LeftThumbUp => _thumbLY > LeftThumbDeadzone;
  public bool LeftThumbDown => _thumbLY < -LeftThumbDeadzone;
  public bool LeftThumbLeft => _thumbLX < -LeftThumbDeadzone;
  public bool LeftThumbRight => _thumbLX > LeftThumbDeadzone;
  public bool RightThumbCentered => _thumbRX == 0 && _thumbRY == 0;
  public bool RightThumbUp => _thumbRY > RightThumbDeadzone;
  public bool RightThumbDown => _thumbRY < -RightThumbDeadzone;
  public bool RightThumbLeft => _thumbRX < -RightThumbDeadzone;
  public bool RightThumbRight => _thumbRX > RightThumbDeadzone;

  public int Buttons => _buttons;
  public int PressedButtons => _pressedButtons;

  /// <summary>
  /// Keeps only the four direction bits, so the value equals DPadValue.None when no direction is
  /// held and can carry diagonal combinations.
  /// </summary>
  public int DPad => _buttons & DpadAll;
  public bool DPadUp => (_buttons & DpadUp) != 0;
  public bool DPadDown => (_buttons & DpadDown) != 0;
  public bool DPadLeft => (_buttons & DpadLeft) != 0;
  public bool DPadRight => (_buttons & DpadRight) != 0;

  public double ThumbLX => _thumbLX;
  public double ThumbLY => _thumbLY;
  public double ThumbRX => _thumbRX;
  public double ThumbRY => _thumbRY;

  public bool BtnA => (_buttons & AButton) != 0;
  public bool BtnB => (_buttons & BButton) != 0;
  public bool BtnX => (_buttons & XButton) != 0;
  public bool BtnY => (_buttons & YButton) != 0;

  /// <summary>
  /// The Pressed properties read the edge set from the last Update and stay true for a single
  /// frame, while the plain properties read the held bits.
  /// </summary>
  public bool BtnAPressed => (_pressedButtons & AButton) != 0;
  public bool BtnBPressed => (_pressedButtons & BButton) != 0;
  public bool BtnXPressed => (_pressedButtons & XButton) != 0;
  public bool BtnYPressed => (_pressedButtons & YButton) != 0;

  public bool StartDown => (_buttons & Start) != 0;
  public bool BackDown => (_buttons & Back) != 0;

  public bool StartPressed => (_pressedButtons & Start) != 0;
  public bool BackPressed => (_pressedButtons & Back) != 0;

  public bool LeftShoulder => (_buttons & LeftShoulderButton) != 0;
  public bool RightShoulder => (_buttons & RightShoulderButton) != 0;
  public bool LeftShoulderPressed => (_pressedButtons & LeftShoulderButton) != 0;
  public bool RightShoulderPressed => (_pressedButtons & RightShoulderButton) != 0;
  public bool LeftThumb => (_buttons & LeftThumbButton) != 0;
  public bool RightThumb => (_buttons & RightThumbButton) != 0;
  public bool LeftThumbPressed => (_pressedButtons & LeftThumbButton) != 0;
  public bool RightThumbPressed => (_pressedButtons & RightThumbButton) != 0;

  public double LeftTrigger => _leftTrigger;
  public double RightTrigger => _rightTrigger;
  /// <summary>
  /// Trigger edges also last only until the next Update.
  /// </summary>
  public bool LeftTriggerPressed => _pressedLeftTrigger;
  public bool RightTriggerPressed => _pressedRightTrigger;
  public bool LeftTriggerReleased => _releasedLeftTrigger;
  public bool RightTriggerReleased => _releasedRightTrigger;

  private int _buttons;
  private int _lastButtons;
  private int _pressedButtons;
  private double _leftTrigger, _rightTrigger;
  private bool _lastLeftTrigger, _lastRightTrigger;
  private bool _pressedLeftTrigger, _pressedRightTrigger;
  private bool _releasedLeftTrigger, _releasedRightTrigger;
  private double _thumbLX, _thumbLY, _thumbRX, _thumbRY;
}

/// <summary>
/// Values of <see cref="GamePad.DPad"/>, the pad's direction bits: None when no direction is held.
/// </summary>
public static class DPadValue
{
  public const int None = 0;
}
