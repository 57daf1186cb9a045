/*
 * Keeps a record of screen state for each box, keyed by the number that Fable3Elements.Parse
 * yields from a call's first argument. BuildRoutes builds one fixed table that maps each
 * `@Screen.*` call name to a handler. Most handlers fetch or create the box's state through At and
 * then write fields taken from the later arguments. Register installs every handler on a router,
 * while Take runs a single call directly and reports whether its name was known. Readers use Of
 * and can watch Generation to notice changes.
 */
using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Ui;
using static Peldelix.Ui.Engine_UiModel;

namespace Peldelix.Titles.Fable3;

/// <summary>
/// Record keeping for per-box screen state, fed by the `@Screen.*`
/// native calls.  One owner for the element names those routes resolve.
/// </summary>
public static class Fable3ScreenStatements
{
    /// <summary>
    /// Holds box state keyed by parsed element number; At limits its size by clearing everything
    /// once more than 256 entries exist.
    /// </summary>
    static readonly Dictionary<uint, Fable3ScreenState> Boxes = new();

    static readonly Dictionary<string, Action<GuiNativeCall>> Routes = BuildRoutes();

    /// <summary>
    /// Diagnostics seam.
    /// </summary>
    public static Action<string> Log { get; set; } = message => GD.Print(message);

    /// <summary>
    /// Bumped whenever a box's state is touched or a box is forgotten.
    /// </summary>
    public static ulong Generation { get; private set; }

    /// <summary>
    /// Unknown boxes get the shared Fable3ScreenState.Empty without adding an entry, so reads never
    /// grow the table.
    /// </summary>
    public static Fable3ScreenState Of(uint box)
    {
        return Boxes.TryGetValue(box, out var state) ? state : Fable3ScreenState.Empty;
    }

    public static void Forget(uint box)
    {
        // Generation only advances when an entry was actually removed.
        if (Boxes.Remove(box)) Generation++;
    }

    public static void Clear()
    {
        Boxes.Clear();
        // Generation advances even when the table was already empty.
        Generation++;
    }

    public static void Register(Engine_UiGuiNatives router)
    {
        foreach (var entry in Routes)
        {
            var handler = entry.Value;
            router.Register(entry.Key, call => handler(call));
        }
    }

    /// <summary>
    /// An unknown name returns false and changes nothing.
    /// </summary>
    public static bool Take(GuiNativeCall call)
    {
        if (!Routes.TryGetValue(call.Name, out var handler)) return false;
        handler(call);
        return true;
    }

    static Fable3ScreenState At(GuiNativeCall call)
    {
        uint box = Fable3Elements.Parse(call.Argument(0).Text);
        if (!Boxes.TryGetValue(box, out var state))
        {
            // Once 257 boxes are held, a further new box clears the table first, so the 258th
            // distinct box becomes the only entry.
            if (Boxes.Count > 256) Boxes.Clear();
            Boxes[box] = state = new Fable3ScreenState();
        }
        // Generation advances on every lookup, including for a brand-new state, because each
        // caller writes to it next.
        Generation++;
        return state;
    }

    static int[] Numbers(GuiNativeCall call, int from)
    {
        // Every argument from index `from` onward is truncated to an integer. For example, five
        // arguments read from 3 give two values, and fewer arguments than `from`, or a null list,
        // give an empty array.
        int count = Math.Max(0, (call.Arguments?.Count ?? 0) - from);
        var values = new int[count];
        for (int i = 0; i < count; i++) values[i] = (int)call.Argument(from + i).Number;
        return values;
    }

    static Dictionary<string, Action<GuiNativeCall>> BuildRoutes()
    {
        // With the ordinal comparer, call names must match exactly, including case.
        var routes = new Dictionary<string, Action<GuiNativeCall>>(StringComparer.Ordinal);
        void Add(string name, Action<GuiNativeCall> handler) => routes[name] = handler;

        Add("@Screen.Fields", call =>
        {
            var state = At(call);
            state.Kind = call.Argument(1).Text;
            state.Fields = Numbers(call, 3);
            // When the flag is set, Shown refers to the same array instance as Fields rather than
            // a copy.
            if (call.Argument(2).Boolean) state.Shown = state.Fields;
            Log($"[fable3-screens] {state.Kind} box {call.Argument(0).Text} fields {string.Join(' ', state.Fields)}"
                + (call.Argument(2).Boolean ? " (shown)" : string.Empty));
        });
        Add("@Screen.Opened", call =>
        {
            var state = At(call);
            state.Opened = Numbers(call, 2);
            Log($"[fable3-screens] {call.Argument(1).Text} box {call.Argument(0).Text} opened with {string.Join(' ', state.Opened)}");
        });
        // Rows are keyed by the second argument, so a repeat call for the same key overwrites the
        // earlier row.
        Add("@Screen.PartnerRow", call => At(call).PartnerRows[call.Argument(1).Text]
            = (call.Argument(2).Boolean, call.Argument(3).Boolean, call.Argument(4).Boolean));
        Add("@Screen.ScheduleRow", call => At(call).ScheduleRows[(int)call.Argument(1).Number]
            = ((int)call.Argument(2).Number, Fable3Elements.Parse(call.Argument(3).Text)));
        Add("@Screen.QuestRow", call => At(call).QuestRows[(int)call.Argument(1).Number]
            = (Fable3Elements.Parse(call.Argument(2).Text), call.Argument(3).Boolean, call.Argument(4).Boolean));
        Add("@Screen.StatsPage", call =>
        {
            var state = At(call);
            state.StatsPage = (int)call.Argument(1).Number;
            Log($"[fable3-stated] stats page {state.StatsPage} (box {call.Argument(0).Text})");
        });
        // This route only logs: it creates no state and leaves Generation alone.
        Add("@Screen.Schedule", call =>
        {
            Log($"[fable3-stated] king's schedule day {(int)call.Argument(1).Number} (box {call.Argument(0).Text})");
        });
        Add("@Screen.StatsWindow", call => At(call).StatsWindows[(int)call.Argument(1).Number]
            = ((int)call.Argument(2).Number, (int)call.Argument(3).Number, (int)call.Argument(4).Number));
        Add("@Screen.Promise", call =>
        {
            var state = At(call);
            uint tag = Fable3Elements.Parse(call.Argument(1).Text);
            // Stores the parsed tag together with the accepted flag, replacing any earlier
            // promise.
            state.Promise = (tag, call.Argument(2).Boolean);
            Log($"[fable3-stated] promise tag {call.Argument(1).Text} accepted {call.Argument(2).Boolean}");
        });
        return routes;
    }
}
