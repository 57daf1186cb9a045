using Godot;

namespace Peldelix.Titles.Fable2.PubGames;

[Tool]
public partial class Engine_SwfMeshLoader : ResourceFormatLoader
{
    public const string PathPrefix = "game://";

    public static bool Recognises(string path)
    {
        return path.StartsWith(PathPrefix, System.StringComparison.OrdinalIgnoreCase) &&
               Engine_SwfAssets.RecognisesMesh(path);
    }

    public override string[] _GetRecognizedExtensions() => ["mesh"];
    public override bool _RecognizePath(string path, StringName type) => Recognises(path);
    /// <summary>
    /// Existence is judged by the path alone, so a recognised path with no mesh behind it passes
    /// here and fails only at load.
    /// </summary>
    public override bool _Exists(string path) => Recognises(path);
    public override bool _HandlesType(StringName type) => type.ToString() is "ArrayMesh" or "Mesh" or "Resource";
    public override string _GetResourceType(string path) => Recognises(path) ? "ArrayMesh" : string.Empty;

    public override Variant _Load(string path, string originalPath, bool useSubThreads, int cacheMode)
    {
        if (!Recognises(path)) return (int)Error.FileUnrecognized;
        var mesh = Engine_SwfAssets.TryGetMesh(path);
        // A null lookup becomes FileNotFound, returned as an int inside the Variant.
        return mesh is null ? (int)Error.FileNotFound : mesh;
    }
}
