using System;
using Godot;
using Godot.Collections;

namespace Peldelix.Level;

[Tool]
public partial class Engine_BnkTerrainLoader : ResourceFormatLoader
{
    /// <summary>
    /// Handled paths start with this prefix, compared case-insensitively, and end in ".ghf". The
    /// prefix is stripped before the resolver sees the path.
    /// </summary>
    public const string PathPrefix = "game://";

    /// <summary>
    /// Static, so every loader instance shares it. Until SetResolver runs, _Exists is false and
    /// loads return FileNotFound.
    /// </summary>
    private static Func<string, byte[]> _resolver;

    public static void SetResolver(Func<string, byte[]> resolver)
    {
        _resolver = resolver;
    }

    public static byte[] ReadBytes(string virtualPath)
    {
        return _resolver?.Invoke(virtualPath);
    }

    public static bool Recognises(string path)
    {
        return path.StartsWith(PathPrefix, StringComparison.OrdinalIgnoreCase)
            && path.EndsWith(".ghf", StringComparison.OrdinalIgnoreCase);
    }

    public override string[] _GetRecognizedExtensions()
    {
        return new[] { "ghf" };
    }

    public override bool _RecognizePath(string path, StringName type)
    {
        return Recognises(path);
    }

    public override bool _Exists(string path)
    {
        return Recognises(path) && _resolver != null;
    }

    public override bool _HandlesType(StringName type)
    {
        var typeName = type.ToString();
        // "Resource" is accepted so untyped loads also reach this loader.
        return typeName == "Mesh" || typeName == "ArrayMesh" || typeName == "Resource";
    }

    public override string _GetResourceType(string path)
    {
        return Recognises(path) ? "ArrayMesh" : string.Empty;
    }

    public override Variant _Load(string path, string originalPath, bool useSubThreads, int cacheMode)
    {
        if (!Recognises(path))
        {
            return (int)Error.FileUnrecognized;
        }

        var virtualPath = path[PathPrefix.Length..];
        var bytes = _resolver?.Invoke(virtualPath);
        if (bytes == null)
        {
            GD.PushWarning($"[bnk] heightfield not found: {path}");
            return (int)Error.FileNotFound;
        }

        if (!Engine_GhfTerrain.TryDecode(bytes, out var heights, out var failure))
        {
            GD.Print($"[bnk] {path}: {failure}");
            return (int)Error.FileCorrupt;
        }

        var mesh = Engine_LevelMesh.ToArrayMesh(
            Engine_GhfTerrain.BuildMesh(heights, computeTangents: true),
            name: "Terrain");
        // A path with no '/' gives LastIndexOf -1, so the whole virtual path becomes the name.
        var leaf = virtualPath[(virtualPath.LastIndexOf('/') + 1)..];
        mesh.ResourceName = leaf;
        mesh.ResourcePath = path;
        return mesh;
    }
}
