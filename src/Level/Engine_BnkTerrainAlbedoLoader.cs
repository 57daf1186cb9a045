using System;
using Godot;
using Godot.Collections;

namespace Peldelix.Level;

[Tool]
public partial class Engine_BnkTerrainAlbedoLoader : ResourceFormatLoader
{
    public const string PathPrefix = "game://";

    /// <summary>
    /// Static, so all loader instances share it; it takes a virtual path with the prefix removed
    /// and returns null when nothing is found.
    /// </summary>
    private static Func<string, byte[]> _resolver;
    /// <summary>
    /// Maps an EHF virtual path to its paired heightfield's virtual path; an unset lookup or a null
    /// result falls back to the EHF's own size.
    /// </summary>
    private static Func<string, string> _heightfieldForEhf;

    public static void SetResolver(Func<string, byte[]> resolver)
    {
        _resolver = resolver;
    }

    public static void SetHeightfieldLookup(Func<string, string> lookup)
    {
        _heightfieldForEhf = lookup;
    }

    public static bool Recognises(string path)
    {
        return path.StartsWith(PathPrefix, StringComparison.OrdinalIgnoreCase)
            && path.EndsWith(".ehf", StringComparison.OrdinalIgnoreCase);
    }

    public override string[] _GetRecognizedExtensions()
    {
        return new[] { "ehf" };
    }

    public override bool _RecognizePath(string path, StringName type)
    {
        return Recognises(path);
    }

    public override bool _Exists(string path)
    {
        // Only checks that a resolver is configured, not that this path resolves to bytes.
        return Recognises(path) && _resolver != null;
    }

    public override bool _HandlesType(StringName type)
    {
        var typeName = type.ToString();
        return typeName == "Texture2D" || typeName == "ImageTexture" || typeName == "Resource";
    }

    public override string _GetResourceType(string path)
    {
        return Recognises(path) ? "ImageTexture" : string.Empty;
    }

    public override Variant _Load(string path, string originalPath, bool useSubThreads, int cacheMode)
    {
        if (!Recognises(path))
        {
            // An int Error returned in the Variant is how _Load reports failure to Godot.
            return (int)Error.FileUnrecognized;
        }

        var virtualPath = path[PathPrefix.Length..];
        var bytes = _resolver?.Invoke(virtualPath);
        if (bytes == null)
        {
            return (int)Error.FileNotFound;
        }

        // The grid size comes from the paired .ghf; the EHF's own size is the fallback.
        var heightfieldPath = _heightfieldForEhf?.Invoke(virtualPath);
        var gridWidth = 0;
        var gridHeight = 0;
        if (heightfieldPath != null)
        {
            var heightfieldBytes = _resolver?.Invoke(heightfieldPath);
            if (heightfieldBytes != null
                && Engine_GhfTerrain.TryDecode(heightfieldBytes, out var paired, out _))
            {
                gridWidth = paired.Width;
                gridHeight = paired.Height;
            }
        }
        // A zero in either dimension, whether from no pairing, a failed decode or a decoded zero
        // size, triggers the fallback.
        if (gridWidth == 0 || gridHeight == 0)
        {
            // TryReadSize overwrites both values, so any partial result from the pair is
            // discarded.
            if (!Engine_EhfHeights.TryReadSize(bytes, out gridWidth, out gridHeight))
            {
                return (int)Error.FileCorrupt;
            }
        }

        if (!Engine_EhfAlbedo.TryBuild(bytes, gridWidth, gridHeight, out var albedo, out var failure))
        {
            GD.Print($"[bnk] {path}: no terrain albedo ({failure})");
            return (int)Error.FileCorrupt;
        }

        // Rgba8 at four bytes per pixel, without mipmaps.
        var image = Image.CreateFromData(
            albedo.Width, albedo.Height, false, Image.Format.Rgba8, albedo.Rgba);
        if (image.IsEmpty())
        {
            return (int)Error.FileCorrupt;
        }

        var texture = ImageTexture.CreateFromImage(image);
        // With "t/a.ehf" the name is "a.ehf"; with no '/', LastIndexOf gives -1, so the whole path
        // is kept.
        texture.ResourceName = virtualPath[(virtualPath.LastIndexOf('/') + 1)..];
        texture.ResourcePath = path;
        return texture;
    }
}
