using System;
using System.Collections.Generic;
using System.Text;
using Peldelix.Assets;
using Peldelix.Core;

namespace Peldelix.Mods;

/// <summary>
/// The Godot half of the mod system: the GDScript files under each enabled package's godot/
/// folder run as Node children of one root beside a single PeldelixHost, which is also registered
/// as an engine singleton.
/// </summary>
public static class ModGodot
{
    /// <summary>The name of the node the mod scripts live under.</summary>
    public const string RootName = "PeldelixMods";

    /// <summary>The folder inside a package that is read as GDScript.</summary>
    public const string Folder = "godot/";

    /// <summary>The meta key naming the owning mod.</summary>
    public const string ModMeta = "peldelix_mod";

    private static PeldelixHost? _host;

    private static global::Godot.Node? _root;

    /// <summary>
    /// Null once the host has been freed on the Godot side, even before Stop clears the field.
    /// </summary>
    public static PeldelixHost? Host
        => _host is not null && global::Godot.GodotObject.IsInstanceValid(_host) ? _host : null;

    /// <summary>Whether a package path is a GDScript file under the godot/ folder.</summary>
    public static bool IsGodotScriptPath(string path)
    {
        // Matching is case-insensitive, so "GODOT/Menu.GD" counts.
        string p = Normalise(path);
        return p.StartsWith(Folder, StringComparison.OrdinalIgnoreCase)
            && p.EndsWith(".gd", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Starts the scripts when the guest is up and they are not running; stops them otherwise.</summary>
    public static void Pump(global::Godot.Node session, bool guestUp)
    {
        // A running root is left alone, so the scripts start once per guest session rather than
        // every frame.
        if (guestUp)
        {
            if (_root is null)
                Start(session);
        }
        else if (_root is not null)
            Stop();
    }

    public static void Start(global::Godot.Node session)
    {
        // Clears any earlier host and root, so repeated calls never leave two hosts registered.
        Stop();
        (ModLoadOrder order, List<ModInstall> found) = ModSession.Resolve(Engine_GameAssets.ModsRoot);
        _host = new PeldelixHost
        {
            Name = "PeldelixHost",
            EnabledMods = [.. order.Enabled],
        };
        _root = new global::Godot.Node { Name = RootName };
        _host.ScriptsRoot = _root;
        // The host enters the tree and the singleton slot before any script does, so scripts can
        // reach PeldelixHost when they become ready.
        session.AddChild(_host, forceReadableName: false);

        // The slot is cleared first so it holds exactly this host.
        if (global::Godot.Engine.HasSingleton("PeldelixHost"))
            global::Godot.Engine.UnregisterSingleton("PeldelixHost");
        global::Godot.Engine.RegisterSingleton("PeldelixHost", _host);

        int loaded = 0;
        foreach ((string mod, string file, string text) in ReadScripts(found, order))
        {
            global::Godot.Node? node = Instantiate(mod, file, text);
            if (node is not null)
            {
                // The root is not yet in the tree, so these children's ready callbacks wait until
                // the root is added below.
                _root.AddChild(node);
                loaded++;
            }
        }

        // Added last: every script enters the tree in one step, after the host, in the order
        // ReadScripts returned.
        session.AddChild(_root, forceReadableName: false);
        if (loaded > 0)
            global::Godot.GD.Print($"[mods] godot: {loaded} script(s) running under {RootName}");
    }

    public static void Stop()
    {
        // Screens held for this host are released while it is still valid.
        if (_host is not null)
            ModScreen.ReleaseFor(_host);

        // The singleton slot is released before the host is freed.
        if (global::Godot.Engine.HasSingleton("PeldelixHost"))
            global::Godot.Engine.UnregisterSingleton("PeldelixHost");

        if (_root is not null)
        {
            if (global::Godot.GodotObject.IsInstanceValid(_root))
            {
                // Detached at once because QueueFree frees only at the end of the frame; a Start
                // in the same frame then does not meet the old root under the session.
                _root.GetParent()?.RemoveChild(_root);
                _root.QueueFree();
            }
            _root = null;
        }
        if (_host is not null)
        {
            if (global::Godot.GodotObject.IsInstanceValid(_host))
            {
                _host.ScriptsRoot = null; // the root is spent, so a late teardown finds nothing to walk
                _host.GetParent()?.RemoveChild(_host);
                _host.QueueFree();
            }
            _host = null;
        }
    }

    /// <summary>The text of every godot/ script of the enabled mods, scoped to its mod, read from
    /// the last enabled mod to the first.</summary>
    private static List<(string mod, string file, string text)> ReadScripts(
        IReadOnlyList<ModInstall> found, ModLoadOrder order)
    {
        var scripts = new List<(string mod, string file, string text)>();
        var installs = new Dictionary<string, ModInstall>(StringComparer.OrdinalIgnoreCase);
        foreach (ModInstall install in found)
            installs[install.Name] = install;
        // Walks the enabled list backwards, so the last enabled mod's scripts come first under the
        // root. Packages that are not installed or do not open are skipped.
        for (int i = order.Enabled.Count - 1; i >= 0; i--)
        {
            if (!installs.TryGetValue(order.Enabled[i], out ModInstall? install)
                || !F2ModPackage.TryOpen(install.PackagePath, out F2ModPackage? package, out _)
                || package is null)
                continue;
            using (package)
            {
                foreach (F2ModEntry entry in package.Entries)
                {
                    string path = Normalise(entry.Path);
                    // Entries under a files/ root are read as if they sat at the package root.
                    if (path.StartsWith("files/", StringComparison.OrdinalIgnoreCase))
                        path = path["files/".Length..];
                    if (!IsGodotScriptPath(path))
                        continue;
                    // The file is the path after godot/, so "godot/ui/menu.gd" gives "ui/menu.gd";
                    // entry bytes are decoded as UTF-8.
                    scripts.Add((install.Name, path[Folder.Length..],
                        Encoding.UTF8.GetString(package.ReadEntryBytes(entry))));
                }
            }
        }
        return scripts;
    }

    /// <summary>
    /// Compiles one script and instantiates it as a node. A script that does not parse, does not
    /// extend Node or does not instantiate as a Node is skipped with a warning naming its path.
    /// </summary>
    private static global::Godot.Node? Instantiate(string mod, string file, string text)
    {
        // Example: mod foo and file ui/menu.gd give "foo/godot/ui/menu.gd", the name warnings
        // report.
        var route = mod + "/godot/" + file;
        var script = new global::Godot.GDScript
        {
            SourceCode = text,
            ResourceName = route,
        };
        // Compile, then instantiate, so a parse error is reported before New() runs.
        global::Godot.Error error = script.Reload();
        if (error != global::Godot.Error.Ok || !script.CanInstantiate())
        {
            global::Godot.GD.PushWarning($"[mods] godot: {route} does not parse ({error}) and is NOT run");
            return null;
        }
        // A script that parses may still extend a class outside Node; only Node subclasses can sit
        // under the root.
        global::Godot.StringName base_type = script.GetInstanceBaseType();
        if (!global::Godot.ClassDB.IsParentClass(base_type, "Node"))
        {
            global::Godot.GD.PushWarning($"[mods] godot: {route} extends {base_type}, not Node, and is NOT run");
            return null;
        }
        global::Godot.Node? node = script.New().AsGodotObject() as global::Godot.Node;
        if (node is null)
        {
            global::Godot.GD.PushWarning($"[mods] godot: {route} did not instantiate as a Node and is NOT run");
            return null;
        }
        // A path-derived child name, scoped by mod and free of characters Godot reserves in node names.
        node.Name = $"{mod}-{file[..^3]}".Replace('/', '-').Replace('.', '-').Replace(':', '-');
        // The name above turns foo and ui/menu.gd into "foo-ui-menu"; the owning mod and
        // "godot/ui/menu.gd" stay on the node as metadata.
        node.SetMeta(ModMeta, mod);
        node.SetMeta("peldelix_file", Folder + file);
        return node;
    }

    /// <summary>
    /// Backslashes become slashes and leading slashes go, so "\godot\a.gd" reads as "godot/a.gd".
    /// </summary>
    private static string Normalise(string path)
        => path.Replace('\\', '/').TrimStart('/');
}
