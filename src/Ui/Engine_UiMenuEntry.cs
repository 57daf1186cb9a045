/*
 * Describes one menu row: its text, icon, command, condition, rating, flags and nested children.
 * SpawnEventType keeps a nonzero EventType; when EventType is 0, it gives 301 for entries with
 * children or a source, and 0 otherwise.
 */
using System.Collections.Generic;

namespace Peldelix.Ui;

public sealed class Engine_UiMenuEntry
{
    public string Name = string.Empty;
    public string Tag = string.Empty;
    public string Icon = string.Empty;
    public string Command;
    public string When = string.Empty;
    public int Rating = 11;
    public string Source = string.Empty;
    public string Opens;
    public bool HostOnly;
    public bool Counted = true;
    public bool Drop;
    public int EventType;
    public bool FromMod;
    public bool SourceFromMod;
    public List<Engine_UiMenuEntry> Children = new();

    public int SpawnEventType => EventType is 0
        ? (Children.Count > 0 || Source.Length > 0 ? 301 : 0)
        : EventType;
}
