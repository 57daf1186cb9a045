using System.Collections.Generic;

namespace Peldelix.Titles.Fable3;

/// <summary>
/// The box screens <see cref="Fable3ScreenModel"/> has no detail page for (the frames of
/// <see cref="Fable3ScreenFrames"/> past the five detail screens, and the save menu): each is
/// composed from the words the game has stated under its root. Runs without the engine.
/// </summary>
public static class Fable3BoxScreenModel
{
    /// <summary>Which page of the divorce message box the game shows.</summary>
    public enum DivorceKind { Asked, Told, Confirmed }

    /// <summary>The divorce box's page from its stage field: 1 told, 2 confirmed, else asked.</summary>
    public static DivorceKind DivorcePageOf(int stage) => stage switch
    {
        1 => DivorceKind.Told,
        2 => DivorceKind.Confirmed,
        _ => DivorceKind.Asked,
    };

    /// <summary>The root of a box screen kind ("screen:" and its frame's document), or <c>null</c>.</summary>
    public static string? RootOf(string kind)
    {
        foreach (var frame in Fable3ScreenFrames.Frames)
            if (kind == "screen:" + frame.Document) return frame.Root;
        return null;
    }

    /// <summary>
    /// A box screen's page: its first stated title as the heading and every other stated word
    /// under the root as a row, in path order; hidden elements and empty words are left out.
    /// </summary>
    public static Fable3ScreenPage? Compose(
        string root,
        IReadOnlyDictionary<string, Fable3ScreenModel.Probe> stated,
        Fable3ScreenState screen,
        System.Func<string, string> resolve)
    {
        var paths = new List<string>(stated.Keys);
        paths.Sort(System.StringComparer.Ordinal);
        string title = string.Empty;
        var rows = new List<Fable3ScreenPage.Row>();
        foreach (var path in paths)
        {
            var probe = stated[path];
            if (probe.Hidden || string.IsNullOrEmpty(probe.Text)) continue;
            if (title.Length == 0 && path.EndsWith("Title", System.StringComparison.Ordinal))
            {
                title = probe.Text;
                continue;
            }
            rows.Add(new Fable3ScreenPage.Row(path, probe.Text, false, ""));
        }
        if (title.Length == 0 && rows.Count == 0) return null;
        // The accept prompt shows only where the screen allows it (the save menu states whether saving is allowed).
        return new Fable3ScreenPage(title, rows, -1, string.Empty,
            screen.SaveAllowed
                ? new[] { new Fable3ScreenPage.Prompt("A", resolve("GUI_ACCEPT")), new Fable3ScreenPage.Prompt("B", resolve("GUI_BACK")) }
                : new[] { new Fable3ScreenPage.Prompt("B", resolve("GUI_BACK")) }, false);
    }
}
