/*
 * Tracks per-mod consent to compile native mod code, storing a content hash for each mod name in
 * one settings-file section. ForBuild sorts the enabled native mods into those with consent and
 * the names of those without it. PromptText builds the warning shown before consent is given.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Peldelix.Core;
using Peldelix.Launcher.Core;
using Peldelix.Launcher.Recompile;
using Peldelix.Mods;
namespace Peldelix.Launcher;
public static class NativeModConsent
{
    private const string Section = nameof(NativeModConsent);
    public static bool IsGranted(ModNativeSources sources)
    {
        // Consent counts only when the stored value matches the current content hash, ignoring
        // case. A missing entry reads as empty and so counts as not granted.
        return string.Equals(
            Ini.GetString(sources.ModName, string.Empty, Section),
            sources.ContentHash, System.StringComparison.OrdinalIgnoreCase);
    }
    public static void Grant(ModNativeSources sources)
    {
        // Saved right away, so consent persists even if the launcher exits before any other
        // settings are written.
        Ini.SetString(sources.ModName, sources.ContentHash, Section);
        Ini.Save();
    }
    public static Dictionary<string, string> PeldelixOverrides() => PeldelixOverrides(Engine_Title.Active);
    public static Dictionary<string, string> PeldelixOverrides(Engine_Title title)
    {
        // Reads overrides from the hooks folder under the given title's recompile directory. The
        // parameterless overload above uses the active title.
        return ModNative.ReadOverridesInDirectory(Path.Combine(GameCodeBuild.GetTitleRecompileDirectory(title), "hooks"), "peldelix");
    }
    /// <summary>
    /// The native mods a build may actually compile. Everything else is
    /// withheld, and says so rather than failing silently.
    /// </summary>
    public static List<ModNativeSources> ForBuild(string modsRoot, out List<string> withheld)
    {
        withheld = new List<string>();
        var granted = new List<ModNativeSources>();
        foreach (var sources in ModNative.ReadEnabled(modsRoot))
        {
            if (IsGranted(sources)) granted.Add(sources);
            else withheld.Add(sources.ModName);
        }
        return granted;
    }
    public static string PromptText(ModNativeSources sources)
    {
        // Picks the wording by count: 0 gives "no game functions", 1 gives "1 game function", and
        // 5 gives "5 game functions".
        string overrides = sources.Overrides.Count == 0
            ? "no game functions"
            : sources.Overrides.Count == 1 ? "1 game function" : $"{sources.Overrides.Count} game functions";
        return
            $"'{sources.ModName}' contains native code ({sources.CompiledFiles.Count()} source file(s), replacing {overrides}).\n\n" +
            "It will be compiled into the game on this machine and runs with the same access to your " +
            "computer as the game itself. Only enable it if you trust its author.\n\n" +
            "Enabling it rebuilds the game code the next time you press Play.";
    }
}
