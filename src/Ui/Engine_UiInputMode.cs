namespace Peldelix.Ui;

/// <summary>
/// Which input the player is using right now: <see cref="KeyboardMouse"/> or <see cref="Touch"/>.
///
/// One answer, not one per component: everything that reads it switches together, and
/// <see cref="Generation"/> counts every change so readers can tell when to rebuild.
/// </summary>
public static class Engine_UiInputMode
{
    private static bool _keyboardMouse;
    private static bool _touch;

    /// <summary>True while the player's fingers are the input. Raising it also marks keyboard and
    /// mouse as seen.</summary>
    public static bool Touch
    {
        get => _touch;
        set
        {
            // Nothing changes when the value is the same and, if raised, keyboard and mouse are
            // already marked; only real changes bump Generation.
            if (_touch == value && (!value || _keyboardMouse)) return;
            _touch = value;
            _keyboardMouse = value || _keyboardMouse;
            Generation++;
        }
    }

    /// <summary>True while keyboard and mouse are the input. Setting it always clears
    /// <see cref="Touch"/>.</summary>
    public static bool KeyboardMouse
    {
        get => _keyboardMouse;
        set
        {
            // Setting the same value still counts as a change while touch is on, since touch is
            // cleared.
            if (_keyboardMouse == value && !_touch) return;
            _keyboardMouse = value;
            _touch = false;
            Generation++;
        }
    }

    /// <summary>The one gate every rendered prompt consults: keycaps show exactly when keyboard and
    /// mouse are the input and touch is not.</summary>
    public static bool Keycaps => _keyboardMouse && !_touch;

    public static int Generation { get; private set; }
}
