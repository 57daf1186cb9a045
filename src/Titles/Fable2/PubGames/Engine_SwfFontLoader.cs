using Godot;

namespace Peldelix.Titles.Fable2.PubGames;

[Tool]
public partial class Engine_SwfFontLoader : ResourceFormatLoader
{
    public const string PathPrefix = "game://";

    public static bool Recognises(string path)
    {
        return path.StartsWith(PathPrefix, System.StringComparison.OrdinalIgnoreCase) &&
               Engine_SwfAssets.RecognisesFont(path);
    }

    public override string[] _GetRecognizedExtensions() => ["tres"];
    public override bool _RecognizePath(string path, StringName type) => Recognises(path);
    /// <summary>
    /// Existence is judged by the path alone, so a recognised path whose font cannot be built
    /// passes here and fails only at load.
    /// </summary>
    public override bool _Exists(string path) => Recognises(path);
    public override bool _HandlesType(StringName type) => type.ToString() is "FontFile" or "Font" or "Resource";
    public override string _GetResourceType(string path) => Recognises(path) ? "FontFile" : string.Empty;

    public override Variant _Load(string path, string originalPath, bool useSubThreads, int cacheMode)
    {
        // Failures go back as an Error value cast to int inside the Variant, not as a resource.
        if (!Recognises(path)) return (int)Error.FileUnrecognized;
        var font = Engine_SwfAssets.TryBuildFont(path);
        return font is null ? (int)Error.FileNotFound : font;
    }
}
