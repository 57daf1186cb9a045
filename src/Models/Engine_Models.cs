using Godot;
using Peldelix.Core;

namespace Peldelix.Models;

/// <summary>
/// Shader paths and the renderer family resolved per model. Standard is the
/// shared default.
/// </summary>
public static class Engine_ShaderFamily
{
    public const string StandardPath =
        "res://src/Engine/material/standard_material.gdshader";
    public const string StandardCulledPath =
        "res://src/Engine/material/standard_material_culled.gdshader";
    public const string StandardCutoutCulledPath =
        "res://src/Engine/material/standard_material_cutout_culled.gdshader";
    public const string StandardTranslucentPath =
        "res://src/Engine/material/standard_material_translucent.gdshader";
    public const string StandardTranslucentCulledPath =
        "res://src/Engine/material/standard_material_translucent_culled.gdshader";
    public const string StandardTreePath =
        "res://src/Engine/material/standard_material_tree.gdshader";
    public const string StandardWindPath =
        "res://src/Engine/material/standard_material_wind.gdshader";
    // Global back-face culling toggle: PELDELIX_CULL_BACK_FACES ("0" turns it off),
    // else the config's cull_back_faces, defaulting to true.
    private static bool? _cullBackFaces;

    public static bool CullBackFaces
    {
        get
        {
            string env = System.Environment.GetEnvironmentVariable("PELDELIX_CULL_BACK_FACES") ?? string.Empty;
            // Once the cache is set it wins, so the variable and config are only read until the
            // first answer. Any non-empty value other than "0" turns culling on.
            if (_cullBackFaces == null && env.Length > 0)
                _cullBackFaces = env != "0";
            // If the config cannot be read, culling stays on instead of the getter throwing.
            if (_cullBackFaces == null)
                try { _cullBackFaces = Engine_PeldelixConfig.Bool(Engine_PeldelixConfig.Read(out _), "cull_back_faces", true); }
                catch (System.Exception) { _cullBackFaces = true; }
            return _cullBackFaces.Value;
        }
    }

    public const string TreeCanopyPath =
        "res://src/Engine/material/families/tree_canopy.gdshader";

    /// <summary>
    /// Only TreeCanopy has its own shader. Every other family, including TreeTrunk and Grass from
    /// Resolve, gets StandardPath.
    /// </summary>
    public static string PathFor(ShaderFamily family) => family switch
    {
        ShaderFamily.TreeCanopy => TreeCanopyPath,
        _ => StandardPath,
    };

    /// <summary>
    /// A null info, a null MeshKind and any kind other than 1 or 4 all give Standard.
    /// </summary>
    public static ShaderFamily Resolve(MdlInfo? info) => info?.MeshKind switch
    {
        1 => ShaderFamily.TreeTrunk,
        4 => ShaderFamily.Grass,
        _ => ShaderFamily.Standard,
    };
}

/// <summary>
/// Resource loader for `game://` `.mdl` paths, answering as an
/// <see cref="ArrayMesh"/>. File bytes come from the resolvers wired in at
/// mount time.
/// </summary>
[Tool]
public partial class Engine_BnkMeshLoader : ResourceFormatLoader
{
    public const string PathPrefix = "game://";

    private static System.Func<string, byte[]>? _resolver;
    private static System.Func<string, int, byte[]>? _headResolver;
    private static System.Func<string, bool>? _exists;
    private const int EmptyMeshReportCap = 12;

    private static int _emptyStubs;
    private static int _emptyUndecodable;

    // Counts of empty meshes; both reset together.
    public static int EmptyStubs => _emptyStubs;
    public static int EmptyUndecodable => _emptyUndecodable;

    /// <summary>
    /// Each counter is zeroed atomically on its own, and an increment may land between the two
    /// exchanges.
    /// </summary>
    public static void ResetEmptyMeshCounts()
    {
        System.Threading.Interlocked.Exchange(ref _emptyStubs, 0);
        System.Threading.Interlocked.Exchange(ref _emptyUndecodable, 0);
    }

    /// <summary>
    /// headResolver defaults to null, so a call passing only resolver also clears any head resolver
    /// set earlier.
    /// </summary>
    public static void SetResolver(
        System.Func<string, byte[]>? resolver,
        System.Func<string, int, byte[]>? headResolver = null)
    {
        _resolver = resolver;
        _headResolver = headResolver;
    }
    public static System.Func<string, byte[]>? Resolver => _resolver;
    public static System.Func<string, int, byte[]>? HeadResolver => _headResolver;

    /// <summary>
    /// Existence probe for virtual paths; without one, nothing exists.
    /// </summary>
    public static void SetExistsProbe(System.Func<string, bool>? probe) => _exists = probe;
    public static bool FileExists(string virtualPath) => _exists?.Invoke(virtualPath) ?? false;
    public static byte[]? ReadBytes(string virtualPath) => _resolver?.Invoke(virtualPath);
    /// <summary>
    /// Without a head resolver this returns the whole file, so callers cannot assume the array is
    /// count bytes long. It is null when neither resolver is set.
    /// </summary>
    public static byte[]? ReadHead(string virtualPath, int count) =>
        _headResolver != null ? _headResolver(virtualPath, count) : _resolver?.Invoke(virtualPath);

    /// <summary>
    /// Reads the first 92 bytes of a file (the whole file when no head resolver
    /// is set).
    /// </summary>
    public static byte[]? ReadTextureHeader(string virtualPath) => ReadHead(virtualPath, 92);

    public static bool Recognises(string path) =>
        path.StartsWith(PathPrefix, System.StringComparison.OrdinalIgnoreCase) &&
        path.EndsWith(".mdl", System.StringComparison.OrdinalIgnoreCase);

    // Path and existence questions go through Recognises.
    public override string[] _GetRecognizedExtensions() => new string[] { "mdl" };
    public override bool _RecognizePath(string path, StringName type) => Recognises(path);
    public override bool _Exists(string path) => Recognises(path);
    public override bool _HandlesType(StringName type)
    {
        string t = type.ToString();
        return t == "Mesh" || t == "ArrayMesh" || t == "Resource";
    }
    public override string _GetResourceType(string path) => Recognises(path) ? "ArrayMesh" : string.Empty;
}
