/*
 * Builds a dev-menu tab that lists console variables from two registries in one filterable table
 * and lets the user edit one of them. Refresh reads engine cvars from HostBridge by index and
 * godot cvars from Engine_PeldelixConfig, drops rows whose name and category both miss the filter
 * text, and hands every remaining row to the table. Picking a row stores its name and fills the
 * edit bar. Set or Enter sends the typed text to both registries and then refreshes, so the stored
 * value shows at once.
 */
using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Core;
using Peldelix.Host;
using Peldelix.Launcher.Core;

namespace Peldelix.Game;

/// <summary>
/// The console's variables. Two worlds, one table: godot cvars come from the
/// game config, engine cvars live behind HostBridge. They look and edit the
/// same way.
/// </summary>
public partial class GameDevTabCvars : GameDevTab
{
    public override string Title => "CVars";
    public override double RefreshSeconds => 1.0;

    /// <summary>
    /// Indexed by the engine's numeric type code; a code past the end of the array is shown as its
    /// raw number instead.
    /// </summary>
    private static readonly string[] Types =
        { "bool", "int32", "int64", "uint32", "uint64", "double", "string", "command" };
    private static readonly string[] Lifecycles =
        { "init-only", "hot-reload", "requires-restart" };

    private readonly LineEdit _filter = new()
    {
        PlaceholderText = "filter by name or category…", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
    };
    /// <summary>
    /// The Picked handler reads cells by position (0 name, 1 value, 4 type, 5 lifecycle), so
    /// reordering these columns means changing those indexes too.
    /// </summary>
    private readonly GameDevTable _table = new(
        new[] { "cvar", "value", "default", "category", "type", "lifecycle", "modified" });
    private readonly Label _picked = new() { Text = "pick a cvar to edit it" };
    private readonly LineEdit _value = new() { CustomMinimumSize = new Vector2(260, 0) };
    private readonly Button _set = new() { Text = "Set" };
    private readonly Label _result = new();
    /// <summary>
    /// Empty until a row is picked, and Apply returns without doing anything while it stays empty.
    /// </summary>
    private string _name = string.Empty;

    public GameDevTabCvars()
    {
        AddChild(_filter);
        AddChild(_table);
        var bar = new HBoxContainer();
        bar.AddChild(_picked);
        bar.AddChild(_value);
        bar.AddChild(_set);
        bar.AddChild(_result);
        AddChild(bar);

        _table.Picked += row =>
        {
            _name = row[0];
            _picked.Text = _name + " =";
            _value.Text = row[1];
            // Shows lifecycle before type, for example "hot-reload, int32".
            _result.Text = row[5] + ", " + row[4];
        };
        _set.Pressed += Apply;
        _value.TextSubmitted += _ => Apply();
    }

    private void Apply()
    {
        if (_name.Length == 0)
        {
            return;
        }
        // Both registries are offered the value; whichever one knows the name takes it.
        bool accepted = HostBridge.SetCvar(_name, _value.Text);
        // Uses |= rather than || so the godot registry is still offered the value when the engine
        // registry has already accepted it.
        accepted |= Engine_PeldelixConfig.TrySetGodotCvar(_name, _value.Text);

        _result.Text = accepted ? "accepted" : "REFUSED by the registry";
        GD.Print($"[dev-menu] cvar {_name} = '{_value.Text}' — {(accepted ? "accepted" : "refused")}");
        Refresh();
    }

    public override void Refresh()
    {
        string filter = _filter.Text;
        var rows = new List<string[]>();

        int engine = HostBridge.GetCvarCount();
        for (int i = 0; i < engine; i++)
        {
            HostBridge.CvarInfo? c = HostBridge.GetCvar(i);
            // A null info is skipped. The filter is a case-insensitive substring match on name or
            // category, so "net" keeps a cvar named "net_rate" and any cvar whose category
            // contains "net".
            if (c is not { } info || (filter.Length > 0
                && !info.Name.Contains(filter, StringComparison.OrdinalIgnoreCase)
                && !info.Category.Contains(filter, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }
            rows.Add(new[]
            {
                info.Name, info.Value, info.Default, info.Category,
                info.Type < Types.Length ? Types[info.Type] : info.Type.ToString(),
                info.Lifecycle < Lifecycles.Length ? Lifecycles[info.Lifecycle] : info.Lifecycle.ToString(),
                info.Modified ? "yes" : string.Empty,
            });
        }

        foreach ((RuntimeCVarDefinition def, string value, bool dirty) in Engine_PeldelixConfig.GetGodotCvars())
        {
            if (filter.Length > 0
                && !def.Name.Contains(filter, StringComparison.OrdinalIgnoreCase)
                && !def.Category.Contains(filter, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            // Godot cvar types are mapped onto the engine's type names so both kinds read alike;
            // any other type shows as string.
            string type = def.Type switch
            {
                RuntimeCVarType.Bool => "bool",
                RuntimeCVarType.Int => "int32",
                RuntimeCVarType.Double => "double",
                _ => "string",
            };
            // The lifecycle column is always "hot-reload" for godot cvars, because no lifecycle is
            // read for them.
            rows.Add(new[]
            {
                def.Name, value, def.DefaultValue, def.Category, type,
                "hot-reload", dirty ? "yes" : string.Empty,
            });
        }

        // Engine rows come first, then godot rows, each in the order its registry returned them.
        _table.Show(rows);
    }
}
