using Godot;

namespace Peldelix.Game;

/// <summary>
/// Holds the guest for as long as this handoff lasts: the hold is set on creation, and the
/// earlier state is restored on release.
/// </summary>
public sealed class GameGuestHold
{
    private readonly Action<bool> _set;
    private readonly bool _was;
    private bool _released;

    /// <summary>
    /// The hold is applied at construction. The `was` value is what Release restores.
    /// </summary>
    public GameGuestHold(Action<bool> set, bool was)
    {
        _set = set;
        _was = was;
        set(true);
    }

    /// <summary>Holds through the given callback when there is one, else through the session's pause.</summary>
    public static GameGuestHold? Take(Action<bool>? holdGuest, GameSession? session)
    {
        // With a callback, the earlier state is taken as not held.
        if (holdGuest != null)
            return new GameGuestHold(holdGuest, false);
        return session == null
            ? null
            : new GameGuestHold((held) =>
            {
                // The session may be freed before release, so the check avoids writing to a dead
                // object.
                if (GodotObject.IsInstanceValid(session))
                    session.Paused = held;
                return;
            }, session.Paused);
    }

    /// <summary>Hold or release the guest without closing this handoff - for overlays that toggle.</summary>
    public void Set(bool held)
    {
        // After Release, toggling is ignored so the restored state stays in place.
        if (!_released)
            _set(held);
    }

    public void Release()
    {
        // Release is idempotent; only the first call restores.
        if (_released)
            return;
        _released = true;
        _set(_was);
    }
}
