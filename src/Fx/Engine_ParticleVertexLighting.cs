using System;
using System.Text.RegularExpressions;
using Godot;
using Peldelix.Core;

namespace Peldelix.Fx;

// Shades a particle effect per vertex instead of per fragment. Spatial only.
public static class Engine_ParticleVertexLighting
{
    // Off by default.
    public const string Key = "android_particles_vertex_lit";
    public const string Word = "vertex_lighting";
    public static bool Enabled => Read.Value;

    /// <summary>
    /// ExecutionAndPublication reads the config once per process; later changes take effect only
    /// after a relaunch.
    /// </summary>
    private static readonly Lazy<bool> Read = new(Configured, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

    private static bool Configured()
    {
        // Outside Android the option answers false.
        if (!Engine_Platform.IsAndroid) return false;
        // A failing config read counts as off.
        try
        {
            var on = Engine_PeldelixConfig.Bool(Engine_PeldelixConfig.Read(out _), Key, false);
            if (on) GD.Print($"[fx] {Key}: the guest's particles and trails lit per vertex (relaunch to change)");
            return on;
        }
        catch (Exception) { return false; }
    }

    public static string Apply(string code) => Compose(code, Enabled);

    // The word goes into an existing render_mode statement instead of opening one
    // of its own: Godot rejects a shader with a second render_mode declaration.
    // An unshaded code or one already carrying the word comes through unchanged.
    public static string Compose(string code, bool on)
    {
        if (!on || !ShaderType.IsMatch(code)) return code;
        var existing = RenderMode.Match(code);
        if (existing.Success)
        {
            var words = existing.Groups[2].Value;
            if (HasWord(words, "unshaded") || HasWord(words, Word)) return code;
            // Keeps the captured indentation and keyword, and trims trailing space before
            // appending, so "render_mode blend_add ;" becomes "render_mode blend_add,
            // vertex_lighting;".
            return code.Remove(existing.Index, existing.Length)
                       .Insert(existing.Index, existing.Groups[1].Value + words.TrimEnd() + ", " + Word + ";");
        }
        var type = ShaderType.Match(code);
        return type.Success ? code.Insert(type.Index + type.Length, "\nrender_mode " + Word + ";") : code;
    }

    private static bool HasWord(string words, string word)
    {
        // Compares whole entries, so a longer mode that merely contains the word does not count.
        foreach (var entry in words.Split(','))
            if (entry.Trim() == word) return true;
        return false;
    }

    private static readonly Regex RenderMode = new(@"(?m)^(\s*render_mode\s+)([^;]*);", RegexOptions.CultureInvariant);
    /// <summary>
    /// Only spatial shaders match; any other shader type finds no anchor and returns unchanged.
    /// </summary>
    private static readonly Regex ShaderType = new(@"(?m)^[ \t]*shader_type\s+spatial\s*;", RegexOptions.CultureInvariant);
}
