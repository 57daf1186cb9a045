using Godot;
using Peldelix.Entities;
using Peldelix.Hero;

namespace Peldelix.Assets;

/// <summary>
/// Makes the catalogued entities loadable as "game://...entity" resources. A path under the hero
/// folder, e.g. "game://hero/&lt;name&gt;.entity", is built by <see cref="Engine_HeroCatalog"/>; any
/// other, e.g. "game://entities/Old Chest [00ABCDEF].entity", by <see cref="Engine_EntityIndex"/>.
/// Both give an <see cref="Engine_EntityResource"/>, the entity's models as one mesh.
/// </summary>
[Tool]
public partial class Engine_BnkEntityLoader : ResourceFormatLoader
{
    public const string PathPrefix = "game://";

    public static bool Recognises(string path) =>
        path.StartsWith(PathPrefix, System.StringComparison.OrdinalIgnoreCase) &&
        path.EndsWith(Engine_EntityIndex.Extension, System.StringComparison.OrdinalIgnoreCase);

    public override string[] _GetRecognizedExtensions() => new[] { Engine_EntityIndex.Extension.TrimStart('.') };

    public override bool _RecognizePath(string path, StringName type) => Recognises(path);

    /// <summary>
    /// True for any recognised path; an entity no catalog holds shows up as FileNotFound at load
    /// time.
    /// </summary>
    public override bool _Exists(string path) => Recognises(path);

    public override bool _HandlesType(StringName type)
    {
        string t = type.ToString();
        return t == "Engine_EntityResource" || t == "Mesh" || t == "ArrayMesh" || t == "Resource";
    }

    public override string _GetResourceType(string path) => Recognises(path) ? "ArrayMesh" : string.Empty;

    public override Variant _Load(string path, string originalPath, bool useSubThreads, int cacheMode)
    {
        if (!Recognises(path))
            return (int)Error.FileUnrecognized;

        string virtualPath = path.Substring(PathPrefix.Length);
        Engine_EntityResource? resource = virtualPath.StartsWith(Engine_HeroCatalog.Folder + "/", System.StringComparison.OrdinalIgnoreCase)
            ? Engine_HeroCatalog.BuildResource(virtualPath)
            : Engine_EntityIndex.BuildResource(virtualPath);
        if (resource == null)
        {
            GD.PushWarning($"[bnk] entity not found: {path}");
            return (int)Error.FileNotFound;
        }

        resource.ResourceName = resource.EntityName;
        resource.ResourcePath = path;
        return resource;
    }
}
