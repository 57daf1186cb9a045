using System;
using System.Collections.Generic;

namespace Peldelix.Mods;

/// <summary>
/// A ready-made starting point for a new mod. <see cref="Build"/> takes the
/// folder name and the title, and produces the files to create as pairs of
/// relative path and body.
/// </summary>
public sealed record ModTemplate(
    string Id,
    string Title,
    string Description,
    Func<string, string, IReadOnlyList<(string RelativePath, string Body)>> Build)
{
    // An empty title falls back to the folder name.
    public IReadOnlyList<(string RelativePath, string Body)> Render(string mod, string title)
        => Build(mod, title.Length == 0 ? mod : title);
}
