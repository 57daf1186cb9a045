using System;
using Godot;
using Peldelix.Textures;

namespace Peldelix.Video;

/// <summary>
/// Point Godot at the game's own movies.
///
/// Paths under <c>game://</c> ending in <c>.bik</c> load as <see cref="Engine_BinkVideo"/>
/// resources. The bytes come from the video library when one is set, and otherwise from the
/// resolver wired in by the UI autoload once the data root is known.
/// </summary>
[Tool]
public partial class Engine_BnkVideoLoader : ResourceFormatLoader
{
    public const string PathPrefix = "game://";

    private static Func<string, byte[]?>? _resolver;

    public static void SetResolver(Func<string, byte[]?> resolver)
    {
        _resolver = resolver;
    }

    private static Engine_VideoLibrary? _library;

    /// <summary>
    /// Where the game's movies live on disk, as plain files. When this is set it is asked
    /// first, before the resolver.
    /// </summary>
    public static Engine_VideoLibrary? Library => _library;

    public static void SetLibrary(Engine_VideoLibrary library) => _library = library;

    public static byte[]? ReadBytes(string virtualPath)
    {
        // The library wins. The resolver is asked only when there is no library or the library
        // lacks the path.
        byte[]? data = _library?.Read(virtualPath);
        return data ?? _resolver?.Invoke(virtualPath);
    }

    public static bool Recognises(string path)
    {
        return path.StartsWith(PathPrefix, StringComparison.OrdinalIgnoreCase)
               && path.EndsWith(".bik", StringComparison.OrdinalIgnoreCase);
    }

    public override string[] _GetRecognizedExtensions() => ["bik"];

    public override bool _RecognizePath(string path, StringName type) => Recognises(path);

    /// <summary>
    /// True for any recognised path without reading it. A missing file only shows up in _Load, as
    /// FileNotFound.
    /// </summary>
    public override bool _Exists(string path) => Recognises(path);

    public override bool _HandlesType(StringName type)
    {
        string typeName = type.ToString();
        return typeName == "Resource" || typeName == "Engine_BinkVideo";
    }

    public override string _GetResourceType(string path)
    {
        // Reports the base type. _HandlesType accepts both it and Engine_BinkVideo.
        return Recognises(path) ? nameof(Resource) : string.Empty;
    }

    public override Variant _Load(string path, string originalPath, bool useSubThreads, int cacheMode)
    {
        if (!Recognises(path))
            return (int)Error.FileUnrecognized;

        string virtualPath = path[PathPrefix.Length..];
        var data = ReadBytes(virtualPath);
        if (data == null)
        {
            GD.PushWarning($"[bnk] video not found: {path}");
            return (int)Error.FileNotFound;
        }

        var video = Engine_BinkVideo.FromBytes(data, out var error);
        if (video == null)
        {
            GD.PushWarning($"[bnk] {path}: {error}");
            return (int)Error.FileCorrupt;
        }

        // Keeps the leaf after the last slash. With no slash, LastIndexOf gives -1 and the whole
        // path is kept.
        video.ResourceName = virtualPath[(virtualPath.LastIndexOf('/') + 1)..];
        video.ResourcePath = path;
        return video;
    }
}
