using System;
using Godot;
using Godot.Collections;

namespace Peldelix.Level;

[Tool]
public partial class Engine_BnkTerrainMaterialLoader : ResourceFormatLoader
{
    public const string PathPrefix = "game://";
    public const string PathSuffix = ".mat";

    private static Func<string, byte[]> _resolver;
    /// <summary>
    /// Optional; while unset, TryBuild receives a null FindByName.
    /// </summary>
    private static Func<string, string> _findByName;

    public static void SetResolver(Func<string, byte[]> resolver)
    {
        _resolver = resolver;
    }

    public static void SetNameLookup(Func<string, string> lookup)
    {
        _findByName = lookup;
    }

    public static bool Recognises(string path)
    {
        // Requires the full ".ehf.mat" ending, so other ".mat" paths go unclaimed.
        return path.StartsWith(PathPrefix, StringComparison.OrdinalIgnoreCase)
            && path.EndsWith(".ehf" + PathSuffix, StringComparison.OrdinalIgnoreCase);
    }

    public override string[] _GetRecognizedExtensions()
    {
        // Godot's extension is only the part after the last dot, so "mat" is declared here and
        // Recognises narrows it.
        return new[] { "mat" };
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
        return typeName == "ShaderMaterial" || typeName == "Material" || typeName == "Resource";
    }

    public override string _GetResourceType(string path)
    {
        return Recognises(path) ? "ShaderMaterial" : string.Empty;
    }

    public override Variant _Load(string path, string originalPath, bool useSubThreads, int cacheMode)
    {
        if (!Recognises(path))
        {
            return (int)Error.FileUnrecognized;
        }

        // The virtual path of the EHF the '.mat' belongs to.
        var ehfVirtualPath = path[PathPrefix.Length..^PathSuffix.Length];
        var bytes = _resolver?.Invoke(ehfVirtualPath);
        if (bytes == null)
        {
            return (int)Error.FileNotFound;
        }
        if (_resolver == null)
        {
            return (int)Error.Unconfigured;
        }

        // Adapts the static resolver to the delegate type TryBuild expects; the lambda reads the
        // field only when called.
        var read = new Engine_TerrainSplatMaterial.ReadAsset(
            p => _resolver.Invoke(p));
        Engine_TerrainSplatMaterial.FindByName findByName = null;
        if (_findByName != null)
        {
            // Wrapped only when a lookup exists, so TryBuild can tell an absent lookup by the
            // null.
            findByName = n => _findByName.Invoke(n);
        }
        if (!Engine_TerrainSplatMaterial.TryBuild(bytes, read, findByName, out var material, out var failure))
        {
            GD.Print($"[bnk] {path}: no terrain splat ({failure})");
            return (int)Error.FileCorrupt;
        }

        // The name comes from the EHF leaf, for example "a.ehf", while ResourcePath below keeps
        // the full ".mat" path.
        var leaf = ehfVirtualPath[(ehfVirtualPath.LastIndexOf('/') + 1)..];
        material.ResourceName = leaf;
        material.ResourcePath = path;
        return material;
    }
}
