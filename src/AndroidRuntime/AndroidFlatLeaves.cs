/*
 * Turns lite tree shader builds into flat variants on Android when lite_flat_leaves was set at
 * first use. It splices the flat-leaves define into the code and adds unshaded to the first
 * render_mode statement.
 */
using System;
using System.Text.RegularExpressions;
using Peldelix.Core;
using Peldelix.Fx;

namespace Peldelix.AndroidRuntime;

public static class AndroidFlatLeaves
{
    public const string Key = "lite_flat_leaves";
    public const string Define = "FABLE_LITE_FLAT_LEAVES";
    /// <summary>
    /// The multiline anchor matches a render_mode statement at the start of any line. Group 1 keeps
    /// the keyword with its whitespace, and group 2 keeps the mode list up to the semicolon.
    /// </summary>
    private static readonly Regex RenderMode = new Regex("(?m)^(\\s*render_mode\\s+)([^;]*);", RegexOptions.CultureInvariant);
    private static readonly Lazy<bool> Chosen = new(delegate
    {
        try
        {
            return Engine_Platform.IsAndroid && Engine_PeldelixConfig.Bool(Engine_PeldelixConfig.Read(out string _), AndroidFlatLeaves.Key);
        }
        catch (Exception)
        {
            return false;
        }
    });
    public static bool On => Chosen.Value;
    public static bool IsTreeBuild(string path)
        => path.Contains("/standard_material_tree_lite", StringComparison.Ordinal);
    public static string Compose(string code, string path)
    {
        return Compose(code, path, AndroidFlatLeaves.On);
    }
    public static string Compose(string code, string path, bool on)
    {
        // The check for an existing define makes repeated Compose calls leave the code unchanged.
        if (!on || !AndroidFlatLeaves.IsTreeBuild(path) || code.Contains($"#define {AndroidFlatLeaves.Define}\n", StringComparison.Ordinal))
        {
            return code;
        }
        string spliced = Engine_FxDepthReads.Compose(code, AndroidFlatLeaves.Define);
        Match match = AndroidFlatLeaves.RenderMode.Match(spliced);
        if (!match.Success)
        {
            return spliced;
        }
        string mode = match.Groups[2].Value.TrimEnd();
        // Only the first match is rewritten. For example, "render_mode cull_disabled ;" becomes
        // "render_mode cull_disabled, unshaded;".
        return spliced.Remove(match.Index, match.Length).Insert(match.Index, match.Groups[1].Value + mode + ", " + "unshaded;");
    }
}
