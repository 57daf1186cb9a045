using System;
using System.Collections.Generic;
using System.Text;
using Godot;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable2;

/// <summary>
/// Writes each screen template's chrome units out as scenes, one folder per screen.
/// </summary>
public static class Engine_UiComponentLibrary
{
    public const string Root = "user://ui/components";

    /// <summary>
    /// On Android export is never invoked and the result is null.
    /// </summary>
    internal static Result? ExportAtStartup(bool android, Func<Result> export) => android ? null : export();

    /// <summary>
    /// Export is skipped unless the environment variable equals exactly "1".
    /// </summary>
    internal static bool ShouldSkipStartupExport(bool skipPlatform) =>
        skipPlatform || OS.GetEnvironment("PELDELIX_EXPORT_UI_COMPONENTS") != "1";

    public static Result ExportAll(Func<string, Engine_UiTheme> patternBook)
    {
        int screens = 0;
        int components = 0;
        int failed = 0;
        DirAccess.MakeDirRecursiveAbsolute(Root);
        foreach (var screen in Engine_UiTemplates.Screens)
        {
            // Screens lacking a presentation, chrome units, or a theme are neither exported nor
            // counted.
            if (screen.Presentation.Length == 0 || screen.ChromeUnits.Count == 0)
            {
                continue;
            }
            var theme = patternBook(screen.Presentation);
            if (theme is null)
            {
                continue;
            }
            screens++;
            var folder = Root + "/" + screen.Name;
            DirAccess.MakeDirRecursiveAbsolute(folder);
            foreach (var unit in Units(screen))
            {
                var (name, variant) = SplitVariant(unit);
                var art = theme.Art(name, variant, false, true);
                if (art is null)
                {
                    failed++;
                    continue;
                }
                var source = theme.ArtSourceNode(name, variant);
                if (source is not null)
                {
                    art.Transform = Engine_UiTheme.CanvasTransform(source);
                }
                // Variant 0 keeps the bare name; "bar#2" is saved as bar_2.tscn.
                art.Name = Sanitise(name) + (variant == 0 ? string.Empty : $"_{variant}");
                if (Save(art, $"{folder}/{art.Name}.tscn"))
                {
                    components++;
                }
                else
                {
                    failed++;
                }
                // The built tree is freed whether or not the save succeeded, since only the packed
                // copy is kept.
                art.Free();
            }
        }
        return new Result(screens, components, failed);
    }

    private static IEnumerable<string> Units(Engine_UiScreenTemplate template)
    {
        foreach (var unit in template.ChromeUnits)
        {
            yield return unit;
        }
        // The backdrop follows the chrome units and is split for a variant the same way.
        if (template.BackdropUnit.Length != 0)
        {
            yield return template.BackdropUnit;
        }
    }

    private static bool Save(Node root, string path)
    {
        // PackedScene.Pack stores only nodes whose Owner is the root, so every descendant is
        // claimed first.
        Own(root, root);
        var scene = new PackedScene();
        if (scene.Pack(root) != Error.Ok)
        {
            GD.PushWarning("[ui-components] could not pack '" + path + "'");
            return false;
        }
        var error = ResourceSaver.Save(scene, path);
        if (error != Error.Ok)
        {
            GD.PushWarning($"[ui-components] could not write '{path}': {error}");
            return false;
        }
        return true;
    }

    private static void Own(Node node, Node root)
    {
        foreach (var child in node.GetChildren())
        {
            child.Owner = root;
            Own(child, root);
        }
    }

    /// <summary>"name#3" is variant 3 of "name"; anything else is variant 0.</summary>
    private static (string Name, int Variant) SplitVariant(string entry)
    {
        int hash = entry.LastIndexOf('#');
        // A '#' at position 0, a non-numeric tail, or a negative number keeps the whole entry as
        // variant 0: "#3" stays "#3" and "a#x" stays "a#x".
        if (hash <= 0 || !int.TryParse(entry[(hash + 1)..], out int variant) || variant < 0)
        {
            return (entry, 0);
        }
        return (entry[..hash], variant);
    }

    private static string Sanitise(string name)
    {
        var builder = new StringBuilder(name.Length);
        foreach (char c in name)
        {
            // Example: "icon bar.tga" becomes "icon_bar_tga"; an empty name becomes "unnamed".
            builder.Append(char.IsLetterOrDigit(c) || c == '_' || c == '-' ? c : '_');
        }
        return builder.Length != 0 ? builder.ToString() : "unnamed";
    }

    public readonly record struct Result(int Screens, int Components, int Failed)
    {
        public override string ToString() =>
            $"{Components} component(s) from {Screens} screen(s)" + (Failed == 0 ? string.Empty : $", {Failed} FAILED");
    }
}
