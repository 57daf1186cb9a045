namespace Peldelix.Game;

/// <summary>Clears a current-reference slot only while it still names the non-null object
/// being deactivated. A departing different object cannot erase a successor that already
/// won publication.</summary>
internal static class GameCurrentOwner
{
    internal static bool Retire<T>(ref T? current, T departing) where T : class
    {
        // A null departing would match an empty slot and report a retirement that never happened.
        ArgumentNullException.ThrowIfNull(departing);
        if (!ReferenceEquals(current, departing))
            return false;
        current = null;
        return true;
    }
}
