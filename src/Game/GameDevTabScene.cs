using System;
using System.Collections.Generic;
using Godot;

namespace Peldelix.Game;

/// <summary>
/// The Godot SceneTree under the running game, with each node's properties, and a
/// few actions like flipping a visibility bool.
///
/// Children of a node we've never opened are fetched on expand (lazy, one level at a
/// time) — a deep HUD walked eagerly is hundreds of nodes per refresh.
/// </summary>
public partial class GameDevTabScene : GameDevTab
{
    /// <summary>
    /// Counts matches, not nodes visited; once it is reached the search stops and the summary shows
    /// e.g. "300+".
    /// </summary>
    const int SearchLimit = 300;           // stop building a stupendous tree
    const string Placeholder = "…";

    public override string Title => "Scene";

    readonly Tree _tree = new()
    {
        HideRoot = false,
        SizeFlagsVertical = Control.SizeFlags.ExpandFill,
        SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
    };

    readonly LineEdit _search = new()
    {
        PlaceholderText = "find node by name…",
        SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
    };

    readonly Label _path = new() { AutowrapMode = TextServer.AutowrapMode.WordSmart };
    readonly CheckBox _visible = new() { Text = "visible", Disabled = true };
    readonly GameDevTable _properties = new(["property", "value"]);

    // Tree item → the node it shows. GodotObject ids rather than references: ids of
    // freed nodes only come back null from InstanceFromId, references come back
    // valid-but-freed and read as errors.
    readonly Dictionary<TreeItem, ulong> _nodeOf = new();
    ulong _selected;       // id of the inspected node; freed ⇒ InstanceFromId is null

    public GameDevTabScene()
    {
        var split = new HSplitContainer { SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        AddChild(split);

        var left = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        var bar = new HBoxContainer();
        bar.AddChild(_search);
        var reload = new Button { Text = "Reload" };
        reload.Pressed += Rebuild;
        bar.AddChild(reload);
        left.AddChild(bar);
        left.AddChild(_tree);
        split.AddChild(left);

        // Two columns: the property name at a fixed width, the value takes the rest.
        _properties.SetColumnExpand(0, expand: false);
        _properties.SetColumnCustomMinimumWidth(0, 200);
        _properties.SetColumnExpand(1, expand: true);

        var right = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        right.AddChild(_path);
        right.AddChild(_visible);
        right.AddChild(_properties);
        split.AddChild(right);

        _tree.ItemCollapsed += item =>
        {
            // Fills are deferred: removing and re-adding children inside the signal
            // is illegal while Tree mutations are locked.
            if (!item.Collapsed) Callable.From(() => Populate(item)).CallDeferred();
        };
        _tree.ItemSelected += () =>
        {
            if (_tree.GetSelected() is { } it && _nodeOf.TryGetValue(it, out var id))
            {
                _selected = id;
                Inspect();
            }
        };
        _search.TextSubmitted += _ => Search();
        // Only CanvasItem and Node3D have Visible; Inspect keeps the box disabled for any other
        // node.
        _visible.Toggled += on =>
        {
            if (GodotObject.InstanceFromId(_selected) is CanvasItem ci) ci.Visible = on;
            else if (GodotObject.InstanceFromId(_selected) is Node3D n3) n3.Visible = on;
        };
    }

    public override void _Ready() => Rebuild();

    /// <summary>
    /// Clearing the tree frees every TreeItem, so the item-to-id map is cleared with it. Only the
    /// root is expanded and filled here; deeper levels wait for an expand.
    /// </summary>
    void Rebuild()
    {
        _tree.Clear();
        _nodeOf.Clear();
        var root = GetTree().Root;
        var top = Add(null, root);
        top.Collapsed = false;
        Populate(top);
    }

    /// <summary>
    /// Records the node's id for selection and expansion. A node with no children gets no
    /// placeholder, so it shows no expand arrow.
    /// </summary>
    TreeItem Add(TreeItem? parent, Node node)
    {
        var item = _tree.CreateItem(parent);
        item.SetText(0, $"{node.Name}  ({node.GetClass()})");
        _nodeOf[item] = node.GetInstanceId();
        if (node.GetChildCount() > 0)
        {
            // Placeholder child: enough to give the expand arrow. The real children
            // arrive on first expand.
            _tree.CreateItem(item).SetText(0, Placeholder);
            item.Collapsed = true;
        }
        return item;
    }

    /// <summary>
    /// Runs on every expand, so it only acts while the first child is still the placeholder;
    /// expanding again adds nothing twice. If the node was freed, the placeholder stays.
    /// </summary>
    void Populate(TreeItem item)
    {
        var child = item.GetFirstChild();
        if (child is null || child.GetText(0) != Placeholder) return;          // already filled
        if (!_nodeOf.TryGetValue(item, out var id)
            || GodotObject.InstanceFromId(id) is not Node node) return;
        child.Free();
        foreach (var c in node.GetChildren()) Add(item, c);
    }

    /// <summary>
    /// Breadth-first from the root, so shallower matches come first. An empty query restores the
    /// normal lazy tree.
    /// </summary>
    void Search()
    {
        var query = _search.Text;
        if (query.Length == 0) { Rebuild(); return; }
        _tree.Clear();
        _nodeOf.Clear();
        // This summary item has no entry in the map, so selecting it inspects nothing.
        var top = _tree.CreateItem(null);
        top.SetText(0, $"nodes named like '{query}'");
        var queue = new Queue<Node>();
        queue.Enqueue(GetTree().Root);
        int hits = 0;
        while (queue.Count > 0 && hits < SearchLimit)
        {
            var n = queue.Dequeue();
            if (n.Name.ToString().Contains(query, StringComparison.OrdinalIgnoreCase))
            {
                var item = Add(top, n);
                // Results sit flat under one item, so the full path replaces the bare name; they
                // still expand lazily through their placeholder.
                item.SetText(0, $"{n.GetPath()}  ({n.GetClass()})");
                hits++;
            }
            foreach (var c in n.GetChildren()) queue.Enqueue(c);
        }
        top.SetText(0, $"{hits}{(hits >= SearchLimit ? "+" : "")} node(s) named like '{query}'");
    }

    public override void Refresh()
    {
        // Values change on their own (a label's text, a counter's count) even when
        // the selection doesn't; the tree itself is only rebuilt on Reload.
        Inspect();
    }

    /// <summary>
    /// A zero id means nothing has been picked yet; a nonzero id with no instance means the node
    /// has been freed since.
    /// </summary>
    void Inspect()
    {
        if (GodotObject.InstanceFromId(_selected) is not Node node)
        {
            _path.Text = _selected == 0 ? "pick a node" : "(freed)";
            _properties.Show([]);
            _visible.Disabled = true;
            return;
        }
        _path.Text = node.GetPath();
        bool? visible = node switch
        {
            CanvasItem ci => ci.Visible,
            Node3D n3 => n3.Visible,
            _ => null,
        };
        _visible.Disabled = visible is null;
        // Without the NoSignal form, showing the current state would fire Toggled and write it
        // back to the node.
        _visible.SetPressedNoSignal(visible ?? false);

        var rows = new List<string[]>();
        foreach (var p in node.GetPropertyList())
        {
            // Usage bit 4 = PROPERTY_USAGE_EDITOR: only what an inspector would show.
            if ((p["usage"].AsInt64() & 4) == 0) continue;
            string name = (string)p["name"];
            string value = node.Get(name).ToString();
            // Long values are cut to 160 characters plus an ellipsis.
            rows.Add([name, value.Length > 160 ? value[..160] + "…" : value]);
        }
        _properties.Show(rows);
    }
}
