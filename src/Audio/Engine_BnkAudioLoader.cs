using Godot;

namespace Peldelix.Audio;

/// <summary>
/// Makes "game://...wav" resources loadable through the normal Godot machinery
/// (ResourceLoader.Load / GD.Load&lt;AudioStreamWav&gt;()).
///
/// The resolver is installed once the game is configured: it maps the virtual path
/// (the part after "game://"), e.g. "sound/sei/SEI_SYSTEM.wav", to the bytes inside the .bnk.
/// </summary>
[Tool]
public partial class Engine_BnkAudioLoader : ResourceFormatLoader
{
    public const string PathPrefix = "game://";

    /// <summary>
    /// Shared by ReadBytes and _Load; while it is null, both return null instead of throwing.
    /// </summary>
    private static System.Func<string, byte[]> _resolver;

    public static void SetResolver(System.Func<string, byte[]> resolver) => _resolver = resolver;

    public static byte[] ReadBytes(string virtualPath) => _resolver?.Invoke(virtualPath);

    public static bool Recognises(string path) =>
        path.StartsWith(PathPrefix, System.StringComparison.OrdinalIgnoreCase) &&
        path.EndsWith(".wav", System.StringComparison.OrdinalIgnoreCase);

    public override string[] _GetRecognizedExtensions() => new[] { "wav" };

    public override bool _RecognizePath(string path, StringName type) => Recognises(path);

    /// <summary>
    /// Checks only the path shape, not whether the resolver has the bytes; a missing entry shows up
    /// later as FileNotFound from _Load.
    /// </summary>
    public override bool _Exists(string path) => Recognises(path);

    public override bool _HandlesType(StringName type)
    {
        var t = type.ToString();
        return t == "AudioStream" || t == "AudioStreamWAV" || t == "Resource";
    }

    public override string _GetResourceType(string path) =>
        Recognises(path) ? "AudioStreamWAV" : string.Empty;

    public override Variant _Load(string path, string originalPath, bool useSubThreads, int cacheMode)
    {
        if (!Recognises(path))
            return Variant.CreateFrom((int)Error.FileUnrecognized);

        var virtualPath = path.Substring(PathPrefix.Length);
        var bytes = _resolver?.Invoke(virtualPath);
        if (bytes == null)
        {
            GD.PushWarning($"[bnk] audio not found: {path}");
            return Variant.CreateFrom((int)Error.FileNotFound);
        }

        var stream = Engine_AudioStream.TryCreateStream(bytes, out var detail);
        if (stream == null)
        {
            GD.Print($"[bnk] {path}: {detail}");
            return Variant.CreateFrom((int)Error.FileCorrupt);
        }

        // "sound/sei/SEI_SYSTEM.wav" gives "SEI_SYSTEM.wav"; with no slash, LastIndexOf returns
        // -1, so the whole virtual path is kept.
        stream.ResourceName = virtualPath.Substring(virtualPath.LastIndexOf('/') + 1);
        stream.ResourcePath = path;
        return stream;
    }
}
