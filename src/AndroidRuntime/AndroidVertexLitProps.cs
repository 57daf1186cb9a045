using Godot;
using Peldelix.Core;
using Peldelix.Models;

namespace Peldelix.AndroidRuntime;

/// <summary>
/// Android diagnostic switch: when armed, the prop renderers' lite shaders are composed with
/// the vertex_lighting render mode, and optionally with specular disabled as well.
/// </summary>
public static class AndroidVertexLitProps
{
    /// <summary>Config key that arms it.</summary>
    public const string Key = "lite_vertex_lit_props";

    /// <summary>The render_mode word the patch adds.</summary>
    public const string RenderModeWord = "vertex_lighting";

    /// <summary>
    /// Define that marks a shader for the vertex-lit prop build.
    /// </summary>
    public const string Define = "FABLE_LITE_VERTEX_LIT_PROP";

    /// <summary>
    /// Second config key: marked shaders also get specular disabled.
    /// </summary>
    public const string NoSpecularKey = "lite_vertex_lit_no_specular";

    /// <summary>Define that requests specular_disabled alongside the vertex-lit word.</summary>
    public const string NoSpecularDefine = "FABLE_LITE_VERTEX_LIT_NO_SPEC";

    /// <summary>
    /// Read once per process. Off on every platform but Android, and any failure reading the config
    /// leaves the switch off instead of throwing during a shader build.
    /// </summary>
    private static readonly System.Lazy<bool> Chosen = new(() =>
    {
        try
        {
            return Engine_Platform.IsAndroid
                && Peldelix.Core.Engine_PeldelixConfig.Bool(
                    Engine_PeldelixConfig.Read(out _), Key, false);
        }
        catch (System.Exception) { return false; }
    });

    public static bool On => Chosen.Value;

    /// <summary>
    /// Evaluated separately from Chosen, but it only has an effect through Compose when the
    /// vertex-lit define is also present.
    /// </summary>
    private static readonly System.Lazy<bool> NoSpecularChosen = new(() =>
    {
        try
        {
            return Engine_Platform.IsAndroid
                && Peldelix.Core.Engine_PeldelixConfig.Bool(
                    Engine_PeldelixConfig.Read(out _), NoSpecularKey, false);
        }
        catch (System.Exception) { return false; }
    });

    public static bool NoSpecularOn => NoSpecularChosen.Value;

    /// <summary>
    /// A path without '/' is treated as its own file name. The directory test and the prefix test
    /// must both pass; for example ".../material/lite/standard_material_culled_lite.gdshader"
    /// matches.
    /// </summary>
    public static bool IsPropBuild(string path)
    {
        var slash = path.LastIndexOf('/');
        var file = slash < 0 ? path : path[(slash + 1)..];
        return path.Contains("/material/lite/", System.StringComparison.Ordinal)
            && (
                file.StartsWith("standard_material_lite", System.StringComparison.Ordinal)
                || file.StartsWith(
                    "standard_material_culled_lite", System.StringComparison.Ordinal));
    }

    /// <summary>
    /// Foliage, grass and character shaders are never marked, even when the path matches.
    /// </summary>
    public static bool Marks(string path, bool foliage, bool grass, bool character) =>
        Marks(path, foliage, grass, character, On);

    /// <summary>Pure decision: testable without the Android/config probe.</summary>
    public static bool Marks(string path, bool foliage, bool grass, bool character, bool on) =>
        on && !foliage && !grass && !character && IsPropBuild(path);

    /// <summary>
    /// Adds the vertex_lighting render mode to shaders marked with <see cref="Define"/>, and
    /// specular_disabled when <see cref="NoSpecularDefine"/> is present as well.
    /// </summary>
    public static string Compose(
        string code, System.Collections.Generic.IReadOnlyList<string> defines)
    {
        // The order of the defines and any duplicates make no difference.
        var marked = false;
        var noSpec = false;
        foreach (var d in defines)
        {
            marked |= d == Define;
            noSpec |= d == NoSpecularDefine;
        }
        if (marked)
        {
            code = Engine_ShaderSpecialisation.WithRenderMode(code, RenderModeWord);
            // specular_disabled is only added on top of vertex_lighting. NoSpecularDefine on its
            // own leaves the code unchanged.
            if (noSpec)
                code = Engine_ShaderSpecialisation.WithRenderMode(code, "specular_disabled");
        }
        return code;
    }
}
