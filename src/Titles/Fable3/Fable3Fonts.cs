using Godot;
using Peldelix.Core;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable3;

/// <summary>
/// Fable 3's font loader: one font library per culture, rebuilt when the player's culture changes,
/// serving every consumer of the active library.
/// </summary>
public static class Fable3Fonts
{
    private static string? _culture;
    private static Engine_UiFontLibrary? _library;

    public static Engine_UiFontLibrary For(string culture)
    {
        // Only one library is cached. A different culture replaces it, so switching back to an
        // earlier culture loads it again.
        if (_library is not null && _culture == culture) return _library;
        _culture = culture;
        _library = Engine_UiFontLibrary.Load(Engine_GameData.Resolve(), culture);
        GD.Print($"[fable3-fonts] {culture}: {_library.Directory} (small {_library.Get(UiFontBucket.Small) is not null}, " +
            $"normal {_library.Get(UiFontBucket.Normal) is not null}, large {_library.Get(UiFontBucket.Large) is not null})");
        // Warnings appear only when a library loads, not when the cached one is returned.
        foreach (string failure in _library.Failures) GD.PushWarning($"[fable3-fonts] {failure}");
        return _library;
    }
}
