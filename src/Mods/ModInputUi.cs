using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Assets;
using Peldelix.Core;
using Peldelix.Text;

namespace Peldelix.Mods;

/// <summary>Remap-menu shape for mod actions: pickable key candidates, default-first selector indices.</summary>
public static partial class ModInputUi
{
    public enum Device { Keyboard, Pad }

    /// <summary>One rebindable row in the Options menu (a keyboard or a pad row).</summary>
    public sealed record Row(ModInput.Action Action, Device Device)
    {
        /// <summary>The menu label (localized).</summary>
        public string Label => ModText.Format(ModText.Word(Device == Device.Keyboard ? "PELDELIX_MOD_INPUT_KEY_ROW" : "PELDELIX_MOD_INPUT_PAD_ROW"), [ModText.Game(Action.Label)]);

        /// <summary>The settings key this row's bindings live under.</summary>
        public string SettingKey => Device == Device.Keyboard ? ModInput.KeySettingKey(Action) : ModInput.PadSettingKey(Action);

        /// <summary>Choice count: the device's candidates plus the default and unbound entries.</summary>
        public int Choices => 2 + (Device == Device.Keyboard ? KeyCandidates.Count : PadCandidates.Count);

        /// <summary>The default binding text: the key names for a key row, the declared pad text for a pad row.</summary>
        public string DefaultText
        {
            get
            {
                if (Device == Device.Pad)
                    return ModInput.DeclaredPadText(Action);
                var parts = new List<string>();
                foreach (var key in Action.Keys) parts.Add(KeyName(key));
                return string.Join(",", parts);
            }
        }

        /// <summary>Caption for a selector index: default (with its text), unbound, or a concrete candidate.</summary>
        public string Caption(int index) => index == 0 ? "Default (" + DefaultText + ")"
            : index == 1 ? "Unbound" : CandidateName(index - 2) ?? string.Empty;

        /// <summary>Candidate <paramref name="candidate"/> under this device, or null past the list.</summary>
        public string CandidateName(int candidate)
        {
            if (candidate < 0) return null;
            // Candidate indices here are zero-based. Selector indices shift them by 2, after the
            // default and unbound entries.
            if (Device == Device.Keyboard) return candidate < KeyCandidates.Count ? KeyName(KeyCandidates[candidate]) : null;
            return candidate < PadCandidates.Count ? PadCandidates[candidate] : null;
        }

        /// <summary>The selector index a stored binding value restores to (first name, case-insensitive).</summary>
        public int IndexOfStored(string stored)
        {
            // Surrounding whitespace and quotes are stripped, so ` "LB" ` reads as LB.
            var text = (stored ?? string.Empty).Trim().Trim('"').Trim();
            if (text.Length == 0) return DefaultIndex;
            if (text.Equals("none", StringComparison.OrdinalIgnoreCase)) return UnboundIndex;
            string first = text;
            // Only the first name of a multi-name value is matched. If Names yields nothing, the
            // whole text is matched.
            foreach (var name in ModInput.Names(text)) { first = name; break; }
            // CandidateName returns null past the list, which ends the loop. An unknown name
            // restores to Default, not Unbound.
            for (int c = 0; ; c++)
            {
                var candidate = CandidateName(c);
                if (candidate == null) return DefaultIndex;
                if (string.Equals(candidate, first, StringComparison.OrdinalIgnoreCase)) return c + 2;
            }
        }

        /// <summary>The stored text a selector index persists as (null means unset: fall back to the default).</summary>
        public string StoredAt(int index) =>
            index == DefaultIndex ? null : index == UnboundIndex ? "none" : CandidateName(index - 2);
    }

    /// <summary>One Options section: a mod and its rows.</summary>
    public sealed record Section(string Mod, string Title, IReadOnlyList<Row> Rows);

    /// <summary>
    /// Selector layout is 0 for default, 1 for unbound, and candidates from 2. Choices, Caption,
    /// IndexOfStored and StoredAt all depend on it.
    /// </summary>
    public const int DefaultIndex = 0;
    public const int UnboundIndex = 1;

    private static IReadOnlyList<Section> _sections;
    private static IReadOnlyList<ModInput.Action> _builtFor;
    private static string _builtCulture;

    /// <summary>Every selectable keyboard key; a candidate's index is its identity.</summary>
    public static readonly IReadOnlyList<Key> KeyCandidates = BuildKeyCandidates();

    // Letters, digits, function keys, then the editing, modifier and arrow keys.
    private static IReadOnlyList<Key> BuildKeyCandidates()
    {
        var keys = new List<Key>();
        for (var key = Key.A; key <= Key.Z; key++) keys.Add(key);
        for (var key = Key.Key0; key <= Key.Key9; key++) keys.Add(key);
        for (var key = Key.F1; key <= Key.F12; key++) keys.Add(key);
        keys.AddRange(new[]
        {
            Key.Space, Key.Tab, Key.Enter, Key.Backspace, Key.Shift, Key.Ctrl, Key.Alt,
            Key.Up, Key.Down, Key.Left, Key.Right, Key.Insert, Key.Delete, Key.Home, Key.End, Key.Pageup, Key.Pagedown,
        });
        return keys;
    }

    /// <summary>A key's display name; under the test host, digits read as their number and other keys by their enum name.</summary>
    public static string KeyName(Key key)
    {
        // The test host avoids OS keycode strings, so names stay fixed. For example, Key5 reads as
        // "5".
        if (Engine_AppRoot.IsTestHost)
            return key < Key.Key0 || key > Key.Key9 ? key.ToString() : (key - Key.Key0).ToString();
        return OS.GetKeycodeString(key);
    }

    /// <summary>
    /// The rows for one action: a keyboard row when it has keys, then a pad row when it has pad buttons or triggers.
    /// </summary>
    public static IEnumerable<Row> RowsFor(ModInput.Action action)
    {
        // An action with no keys, buttons or triggers yields no rows.
        if (action.Keys.Count != 0) yield return new Row(action, Device.Keyboard);
        if (action.Buttons.Count != 0 || action.Triggers.Count != 0) yield return new Row(action, Device.Pad);
    }

    /// <summary>A catalog sectioned per mod (first-seen order).</summary>
    public static IReadOnlyList<Section> Sections(IReadOnlyList<ModInput.Action> actions, Func<string, string> title)
    {
        var order = new List<string>();
        // Grouping ignores case, so "MyMod" and "mymod" share one section under whichever spelling
        // was seen first.
        var groups = new Dictionary<string, List<Row>>(StringComparer.OrdinalIgnoreCase);
        foreach (var action in actions)
        {
            if (!groups.TryGetValue(action.Mod, out var rows)) { groups[action.Mod] = rows = new List<Row>(); order.Add(action.Mod); }
            rows.AddRange(RowsFor(action));
        }
        var sections = new List<Section>();
        foreach (var mod in order)
            if (groups[mod].Count != 0) sections.Add(new Section(mod, title(mod), groups[mod]));
        return sections;
    }

    /// <summary>
    /// The live catalog in the current language, cached per language and per catalog instance.
    /// </summary>
    public static IReadOnlyList<Section> Sections()
    {
        var actions = ModInput.All;
        string culture = Engine_GameCulture.Current;
        // The cache is rebuilt only when ModInput.All returns a different instance or the culture
        // changes.
        if (_sections == null || !ReferenceEquals(_builtFor, actions) || _builtCulture != culture)
        {
            var titles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // A later install with the same name overwrites an earlier one's title. An empty
            // metadata title falls back to the install name.
            foreach (var install in ModSession.Resolve(Engine_GameAssets.ModsRoot).Item2)
                titles[install.Name] = install.Metadata.Title.Length != 0 ? ModText.Game(install.Metadata.Title) : install.Name;
            // Mods without a matching install are titled by their own name.
            _sections = Sections(actions, mod => titles.TryGetValue(mod, out var t) ? t : mod);
            _builtFor = actions;
            _builtCulture = culture;
        }
        return _sections;
    }

    /// <summary>
    /// Pad candidates: the declarable button set in vocabulary order, including the two triggers.
    /// </summary>
    public static readonly IReadOnlyList<string> PadCandidates =
        new[] { "A", "B", "X", "Y", "LB", "RB", "LT", "RT", "L3", "R3", "Start", "Back",
            "DpadUp", "DpadDown", "DpadLeft", "DpadRight" };
}
