using System;
using System.Collections.Generic;
using Peldelix.Core;

namespace Peldelix.AndroidRuntime;

/// <summary>
/// Menu labels that read differently on a phone, where there is no desktop to
/// quit to.
/// </summary>
public static class AndroidMenuWords
{
    /// <summary>
    /// The phone label for <paramref name="tag"/> on Android, else the tag itself.
    /// </summary>
    public static string ForPhone(string tag) => ForPhone(tag, Engine_Platform.IsAndroid, Engine_Title.Active);

    /// <summary>
    /// Off Android, or when the title has no phone label for this tag, the tag comes back
    /// unchanged.
    /// </summary>
    internal static string ForPhone(string tag, bool phone, Engine_Title title)
    {
        if (!phone || !title.PhoneHostLabels.TryGetValue(tag, out var label))
        {
            return tag;
        }
        return label;
    }

    /// <summary>
    /// Keys match only on exact text, case included, because the comparer is ordinal.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Fable2 = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["Quit to Desktop"] = "Quit Game",
        ["Save and Quit to Desktop"] = "Save and Quit Game",
        ["Quit to Desktop and Don't Save"] = "Quit Game and Don't Save",
    };

    /// <summary>
    /// An empty map, so every tag passes through unchanged.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> None = new Dictionary<string, string>();
}
