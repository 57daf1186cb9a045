using System.Collections.Generic;
using Godot;
using Peldelix.Core;
using Peldelix.Mods;

namespace Peldelix.AndroidRuntime;

/// <summary>
/// The hard mods (mods with native code) a phone build compiles into the game code: every enabled
/// one of the active title, the same set whose hash the installation records and compares.
/// </summary>
public static class AndroidHardMods
{
    public static void Log(string line) => GD.Print("[hard mods] " + line);

    /// <summary>The active title's enabled native mods, each named through <paramref name="log"/>.</summary>
    public static List<ModNativeSources> ForBuild(Action<string> log)
    {
        List<ModNativeSources> mods = ModNative.ReadEnabled(ModWorkspace.GetDefaultModsRoot(Engine_Title.Active.AssetsDirectory));
        foreach (ModNativeSources mod in mods)
            log($"{mod.ModName} {mod.Version}: {mod.Files.Count} file(s), replacing {mod.Overrides.Count} game function(s)");
        if (mods.Count == 0)
            log("none enabled");
        return mods;
    }
}
