using System;
using System.Collections.Generic;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable2;

/// <summary>
/// Campaign-state screens that the game swaps in by ID. Each one is linked to the presentation
/// file that draws it.
/// </summary>
public static class Engine_UiStatedScreens
{
    /// <summary>
    /// The address fills both ID fields, and `.bgf` is appended to the file name.
    /// </summary>
    public static Engine_UiModel.Presentation Entry(uint address, string @file)
        => new(address, address, @file + ".bgf", 9u, 1u);

    /// <summary>Finds the owner of a screen's presentation. This is the owner whose role is the
    /// screen ID itself or, failing that, the first owner whose role uses the same presentation
    /// file. It returns null when the screen has no presentation.</summary>
    public static (uint Owner, string Presentation)? Presentation(
        IReadOnlyDictionary<uint, int> owned, uint screenId)
        => Presentation(owned, screenId, id => Engine_UiTemplates.Screen(id)?.Presentation);

    /// <summary>The same lookup, with the presentation file of each ID supplied by the caller.</summary>
    public static (uint Owner, string Presentation)? Presentation(
        IReadOnlyDictionary<uint, int> owned, uint screenId, System.Func<uint, string> fileOf)
    {
        string file = fileOf(screenId);
        // A screen with no presentation file returns null before any owner is scanned.
        if (string.IsNullOrEmpty(file)) return null;
        foreach (var (id, role) in owned)
            if (role == (int)screenId) return (id, file);
        // The exact-role pass runs first, so a file match never wins over an exact owner. Among
        // owners sharing a file, the dictionary's enumeration order decides. The file comparison
        // ignores case.
        foreach (var (id, role) in owned)
            if (string.Equals(fileOf((uint)role), file, System.StringComparison.OrdinalIgnoreCase))
                return (id, file);
        return null;
    }
}
