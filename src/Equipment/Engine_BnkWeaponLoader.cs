using System;
using Godot;

namespace Peldelix.Equipment;

/// <summary>
/// Supplies a <c>.weapon</c> scene for every weapon found in the game's own databases.
/// </summary>
[Tool]
public partial class Engine_BnkWeaponLoader : ResourceFormatLoader
{
    /// <summary>Prefix that marks a path as one of these synthetic resources.</summary>
    public const string PathPrefix = "game://";

    /// <summary>True when <paramref name="path"/> declares it is a weapon resource.</summary>
    public static bool Recognises(string path)
    {
        return path.StartsWith(PathPrefix, StringComparison.OrdinalIgnoreCase)
            && path.EndsWith(Engine_WeaponIndex.Extension, StringComparison.OrdinalIgnoreCase);
    }

    public override string[] _GetRecognizedExtensions()
    {
        return new[] { "weapon" };
    }

    public override bool _RecognizePath(string path, StringName type)
    {
        return Recognises(path);
    }

    public override bool _Exists(string path)
    {
        // Existence is judged from the path shape alone, so a recognised path with no indexed
        // weapon still reports true, and _Load then answers FileNotFound.
        return Recognises(path);
    }

    public override bool _HandlesType(StringName type)
    {
        string name = type.ToString();
        // Only requests for PackedScene or plain Resource are taken on.
        return name == nameof(PackedScene) || name == nameof(Resource);
    }

    public override string _GetResourceType(string path)
    {
        if (!Recognises(path))
        {
            return string.Empty;
        }

        return nameof(PackedScene);
    }

    public override Variant _Load(string path, string originalPath, bool useSubThreads, int cacheMode)
    {
        if (!Recognises(path))
        {
            return Variant.CreateFrom((int)Error.FileUnrecognized);
        }

        // The index matches only the last path segment, so the family folder in the path plays no
        // part in the lookup.
        if (!Engine_WeaponIndex.TryGet(path[PathPrefix.Length..], out WeaponEntry entry))
        {
            GD.PushWarning("[weapons] not found: " + path);
            return Variant.CreateFrom((int)Error.FileNotFound);
        }

        PackedScene scene = Engine_EquipmentScene.ForWeapon(entry);
        if (scene == null)
        {
            return Variant.CreateFrom((int)Error.FileCorrupt);
        }

        // The scene carries the full requested path, prefix included.
        scene.ResourcePath = path;
        return scene;
    }
}
