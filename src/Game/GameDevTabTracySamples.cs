/*
 * Shows Tracy's sampling data for the current capture in one of four views, chosen from a
 * drop-down: a flat table for the whole capture, top-down or bottom-up call trees, or a flame
 * graph. The trees and the flame graph cover the thread and time range from the scope bar. Refresh
 * runs each second and on user actions, and rebuilds the visible view only when it is marked stale
 * or new samples arrived in a live capture. The live call trees are rebuilt only on request.
 * Picking a row, tree item or flame block calls ShowCode, which colours each instruction by its
 * share of samples.
 */
using System.Collections.Generic;
using System.Text;
using Godot;
using Peldelix.Host;

namespace Peldelix.Game;

/// <summary>
/// Samples: where the program was when Tracy's sampler looked. The captured samples can be
/// sliced four ways: a flat function table, top-down and bottom-up call trees, and a flame
/// graph. The trees and the flame graph cover the thread and range chosen in the scope bar.
/// Picking a function shows the machine code around its address, with a sample count for
/// each instruction.
/// </summary>
public partial class GameDevTabTracySamples : GameDevTab
{
    /// <summary>
    /// Row limit passed to SampledSymbols, so the functions table holds at most this many
    /// functions.
    /// </summary>
    private const int SymbolCapacity = 500;
    /// <summary>
    /// Instruction limit passed to Disassemble for the code panel.
    /// </summary>
    private const int InstructionCapacity = 4000;
    /// <summary>
    /// Node limit passed to SampleTree, shared by the call trees and the flame graph.
    /// </summary>
    private const int TreeCapacity = 20000;

    public override string Title => "Tracy samples";
    public override double RefreshSeconds => 1.0;

    enum Mode { Functions, TopDown, BottomUp, Flame }

    readonly GameDevTracyScope _scope = new GameDevTracyScope();
    readonly OptionButton _mode = new OptionButton();
    readonly Button _refresh = new Button { Text = "Refresh" };
    readonly Button _reset = new Button { Text = "Zoom out" };
    readonly Label _summary = Readout();
    readonly GameDevTable _table = new GameDevTable(["function", "self", "self %", "total", "total %", "where"], 1);
    readonly Tree _tree = new Tree
    {
        Columns = 5,
        ColumnTitlesVisible = true,
        HideRoot = true,
        SizeFlagsVertical = SizeFlags.ExpandFill,
        SizeFlagsHorizontal = SizeFlags.ExpandFill,
    };
    readonly GameDevTracyFlame _flame = new GameDevTracyFlame();
    readonly ScrollContainer _flameScroll = new ScrollContainer
    {
        SizeFlagsVertical = SizeFlags.ExpandFill,
        HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
    };
    readonly RichTextLabel _code = new RichTextLabel
    {
        BbcodeEnabled = true,
        ScrollActive = true,
        SelectionEnabled = true,
        SizeFlagsVertical = SizeFlags.ExpandFill,
        SizeFlagsHorizontal = SizeFlags.ExpandFill,
    };

    /// <summary>
    /// The labels of the functions table, mapped to their addresses. A name that repeats
    /// gets its address appended: "name" then "name @12F3ABC4ED".
    /// </summary>
    readonly Dictionary<string, ulong> _addresses = new Dictionary<string, ulong>();
    /// <summary>
    /// Copy of the nodes behind the current Tree; each TreeItem stores its index here, which is how
    /// a selection gets back to an address.
    /// </summary>
    readonly List<HostTracy.TreeNode> _treeNodes = new List<HostTracy.TreeNode>();
    /// <summary>
    /// ulong.MaxValue marks that nothing has been shown since the last capture was lost; it forces
    /// a thread reload, and otherwise holds the sample count behind the current view.
    /// </summary>
    ulong _shownSamples = ulong.MaxValue;
    /// <summary>
    /// Set by user actions to force the next Refresh to rebuild even when the sample count has not
    /// changed.
    /// </summary>
    bool _stale = true;

    public GameDevTabTracySamples()
    {
        HBoxContainer modeRow = new HBoxContainer();
        modeRow.AddThemeConstantOverride("separation", 8);
        modeRow.AddChild(new Label { Text = "view" });
        foreach (string name in new[] { "functions", "call tree, top-down", "call tree, bottom-up", "flame graph" })
        {
            _mode.AddItem(name);
        }
        modeRow.AddChild(_mode);
        modeRow.AddChild(_scope);
        modeRow.AddChild(_refresh);
        modeRow.AddChild(_reset);
        AddChild(modeRow);
        AddChild(_summary);
        _tree.SetColumnTitle(0, "function");
        _tree.SetColumnExpand(0, true);
        string[] treeColumns = ["total", "total %", "self", "self %"];
        for (int column = 0; column < treeColumns.Length; column++)
        {
            _tree.SetColumnTitle(column + 1, treeColumns[column]);
            _tree.SetColumnExpand(column + 1, false);
            _tree.SetColumnCustomMinimumWidth(column + 1, 90);
        }
        _flameScroll.AddChild(_flame);

        VSplitContainer split = new VSplitContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
        VBoxContainer panels = new VBoxContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
        panels.AddChild(_table);
        panels.AddChild(_tree);
        panels.AddChild(_flameScroll);
        split.AddChild(panels);
        _code.AddThemeFontOverride("normal_font", new SystemFont { FontNames = ["monospace"] });
        _code.AddThemeFontSizeOverride("normal_font_size", 13);
        _code.CustomMinimumSize = new Vector2(0, 160);
        split.AddChild(_code);
        AddChild(split);

        // ShowMode runs before Refresh so the right panel is visible, and _stale is set because
        // the new panel still holds old or no data.
        _mode.ItemSelected += _ => { _stale = true; ShowMode(); Refresh(); };
        _scope.Changed += () => { _stale = true; Refresh(); };
        _refresh.Pressed += () => { _stale = true; Refresh(); };
        // Only moves the flame graph's focus back out; no data is fetched again.
        _reset.Pressed += _flame.ResetFocus;
        _table.Picked += row =>
        {
            // Looks up the displayed label, including the "@address" form given to repeated names.
            if (_addresses.TryGetValue(row[0], out ulong address))
            {
                ShowCode(address, row[0]);
            }
        };
        _tree.ItemSelected += () =>
        {
            TreeItem selected = _tree.GetSelected();
            if (selected != null)
            {
                // The metadata is the node index written in ShowTree; the range check skips any
                // index outside the current node list.
                int number = (int)selected.GetMetadata(0);
                if (number >= 0 && number < _treeNodes.Count)
                {
                    ShowCode(_treeNodes[number].Address, _treeNodes[number].Name);
                }
            }
        };
        _flame.Picked += ShowCode;
        ShowMode();
    }

    /// <summary>
    /// The cast relies on the drop-down items being added in the same order as the Mode values.
    /// </summary>
    Mode Current => (Mode)_mode.Selected;

    void ShowMode()
    {
        _table.Visible = Current == Mode.Functions;
        _tree.Visible = Current == Mode.TopDown || Current == Mode.BottomUp;
        _flameScroll.Visible = Current == Mode.Flame;
        _reset.Visible = Current == Mode.Flame;
        // The functions table always covers the whole capture, so the scope bar has no effect
        // there and is hidden.
        _scope.Visible = Current != Mode.Functions;
    }

    public override void Refresh()
    {
        HostTracy.Status status = HostTracy.GetStatus();
        // With no capture, every panel is emptied and both markers are reset, so the next capture
        // reloads threads and rebuilds.
        if (status.Capture == HostTracy.CaptureState.None)
        {
            _summary.Text = "no capture — start one on the Tracy tab";
            _table.Show(new List<string[]>());
            _tree.Clear();
            _flame.Show(new List<HostTracy.TreeNode>(), 0);
            _code.Text = string.Empty;
            _shownSamples = ulong.MaxValue;
            _stale = true;
            return;
        }
        if (status.Samples == 0)
        {
            // A nonzero SystemTracing picks the message about sampling permissions; zero means the
            // capture lacked the advanced data.
            _summary.Text = status.SystemTracing != 0
                ? "no samples in this capture — on Windows sampling needs the game to run as "
                    + "Administrator; on Linux, perf events for this process"
                : "no samples: this capture was started without the advanced data "
                    + "(tracy_advanced, restart to change)";
            _table.Show(new List<string[]>());
            return;
        }
        // Any state other than Stopped counts as live.
        bool topology = status.Capture != HostTracy.CaptureState.Stopped;
        if (_shownSamples == ulong.MaxValue || topology)
        {
            // A live capture can open threads mid-run, so the thread list is reloaded.
            _scope.ReloadThreads();
        }
        bool grew = status.Samples != _shownSamples;
        // Rebuilds when stale, or when a live capture has more samples and the view is the table
        // or the flame graph. Example: live, Flame, 500 shown and 620 now, so grew and topology
        // are true and it rebuilds. In TopDown with the same growth it returns until Refresh is
        // pressed.
        if (!_stale && (!grew || !(topology && Current != Mode.TopDown && Current != Mode.BottomUp)))
        {
            // During a live capture the call trees are rebuilt only on request; the other
            // views follow new samples.
            return;
        }
        _stale = false;
        // Records the count this view was built from, for the next growth check.
        _shownSamples = status.Samples;
        switch (Current)
        {
            case Mode.Functions:
                ShowFunctions(status);
                break;
            case Mode.TopDown:
            case Mode.BottomUp:
                ShowTree(status, inverted: Current == Mode.BottomUp);
                break;
            case Mode.Flame:
                ShowFlame(status);
                break;
        }
    }

    void ShowFunctions(HostTracy.Status status)
    {
        // Max keeps the divisor at least 1. Example: 250 self samples of 10,000 gives 2.50 in the
        // self % column.
        double total = System.Math.Max(1UL, status.Samples);
        List<string[]> rows = new List<string[]>();
        _addresses.Clear();
        foreach (HostTracy.SampledSymbol symbol in HostTracy.SampledSymbols(SymbolCapacity))
        {
            // The first function with a name keeps the plain label, and later ones get their hex
            // address appended so the dictionary keys stay distinct.
            string label = _addresses.ContainsKey(symbol.Name)
                ? $"{symbol.Name} @{symbol.Address:X}"
                : symbol.Name;
            _addresses[label] = symbol.Address;
            rows.Add(new[]
            {
                label,
                symbol.Exclusive.ToString(),
                System.FormattableString.Invariant($"{symbol.Exclusive / total * 100:0.00}"),
                symbol.Inclusive.ToString(),
                System.FormattableString.Invariant($"{symbol.Inclusive / total * 100:0.00}"),
                symbol.File.Length != 0 ? $"{System.IO.Path.GetFileName(symbol.File)}:{symbol.Line}" : string.Empty,
            });
        }
        _summary.Text = $"{status.Samples:N0} samples, {rows.Count} functions, whole capture"
            + (status.Capture == HostTracy.CaptureState.Stopped ? string.Empty : "   ·   live, updating each second")
            + "   ·   pick a function for its code";
        _table.Show(rows);
    }

    void ShowTree(HostTracy.Status status, bool inverted)
    {
        (long begin, long end) = _scope.Range;
        (List<HostTracy.TreeNode> nodes, ulong total) = HostTracy.SampleTree(
            _scope.Thread, begin, end, inverted, MinSamples(status.Samples), TreeCapacity);
        _treeNodes.Clear();
        _treeNodes.AddRange(nodes);
        _tree.Clear();
        TreeItem root = _tree.CreateItem();
        // Parents are found by index in this array, so each node's parent must come earlier in the
        // list; a negative Parent attaches to the hidden root.
        TreeItem[] items = new TreeItem[nodes.Count];
        // Percentages are relative to the total returned for this thread and range, not to the
        // whole capture.
        double scale = System.Math.Max(1UL, total);
        for (int index = 0; index < nodes.Count; index++)
        {
            HostTracy.TreeNode node = nodes[index];
            TreeItem item = _tree.CreateItem(node.Parent >= 0 ? items[node.Parent] : root);
            item.SetText(0, node.Name);
            item.SetText(1, node.Total.ToString("N0"));
            item.SetText(2, ((double)node.Total / scale * 100).ToString("0.0"));
            item.SetText(3, node.Self.ToString("N0"));
            item.SetText(4, ((double)node.Self / scale * 100).ToString("0.0"));
            item.SetMetadata(0, index);
            // Depths 0 and 1 start expanded and deeper levels start collapsed, which keeps large
            // trees readable on first view.
            item.Collapsed = node.Depth >= 2;
            items[index] = item;
        }
        _summary.Text = $"{total:N0} samples, {_scope.Describe()}, "
            + (inverted ? "bottom-up: where samples landed, callers beneath" : "top-down: callers above callees")
            + (status.Capture == HostTracy.CaptureState.Stopped ? string.Empty : "   ·   live: Refresh to rebuild")
            + "   ·   pick a function for its code";
    }

    void ShowFlame(HostTracy.Status status)
    {
        (long begin, long end) = _scope.Range;
        (List<HostTracy.TreeNode> nodes, ulong total) = HostTracy.SampleTree(
            _scope.Thread, begin, end, inverted: false, MinSamples(status.Samples), TreeCapacity);
        _flame.Show(nodes, total);
        _summary.Text = $"{total:N0} samples, {_scope.Describe()}"
            + "   ·   click to zoom in, right-click to step out, hover for numbers";
    }

    /// <summary>
    /// Threshold is one ten-thousandth of all capture samples, at least 1: 250,000 samples gives
    /// 25, and 5,000 gives 0, which becomes 1.
    /// </summary>
    static uint MinSamples(ulong samples) => (uint)System.Math.Max(1UL, samples / 10000);

    void ShowCode(ulong address, string name)
    {
        // Reached from the table, the tree and the flame graph; the name is used only for the
        // heading.
        List<HostTracy.Instruction> code = HostTracy.Disassemble(address, InstructionCapacity);
        if (code.Count == 0)
        {
            _code.Text = name + ": no machine code for it in this capture (the client sends "
                + "it as the function is first sampled)";
            return;
        }
        // Starting at 1 keeps the heat division below from dividing by zero when no instruction
        // has samples.
        uint most = 1;
        uint onFunction = 0;
        foreach (HostTracy.Instruction instruction in code)
        {
            if (instruction.Samples > most)
            {
                most = instruction.Samples;
            }
            onFunction += instruction.Samples;
        }
        StringBuilder output = new StringBuilder();
        output.Append($"[b]{Escape(name)}[/b]   {code.Count} instructions, {onFunction} samples on them\n");
        foreach (HostTracy.Instruction instruction in code)
        {
            string counts = instruction.Samples > 0 ? instruction.Samples.ToString() : string.Empty;
            // Address is padded to twelve hex digits, and the count is right-aligned in six
            // characters or left blank when zero.
            string row = $"{instruction.Address:X12}  {counts,6}  {Escape(instruction.Text)}";
            if (instruction.Samples == 0)
            {
                output.Append("[color=#9aa4b0]").Append(row).Append("[/color]\n");
                continue;
            }
            // Heat runs 0 to 1 relative to the busiest instruction. At 1 the colour is (1, 0.3,
            // 0.05), and at 0.5 it is (1, 0.65, 0.2), shading from orange toward red as heat
            // rises.
            float heat = (float)instruction.Samples / most;
            Color colour = new Color(1, 1 - 0.7f * heat, 0.35f - 0.3f * heat);
            output.Append("[color=#").Append(colour.ToHtml(false)).Append("]").Append(row).Append("[/color]\n");
        }
        _code.Text = output.ToString();
    }

    /// <summary>
    /// In BBCode a "[" would start a tag, so it is replaced by the [lb] tag; names and disassembly
    /// text can contain brackets.
    /// </summary>
    static string Escape(string text) => text.Replace("[", "[lb]");
}
