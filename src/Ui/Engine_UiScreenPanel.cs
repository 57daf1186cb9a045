using System;

namespace Peldelix.Ui;

public static class Engine_UiScreenPanel
{
    /// Descend the panel tree along a path of child names, the first segment
    /// matching a top-level element (AstDocument.SpawnSingle: a missing
    /// binding is logged, the screen still shows, every later stage expands
    /// to nothing). Key bindings pair panels to fields by name through walks
    /// exactly like this.
    public static UiNode? Resolve(Engine_UiScreen screen, string path)
    {
        // Dots separate child names, for example "Form.Body.Title".
        string[] segments = path.Split('.');
        if (segments.Length == 0) return null;
        UiNode? node = null;
        // The first top-level node whose name matches exactly wins.
        foreach (UiNode top in screen.Nodes)
            if (string.Equals(top.Name, segments[0], StringComparison.Ordinal))
            {
                node = top;
                break;
            }
        // Stops at the first missing child, so any unmatched segment makes the whole result null.
        for (int i = 1; node != null && i < segments.Length; i++)
            node = Engine_UiStatedPanel.Child(node, segments[i]);
        return node;
    }

    /// One text field a panel layout pairs a panel with: the dotted path a
    /// Resolve walks, whether the panel is a multiline box, and the master
    /// its alternate state reads from (hospital-files: PatientImage.Text and
    /// Wizard.Text — the operator's raw input, whatever the active file says).
    public readonly record struct Field(string Path, bool Multiline = false,
        bool Alternate = false);
}
