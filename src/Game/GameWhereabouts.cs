using Godot;
using Peldelix.Gdb;
using Peldelix.Host;
using Peldelix.Text;

namespace Peldelix.Game;

/// <summary>
/// The dock's "where you are" line: reads the engine's current level from
/// <see cref="HostBridge.GetCurrentLevel"/>, pairs it with its world, and resolves the
/// player-facing name from the level name catalogue, falling back to the raw level key.
/// Re-resolves when the level key moves, or when no strings database was available last time.
/// </summary>
public static class GameWhereabouts
{
    /// <summary>One resolved position: the level's world, level key, entrance tag, display
    /// name and stable key.</summary>
    public readonly record struct Place(
        string World, string LevelKey, string Entrance, string DisplayName, uint Key);

    /// <summary>The chosen pack's strings database; null until it is set.</summary>
    public static Engine_BabelDatabase? Strings { get; set; }

    /// <summary>
    /// Catalogue of level names, parsed lazily from <c>globals/globals.gdb</c>; reloaded
    /// while the previous load reported a failure.
    /// </summary>
    private static Engine_LevelNames? _names;

    /// <summary>The place the dock line last resolved —
    /// <see cref="Current"/> re-resolves when it moves.</summary>
    private static Place? _last;
    private static bool _lastResolved;

    /// <summary>
    /// The current place, or <c>null</c> while the engine has no current level.
    /// </summary>
    public static Place? Current
    {
        get
        {
            if (HostBridge.GetCurrentLevel() is not { } level) return null;
            // The cache is matched on the stable key, not the level key string, and only after a
            // resolve that had strings.
            if (_last is { } last && last.Key == level.Key && _lastResolved) return last;

            // Strings is read once, so the name and the resolved flag come from the same database.
            Engine_BabelDatabase? strings = Strings;
            string name = DisplayName(level.Level, strings);
            _last = new Place(level.World, level.Level, level.Entrance, name, level.Key);
            // Only a resolve that had a strings database counts as final; without one, the place
            // is returned but the next read resolves it again, once a pack is set.
            _lastResolved = strings is not null;
            return _last;
        }
    }

    /// <summary>
    /// What the player is shown for a level, as resolved by the level name catalogue;
    /// an empty level key is returned unchanged.
    /// </summary>
    public static string DisplayName(string levelKey, Engine_BabelDatabase? strings)
    {
        // Returns before the catalogue is loaded, so an empty key never triggers a load.
        if (levelKey.Length == 0) return levelKey;

        // A failed load is retried and logged on every call until it succeeds.
        if (_names is null || _names.Failure.Length > 0)
        {
            _names = Engine_LevelNames.Load(Engine_BnkGdbLoader.ReadBytes);
            GD.Print(_names.Failure.Length > 0
                ? $"[whereabouts] level names unavailable ({_names.Failure}); showing level keys"
                : $"[whereabouts] {_names.Count} level name tags from globals/globals.gdb");
        }
        return _names.DisplayName(levelKey, strings);
    }
}
