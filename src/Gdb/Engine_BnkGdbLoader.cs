using System;
using System.IO;
using Godot;

namespace Peldelix.Gdb
{
/// <summary>
/// The Godot resource-format loader for mounted GDB databases.
///
/// Handles the <c>game://</c> scheme, so a path such as
/// <c>game://data/battledatabase/commondatabase/commonbattledatabase.gdb</c> is
/// opened like any other Godot resource.
///
/// All format logic lives in <see cref="GdbDatabase"/>. This class only
/// connects it to Godot.
/// </summary>
[Godot.Tool]
public partial class Engine_BnkGdbLoader : Godot.ResourceFormatLoader
{
    public const string PathPrefix = "game://";

    private static Func<string, byte[]>? _resolver;

    /// <summary>
    /// Install the virtual-game resolver that answers Godot's <c>game://</c>
    /// path scheme. Passing <c>null</c> removes it.
    /// </summary>
    public static void SetResolver(Func<string, byte[]>? resolver)
    {
        _resolver = resolver;
    }

    /// <summary>Raw bytes for a virtual path as mounted at runtime.</summary>
    public static byte[]? ReadBytes(string virtualPath)
    {
        return _resolver?.Invoke(virtualPath);
    }

    /// <summary>
    /// True when <paramref name="path"/> names a database we understand.
    /// </summary>
    public static bool Recognises(string path)
    {
        if (string.IsNullOrEmpty(path)) return false;
        bool scheme = path.StartsWith(PathPrefix, StringComparison.OrdinalIgnoreCase);
        bool res = path.StartsWith("res://", StringComparison.OrdinalIgnoreCase);
        if (!scheme && !res) return false;
        return path.EndsWith(".gdb", StringComparison.OrdinalIgnoreCase)
            || path.EndsWith(".gdb.tu", StringComparison.OrdinalIgnoreCase)
            || path.EndsWith(".tu", StringComparison.OrdinalIgnoreCase);
    }

    public override string[] _GetRecognizedExtensions()
    {
        return new[] { "gdb", "tu" };
    }

    public override bool _RecognizePath(string path, StringName type)
    {
        return Recognises(path);
    }

    public override bool _Exists(string path)
    {
        if (!Recognises(path)) return false;

        // res:// databases are plain project files and must exist on disk.
        // game:// paths are answered by the resolver at load time.
        return !path.StartsWith("res://", StringComparison.OrdinalIgnoreCase)
            || Godot.FileAccess.FileExists(path);
    }

    public override bool _HandlesType(StringName type)
    {
        // Claim the database type name and the base Resource type.
        var name = type.ToString();
        // Claiming Resource as well lets loads made with a generic Resource type hint reach this
        // loader.
        return name == "GdbDatabase" || name == "Resource";
    }

    public override string _GetResourceType(string path)
    {
        if (!Recognises(path)) return string.Empty;
        return "GdbDatabase";
    }

    public override Variant _Load(string path, string originalPath, bool useSubThreads, int cacheMode)
    {
        if (!Recognises(path)) return Variant.CreateFrom((int)Error.FileUnrecognized);

        byte[]? data;
        string innerPath;

        if (path.StartsWith(PathPrefix, StringComparison.OrdinalIgnoreCase))
        {
            innerPath = path.Substring(PathPrefix.Length);
            data = _resolver?.Invoke(innerPath);
        }
        else
        {
            // res:// project files read through the engine's file access.
            innerPath = path;
            try { data = Godot.FileAccess.FileExists(path) ? Godot.FileAccess.GetFileAsBytes(path) : null; }
            catch (Exception ex)
            {
                GD.PushWarning($"[gdb_loader] Failed to read {path}: {ex.Message}");
                return Variant.CreateFrom((int)Error.FileCantOpen);
            }
        }

        if (data == null)
        {
            GD.PushWarning($"[bnk] database not found: {path}");
            return Variant.CreateFrom((int)Error.FileNotFound);
        }

        // A parse failure is logged with its reason and returned as FileCorrupt, which keeps it
        // apart from a missing file.
        var db = GdbDatabase.TryCreate(data, innerPath, out string reason);
        if (db == null)
        {
            GD.Print($"[bnk] {path}: {reason}");
            return Variant.CreateFrom((int)Error.FileCorrupt);
        }

        // The name is the last path segment, e.g. "data/a/common.gdb" gives "common.gdb". With no
        // '/', LastIndexOf gives -1 and the whole path is used.
        db.ResourceName = innerPath.Substring(innerPath.LastIndexOf('/') + 1);
        db.ResourcePath = path;
        return db;
    }
}
}
