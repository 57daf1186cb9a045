using System.Collections.Generic;

namespace Peldelix.Hero;

/// One side of the look handoff: keeps the local look and the stored look in step.
public sealed class Engine_MorphLookSync
{
    /// How long a pushed look is owed to the game before a differing store is adopted.
    public const double PendingSeconds = 1;

    /// What the caller must do with the stored look: Push it (local stands), Persist what
    /// Next handed back (local adopted), or nothing.
    public enum Step
    {
        None,
        Push,
        Persist,
    }

    int _player;
    Dictionary<string, float> _local;

    /// What the store is known to hold.
    Dictionary<string, float> _store;
    /// <summary>
    /// Negative infinity makes now - _statedAt infinite, so no grace applies before the first push.
    /// </summary>
    double _statedAt = double.NegativeInfinity;

    public int Player => _player;

    public Step Next(
        int player,
        IReadOnlyDictionary<string, float> local,
        IReadOnlyDictionary<string, float> stored,
        double now,
        out IReadOnlyDictionary<string, float> values)
    {
        values = local;

        // Only players 1 and 2 are tracked. Any other value forgets all state, so the next valid
        // player starts with a fresh adoption.
        if (player != 1 && player != 2)
        {
            _player = 0;
            _local = null;
            _store = null;
            return Step.None;
        }
        // Resetting _statedAt drops any grace left over from the previous player.
        if (player != _player || _local == null)
        {
            _player = player;
            _statedAt = double.NegativeInfinity;
            return Adopt(local, stored, out values);
        }
        // A local change wins: the caller pushes it, and the store is recorded as holding it. The
        // copies keep later edits to the caller's dictionaries out of this record.
        if (!Engine_CharacterMorphs.SameLook(local, _local))
        {
            _local = new(local);
            _store = new(local);
            _statedAt = now;
            return Step.Push;
        }
        if (Engine_CharacterMorphs.SameLook(stored, _store))
            return Step.None;

        // Within the grace the divergence can only be the game finishing its own
        // adoption of what was pushed, so keep stating it rather than adopt it back.
        if (now - _statedAt < PendingSeconds)
            return Step.None;

        return Adopt(local, stored, out values);
    }

    /// Mirror what the store says, automatic before anything is stored.
    Step Adopt(
        IReadOnlyDictionary<string, float> local,
        IReadOnlyDictionary<string, float> stored,
        out IReadOnlyDictionary<string, float> values)
    {
        _store = stored == null ? null : new(stored);
        var look = new Dictionary<string, float>(stored ?? local);
        // Before anything is stored, the local look is kept with automatic set to 1.
        if (stored == null)
            look["character_morphs.automatic"] = 1f;

        _local = look;
        values = look;

        // Returns None when the local look already matches, so there is nothing to write.
        return Engine_CharacterMorphs.SameLook(local, look) ? Step.None : Step.Persist;
    }
}
