namespace Peldelix.Core;

/// <summary>The held-button bookkeeping the play surfaces share.
///
/// A button the host took for itself while playing must stay taken until the
/// player has let go, or the release would count as a tap on a menu that never
/// saw the press. And a capture dropped under a still-held button must leave it
/// unknown, not released, or its eventual release is read as a release it never
/// gave.</summary>
public sealed class Engine_PlayButtons(int count)
{
    /// <summary>
    /// Indexed by button. A button outside the range is ignored by Update and reads as not held.
    /// </summary>
    private readonly bool[] _down = new bool[count];
    private readonly bool[] _held = new bool[count];

    public void Update(int button, bool down, bool captured)
    {
        if ((uint)button >= (uint)_down.Length)
        {
            return;
        }

        // Letting go always clears the hold.
        if (!down)
        {
            _held[button] = false;
        }
        else if (!_down[button])
        {
            // Only the press edge decides the hold. A capture that starts while the button is
            // already down does not change it.
            _held[button] = captured;
        }

        _down[button] = down;
    }

    public bool Held(int button) => (uint)button < (uint)_held.Length && _held[button];

    public void ReleaseAll()
    {
        for (var i = 0; i < _held.Length; i++)
        {
            _held[i] = false;
            // Every button is treated as already down, so a button still held reads as unknown
            // rather than as a fresh press. It stays unheld until it is released and pressed
            // again.
            _down[i] = true;
        }
    }
}
