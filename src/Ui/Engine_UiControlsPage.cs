/*
 * Shows the controller-and-keyboard options page as a flat list of rows and maps each row's cursor
 * position to and from stored settings. Build creates the rows (headers, choice rows, reset rows,
 * per-player pad rows, keyboard action rows and mod rows), tagging each with a section. Read turns
 * stored values into cursor indices through IndexOfStored, and Commit turns cursor indices back
 * into values through Store. Changed runs reset rows and starts button or key capture, and Caption
 * adds a note when another row already binds the same input. Read must run before the other
 * members, because it is what fills the row list.
 */
using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Core;
using Peldelix.Game;
using Peldelix.Mods;

namespace Peldelix.Ui;

/// <summary>
/// The options page for button prompts, controller buttons, mouse, keyboard keys and mod inputs.
/// </summary>
public sealed class Engine_UiControlsPage : Engine_UiHostOptionsPage
{
    /// <summary>
    /// Number of single controller buttons offered; pad rows use the PadInput values 0 to 15.
    /// </summary>
    private const int PadButtons = 16;

    /// <summary>
    /// Base of every row. Index 0 is the first choice, and a row that doesn't override
    /// IndexOfStored or Store neither reads nor writes a setting.
    /// </summary>
    public abstract class Line
    {
        /// <summary>
        /// The group that a reset row with the same target moves back to defaults. Build sets it
        /// through its add helper.
        /// </summary>
        public string Section = string.Empty;

        protected Line() { }

        public abstract string Label { get; }
        public virtual int Choices => 1;
        public virtual string Caption(int index) => string.Empty;
        public virtual int IndexOfStored(Func<string, string> read) => 0;
        public virtual void Store(int index, IDictionary<string, string> values) { }

        /// <summary>The choice a reset moves this line to.</summary>
        public virtual int DefaultIndex => 0;

        /// <summary>
        /// Null for rows that never listen for input. Otherwise, choosing index 0 in Changed starts
        /// a capture of this kind.
        /// </summary>
        public virtual Engine_UiInputCapture.Kind? Captures => null;
        public virtual int IndexOfCaptured(string name) => -1;
        /// <summary>
        /// Input identifiers of the form "pad1:..." or "key:...", compared in Conflicts only by
        /// string equality.
        /// </summary>
        public virtual IReadOnlyList<string> Bound(int index) => System.Array.Empty<string>();
    }

    public sealed class Header : Line
    {
        private readonly string _title;

        public Header(string title) => _title = title;
        /// <summary>
        /// Shown in capitals, for example "Mouse" becomes "MOUSE".
        /// </summary>
        public override string Label => _title.ToUpperInvariant();
    }

    /// <summary>
    /// A fixed list of stored values. The first option is the default and is stored by deleting the
    /// key.
    /// </summary>
    public sealed class ChoiceLine : Line
    {
        private readonly string _label, _key;
        private readonly IReadOnlyList<(string Value, string Text)> _options;
        /// <summary>
        /// A stored value that matches no option. It is kept as one more choice so that committing
        /// the page doesn't lose it.
        /// </summary>
        private string _extra;

        public ChoiceLine(string label, string key, IReadOnlyList<(string Value, string Text)> options)
        {
            _label = label;
            _key = key;
            _options = options;
        }

        public override string Label => _label;
        /// <summary>
        /// Grows by one while an unmatched stored value is held.
        /// </summary>
        public override int Choices => _options.Count + (_extra is null ? 0 : 1);

        public override string Caption(int index)
            => index < _options.Count ? _options[index].Text : _extra ?? string.Empty;

        public override int IndexOfStored(Func<string, string> read)
        {
            // Strips whitespace, then quotes, then whitespace again, so ` "xbox" ` matches the
            // option "xbox" at index 1.
            string value = read(_key).Trim().Trim('"').Trim();

            // Cleared on every read, so an old unknown value doesn't stay after the setting
            // changes.
            _extra = null;

            for (int i = 0; i < _options.Count; i++)
            {
                if (string.Equals(_options[i].Value, value, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }

            // A missing or blank setting shows as the first option, the default.
            if (value.Length == 0)
            {
                return 0;
            }

            // For example "4.0" for mouse_sensitivity matches none of its 8 options, so it becomes
            // choice 8 with the caption "4.0".
            _extra = value;

            return _options.Count;
        }

        /// <summary>
        /// Index 0 gives null, which Commit turns into deleting the key. Any other index gives the
        /// option's value or the kept extra value.
        /// </summary>
        public override void Store(int index, IDictionary<string, string> values)
            => values[_key] = index == 0
                ? null
                : index < _options.Count ? _options[index].Value : _extra;
    }

    /// <summary>
    /// A row that moves every row of its section - or of all sections - back to its default.
    /// </summary>
    public sealed class ResetLine : Line
    {
        /// <summary>
        /// The target is either "all" or a Section name, which Changed compares against each row.
        /// </summary>
        private readonly string _label, _target;

        public ResetLine(string label, string target)
        {
            _label = label;
            _target = target;
        }

        public string Target => _target;
        public override string Label => _label;
        /// <summary>
        /// Choice 0 is idle. Moving to choice 1 makes Changed reset the target rows.
        /// </summary>
        public override int Choices => 2;
        public override string Caption(int index) => index == 0 ? "-" : "Reset (A saves, B keeps)";
    }

    /// <summary>
    /// One game input of one player, mapped to its own button, another button, a chord or nothing.
    /// </summary>
    public sealed class PadLine : Line
    {
        /// <summary>The first choice: capture a press.</summary>
        public const int CaptureIndex = 0;

        /// <summary>The second: the input's own button.</summary>
        public const int DefaultPosition = 1;

        /// <summary>The third: no source at all.</summary>
        public const int UnboundIndex = 2;

        /// <summary>Where the single buttons start.</summary>
        public const int FirstInput = 3;

        /// <summary>
        /// The player number goes into the setting key and into the Bound strings, so player 1 and
        /// player 2 rows never clash with each other.
        /// </summary>
        private readonly int _player;
        private readonly PadInput _game;
        private readonly Func<GlyphStyle> _style;
        private readonly Func<bool> _ps5;
        private readonly string _role;

        public PadLine(int player, PadInput game, Func<GlyphStyle> style, Func<bool> ps5, string role)
        {
            _player = player;
            _game = game;
            _style = style;
            _ps5 = ps5;
            _role = role;
        }

        public int Player => _player;
        public PadInput Game => _game;
        /// <summary>
        /// Each player and button has its own key, built by Engine_PadRemap.
        /// </summary>
        public string SettingKey => Engine_PadRemap.SettingKey(_player, _game);

        public override string Label
        {
            get
            {
                string label = Engine_ControllerFamily.Label(_style(), _game, _ps5());

                // The role is appended after a colon when it isn't empty, for example a button
                // label followed by ": " and its role.
                return string.IsNullOrEmpty(_role) ? label : label + ": " + _role;
            }
        }

        public override int DefaultIndex => DefaultPosition;
        public override Engine_UiInputCapture.Kind? Captures => Engine_UiInputCapture.Kind.Pad;

        /// <summary>
        /// With 16 buttons there are 19 choices, plus a 20th while a stored chord is held.
        /// </summary>
        public override int Choices => FirstInput + PadButtons + (_extra is null ? 0 : 1);

        /// <summary>
        /// Capture and Default both resolve to the row's own button, so a row that is listening
        /// still binds its current input for conflict checks.
        /// </summary>
        public IReadOnlyList<PadInput> Sources(int index)
        {
            switch (index)
            {
                case CaptureIndex:
                    return new[] { _game };
                case DefaultPosition:
                    return new[] { _game };
                case UnboundIndex:
                    return System.Array.Empty<PadInput>();
            }

            // Index 3 plus n is the single button n. Any higher index is the held chord, or the
            // row's own button when no chord is held.
            return index - FirstInput < PadButtons
                ? new[] { (PadInput)(index - FirstInput) }
                : _extra ?? new[] { _game };
        }

        public override string Caption(int index)
            => index switch
            {
                CaptureIndex => "Press a button...",
                DefaultPosition => "Default (" + Names([_game]) + ")",
                UnboundIndex => "Unbound",
                _ => Names(Sources(index)),
            };

        /// <summary>The labels of the inputs in this line's player's glyph style, joined with " + ".</summary>
        private string Names(IReadOnlyList<PadInput> inputs)
        {
            // Names are joined with " + ", so a two-button chord reads as the first label, " + ",
            // then the second.
            System.Text.StringBuilder text = new();

            foreach (PadInput input in inputs)
            {
                text.Append(text.Length == 0 ? string.Empty : " + ")
                    .Append(Engine_ControllerFamily.Label(_style(), input, _ps5()));
            }

            return text.ToString();
        }

        /// <summary>
        /// A stored source list of two or more buttons, which appears as the last choice.
        /// </summary>
        private IReadOnlyList<PadInput> _extra;

        public override int IndexOfStored(Func<string, string> read)
        {
            _extra = null;

            // Null from ParseStored is shown as Default. An empty list is shown as Unbound.
            IReadOnlyList<PadInput> sources = Engine_PadRemap.ParseStored(read(SettingKey));

            if (sources is null)
            {
                return DefaultIndex;
            }

            if (sources.Count == 0)
            {
                return UnboundIndex;
            }

            if (sources.Count == 1)
            {
                // Storing the row's own button is the same as the default. Any other single button
                // n maps to index 3 plus n, for example button 5 maps to 8.
                return sources[0] == _game ? DefaultIndex : FirstInput + (int)sources[0];
            }

            // A chord can't be built from the list, so it is kept as the extra choice at index 19.
            _extra = sources;

            return FirstInput + PadButtons;
        }

        public override void Store(int index, IDictionary<string, string> values)
        {
            // Capture, Default and picking the row's own button all delete the key, so the default
            // is never written out. Every other choice, including Unbound, is formatted from
            // Sources.
            values[SettingKey] = index == CaptureIndex ? null
                : (index == DefaultPosition || (Sources(index) is { Count: 1 } c && c[0] == _game))
                    ? null
                    : Engine_PadRemap.Format(Sources(index));
        }

        /// <summary>The choice a captured button name lands on, or -1.</summary>
        public override int IndexOfCaptured(string name)
            => Engine_PadRemap.TryParse(name, out PadInput button)
                ? button == _game ? DefaultPosition : FirstInput + (int)button
                : -1;

        /// <summary>
        /// Gives "pad" plus the player, ":" and the button for each source, so Unbound gives an
        /// empty list and never clashes.
        /// </summary>
        public override IReadOnlyList<string> Bound(int index)
        {
            List<string> bound = new();

            foreach (PadInput source in Sources(index))
            {
                bound.Add("pad" + _player + ":" + source);
            }

            return bound;
        }
    }

    /// <summary>One keyboard action - the rebinds of <see cref="GameInput.KeyActions"/>.</summary>
    public sealed class KeyLine : Line
    {
        /// <summary>The first choice: capture a press.</summary>
        public const int CaptureIndex = 0;

        /// <summary>The second: the action's default keys.</summary>
        public const int DefaultPosition = 1;

        /// <summary>The third: no key at all.</summary>
        public const int UnboundIndex = 2;

        /// <summary>Where the candidate keys start.</summary>
        public const int FirstInput = 3;

        /// <summary>
        /// The action name is also the suffix of the setting key "key_" plus the action.
        /// </summary>
        private readonly string _action;
        /// <summary>
        /// A comma-separated key list, split by ModInput.Names.
        /// </summary>
        private readonly string _defaults;
        private readonly IReadOnlyList<string> _candidates;
        /// <summary>
        /// An optional extra test for stored values that count as the default.
        /// </summary>
        private readonly Func<string, bool> _isDefault;

        public KeyLine(string action, string defaults, IReadOnlyList<string> candidates,
            Func<string, bool> isDefault = null)
        {
            _action = action;
            _defaults = defaults;
            _candidates = candidates;
            _isDefault = isDefault;
        }

        public string Action => _action;
        public string SettingKey => "key_" + _action;
        public string Defaults => _defaults;

        public override string Label
        {
            get
            {
                // For example "move_left" becomes "Move left". An empty name stays empty.
                string friendly = _action.Replace('_', ' ');

                return friendly.Length == 0
                    ? friendly
                    : char.ToUpperInvariant(friendly[0]) + friendly[1..];
            }
        }

        public override int DefaultIndex => DefaultPosition;
        public override Engine_UiInputCapture.Kind? Captures => Engine_UiInputCapture.Kind.Keyboard;

        /// <summary>The fixed choices, the candidate keys, and a captured or stored key not among them.</summary>
        public override int Choices => FirstInput + _candidates.Count + (_extra is null ? 0 : 1);

        /// <summary>What this line's setting holds at an index.</summary>
        public string Text(int index)
            => index switch
            {
                CaptureIndex or DefaultPosition => null,
                UnboundIndex => "none",
                _ => index - FirstInput < _candidates.Count
                    ? _candidates[index - FirstInput]
                    : _extra,
            };

        /// <summary>
        /// Indices past the candidates show the held key, or the defaults when nothing is held.
        /// </summary>
        public override string Caption(int index)
            => index switch
            {
                CaptureIndex => "Press a key...",
                DefaultPosition => "Default (" + Spaced(_defaults) + ")",
                UnboundIndex => "Unbound",
                _ => Spaced(Text(index) ?? _defaults),
            };

        /// <summary>"shift,tab" as "shift, tab".</summary>
        private static string Spaced(string list) => string.Join(", ", ModInput.Names(list));

        /// <summary>
        /// A stored or captured key name that isn't among the candidates.
        /// </summary>
        private string _extra;

        public override int IndexOfStored(Func<string, string> read)
        {
            _extra = null;

            // Trimmed like ChoiceLine, so a quoted value compares equal to its bare text.
            string value = read(SettingKey).Trim().Trim('"').Trim();

            // Blank, equal to the defaults (ignoring case) or accepted by the optional test all
            // show as Default, which Store writes back as a deleted key.
            if (value.Length == 0
                || string.Equals(value, _defaults, StringComparison.OrdinalIgnoreCase)
                || _isDefault?.Invoke(value) == true)
            {
                return DefaultIndex;
            }

            // "none" is the stored word for Unbound, and Text writes it back for that index.
            if (value.Equals("none", StringComparison.OrdinalIgnoreCase))
            {
                return UnboundIndex;
            }

            int named = IndexOf(value);

            if (named >= 0)
            {
                return FirstInput + named;
            }

            // An unknown value becomes the last choice, after the candidates.
            _extra = value;
            return FirstInput + _candidates.Count;
        }

        /// <summary>
        /// Matches names without regard to case and returns the position among the candidates, or
        /// -1.
        /// </summary>
        private int IndexOf(string name)
        {
            for (int i = 0; i < _candidates.Count; i++)
            {
                if (string.Equals(_candidates[i], name, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Capture and Default store null, so Commit deletes the key.
        /// </summary>
        public override void Store(int index, IDictionary<string, string> values)
            => values[SettingKey] = Text(index);

        /// <summary>The choice a captured key name lands on - a candidate, or the name kept as its own choice.</summary>
        public override int IndexOfCaptured(string name)
        {
            // A captured candidate such as a mouse button maps to its place in the list.
            int named = IndexOf(name);

            if (named >= 0)
            {
                return FirstInput + named;
            }

            // Any other name replaces the held extra key, which adds the extra choice if there
            // wasn't one. The new choice is last.
            _extra = name;
            return FirstInput + _candidates.Count;
        }

        public override IReadOnlyList<string> Bound(int index)
        {
            // Unbound binds nothing. Every other index, Capture included, binds its text or else
            // the defaults.
            if (index == UnboundIndex)
            {
                return System.Array.Empty<string>();
            }

            List<string> bound = new();

            // Lower-cased so that the comparison in Conflicts ignores case.
            foreach (string name in ModInput.Names(Text(index) ?? _defaults))
            {
                bound.Add("key:" + name.ToLowerInvariant());
            }

            return bound;
        }

        /// <summary>Whether a bound key is one of this action's default keys.</summary>
        public bool DefaultsBind(string bound)
        {
            // Compares in the same "key:" lower-case form that Bound produces.
            foreach (string name in ModInput.Names(_defaults))
            {
                if ("key:" + name.ToLowerInvariant() == bound)
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>One mod asking for input - its choices are the keys that mod offered for it.</summary>
    public sealed class ModLine : Line
    {
        /// <summary>
        /// Choice 0 is capture. The row's choice i is shown at i + 1.
        /// </summary>
        private readonly ModInputUi.Row _row;

        public ModLine(ModInputUi.Row row) => _row = row;
        public override string Label => _row.Label;

        /// <summary>Capture first, then the row's own choices.</summary>
        public override int Choices => _row.Choices + 1;
        /// <summary>
        /// The row's first choice, shifted past capture.
        /// </summary>
        public override int DefaultIndex => 1;

        /// <summary>The action's own device, by the row's kind.</summary>
        public override Engine_UiInputCapture.Kind? Captures
            => _row.Device == ModInputUi.Device.Pad
                ? Engine_UiInputCapture.Kind.Pad
                : Engine_UiInputCapture.Kind.Keyboard;

        public override string Caption(int index)
            => index == 0
                ? _row.Device == ModInputUi.Device.Pad ? "Press a button..." : "Press a key..."
                : _row.Caption(index - 1);

        /// <summary>
        /// The row receives the raw stored value and returns a position in its own list, which is
        /// shifted by one here.
        /// </summary>
        public override int IndexOfStored(Func<string, string> read)
            => 1 + _row.IndexOfStored(read(_row.SettingKey));

        /// <summary>
        /// Capture stores null, so the key is deleted. Other indices store the row's value at i -
        /// 1.
        /// </summary>
        public override void Store(int index, IDictionary<string, string> values)
            => values[_row.SettingKey] = index == 0 ? null : _row.StoredAt(index - 1);

        public override int IndexOfCaptured(string name)
        {
            // Applies only to pad rows whose captured name parses as a button.
            if (_row.Device == ModInputUi.Device.Pad && Engine_PadRemap.TryParse(name, out PadInput button))
            {
                // Player one's remap decides which button the press stands for.
                IReadOnlyList<PadInput> carried = Engine_PadRemap.For(1).Targets(button);

                // When the remap gives no target, the captured name is kept. Otherwise the first
                // target's name is matched instead.
                name = carried.Count == 0 ? name : Engine_PadRemap.Name(carried[0]);
            }

            // The name is looked up as if it were a stored value.
            int pick = _row.IndexOfStored(name);

            // A result of 0 counts as not taken. Changed then puts the cursor on the default,
            // which is the same choice.
            return pick == 0 ? -1 : pick + 1;
        }
    }

    /// <summary>
    /// Replaced as a whole by Build. Row numbers used by the other members are positions in this
    /// list.
    /// </summary>
    private List<Line> _lines = new();
    /// <summary>
    /// Cursor indices from the last Read. PendingIndex uses them while this page isn't the current
    /// one.
    /// </summary>
    private int[] _committed = System.Array.Empty<int>();
    /// <summary>
    /// The row that is currently listening for input, or -1 when none is.
    /// </summary>
    private int _captureRow = -1;
    /// <summary>
    /// Tick, in milliseconds, of the last glyph pack scan.
    /// </summary>
    private ulong _packsAt;
    private bool _packsScanned;
    /// <summary>
    /// Glyph packs are rescanned at most once every 5000 ms.
    /// </summary>
    private const ulong PackScanMs = 5000;
    private List<string> _packs = new();
    /// <summary>
    /// The mod sections the rows were last built from, compared by reference.
    /// </summary>
    private IReadOnlyList<ModInputUi.Section> _builtMods;
    /// <summary>
    /// The co-op setting the rows were last built with.
    /// </summary>
    private bool _builtCoop;

    public const string OpenCommand = "options:input";
    public const string PageName = "ControllerAndKeyboard";
    public const string PageTitle = "Controller and Keyboard";

    public override string Name => PageName;
    public override string Title => PageTitle;
    /// <summary>
    /// One shared page instance.
    /// </summary>
    public static Engine_UiControlsPage Page { get; } = new();

    public IReadOnlyList<Line> Lines => _lines;

    public override int Count => _lines.Count;
    public override string RowTitle(int row) => row < _lines.Count ? _lines[row].Label : string.Empty;
    /// <summary>
    /// Rows past the end report one choice.
    /// </summary>
    public override int Choices(int row) => row < _lines.Count ? _lines[row].Choices : 1;

    public override string Caption(int row, int index)
    {
        if (row >= _lines.Count)
        {
            return string.Empty;
        }

        Line line = _lines[row];

        // While a capture is armed for this row, the prompt replaces the row's caption.
        if (row == _captureRow && Engine_UiInputCapture.Armed.HasValue)
        {
            return line.Captures == Engine_UiInputCapture.Kind.Keyboard
                ? "Press a key... (Esc cancels)"
                : "Press a button... (Esc cancels)";
        }

        string caption = line.Caption(index);

        // Appends the other rows' names, for example "Jump  (also Attack)".
        return Conflicts(row, index) is { Length: > 0 } clash ? caption + "  (also " + clash + ")" : caption;
    }

    /// <summary>
    /// Up to two other rows of the same kind whose current choice binds the same input as this choice.
    /// </summary>
    private string Conflicts(int row, int index)
    {
        // Compares the given choice of this row with the current choice of every other row of the
        // same class.
        Line line = _lines[row];
        IReadOnlyList<string> bound = line.Bound(index);

        if (bound.Count == 0)
        {
            return string.Empty;
        }

        List<string> clashes = new();

        // Stops once two clashes are found.
        for (int other = 0; other < _lines.Count && clashes.Count < 2; other++)
        {
            // Rows of different classes are never compared. ChoiceLine, Header and ResetLine rows
            // bind nothing.
            if (other == row || _lines[other].GetType() != line.GetType())
            {
                continue;
            }

            foreach (string mine in _lines[other].Bound(PendingIndex(other)))
            {
                // Two actions that both have this key among their defaults don't count as a clash.
                if (line is KeyLine own && _lines[other] is KeyLine theirs
                    && own.DefaultsBind(mine) && theirs.DefaultsBind(mine))
                {
                    continue;
                }

                if (Contains(bound, mine))
                {
                    // Pad clashes are named by the button's label alone, without the role that
                    // PadLine.Label adds.
                    clashes.Add(_lines[other] is PadLine theirsPad
                        ? Engine_ControllerFamily.Label(StyleOf(theirsPad.Player), theirsPad.Game, Ps5Of(theirsPad.Player))
                        : _lines[other].Label);
                    // Each other row is listed at most once.
                    break;
                }
            }
        }

        return string.Join(", ", clashes);
    }

    private static bool Contains(IReadOnlyList<string> list, string value)
    {
        foreach (string item in list)
        {
            if (item == value)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>On the open page the cursor's choice; otherwise the one last read from the store.</summary>
    private int PendingIndex(int row)
        => Current == this ? Engine_TitleGame.Active.OptionsCursorIndex(row)
            : (row < _committed.Length ? _committed[row] : 0);

    /// <summary>
    /// Builds or refreshes the rows, then fills _committed. Row indices are only valid after this
    /// has run.
    /// </summary>
    public override int[] Read()
    {
        Build();

        // A key missing from the store reads as an empty string, which every row shows as its
        // default.
        IReadOnlyDictionary<string, string> values = Engine_PeldelixConfig.Read(out _);
        _committed = new int[_lines.Count];

        for (int i = 0; i < _lines.Count; i++)
        {
            _committed[i] = _lines[i].IndexOfStored(
                key => values.TryGetValue(key, out string value) ? value : string.Empty);
        }

        // A copy is returned, so callers can't change _committed.
        return (int[])_committed.Clone();
    }

    /// <summary>
    /// Each player's glyph style is resolved from the style setting and the family of that player's
    /// pad.
    /// </summary>
    private static GlyphStyle StyleOf(int player)
        => Engine_ControllerFamily
            .Resolve(Engine_UiKeyGlyphs.StyleSetting, GameInput.FamilyOfPad(GameInput.PadOfPlayer(player)));

    private static bool Ps5Of(int player)
        => GameInput.FamilyOfPad(GameInput.PadOfPlayer(player)) == ControllerFamily.PlayStation5;

    /// <summary>
    /// Built once and shared by all KeyLine rows.
    /// </summary>
    private static IReadOnlyList<string> _keyCandidates;

    /// <summary>
    /// The names of the keys a keyboard action can be bound to, then the mouse buttons.
    /// </summary>
    private static IReadOnlyList<string> KeyCandidates()
    {
        if (_keyCandidates is null)
        {
            List<string> names = new();

            foreach (Key key in ModInputUi.KeyCandidates)
            {
                names.Add(ModInputUi.KeyName(key));
            }

            // The five mouse names come after the keyboard names, so they are the last candidates.
            names.AddRange(["MouseLeft", "MouseRight", "MouseMiddle", "Mouse4", "Mouse5"]);
            _keyCandidates = names;
        }

        return _keyCandidates;
    }

    /// <summary>
    /// Rebuilds the row list only when something it depends on has changed, so the existing rows
    /// are kept across repeated reads.
    /// </summary>
    private void Build()
    {
        ulong now = Time.GetTicksMsec();
        bool changedPacks = false;

        // A new scan happens on the first call or once 5000 ms have passed since the last one.
        if (!_packsScanned || now - _packsAt > PackScanMs)
        {
            List<string> packs = Engine_UiGlyphPack.Available();

            // The pack lists are compared as joined text, so the same names in a different order
            // count as a change.
            changedPacks = !_packsScanned || string.Join("\n", packs) != string.Join("\n", _packs);

            _packs = packs;
            _packsAt = now;
            _packsScanned = true;
        }

        // Rebuilt when the glyph packs, the mods' sections or local co-op have changed.
        IReadOnlyList<ModInputUi.Section> sections = ModInputUi.Sections();
        bool coop = Engine_TitleGame.Active.LocalCoop;

        // A new mod section list instance, even with the same contents, forces a rebuild.
        if (!changedPacks && _lines.Count > 0 && ReferenceEquals(sections, _builtMods) && coop == _builtCoop)
        {
            return;
        }

        _builtMods = sections;
        _builtCoop = coop;

        List<Line> lines = new();

        // Tags the row with its section before adding it.
        void add(string section, Line line)
        {
            line.Section = section;
            lines.Add(line);
        }

        // Glyph and mouse rows have no reset row of their own; only this "all" reset reaches them.
        add("all", new ResetLine("Reset everything", "all"));

        add("glyphs", new Header("Controller"));
        add("glyphs", new ChoiceLine("Button prompts", "glyph_style", new (string, string)[]
        {
            ("auto", "Automatic (follow the controller)"),
            ("xbox", "Xbox"),
            ("playstation", "PlayStation"),
            ("switch", "Switch"),
        }));

        // The built-in pack stores an empty value, which is the first choice and so is stored by
        // deleting the key.
        List<(string Value, string Text)> packOptions = new() { (string.Empty, "Built-in") };

        foreach (string pack in _packs)
        {
            packOptions.Add((pack, pack));
        }

        add("glyphs", new ChoiceLine("Glyph pack", "glyph_pack", packOptions));

        // One group of controller buttons per player; local co-op adds the second.
        int pads = coop ? 2 : 1;

        // Each player gets a header, a reset row and 16 pad rows.
        for (int player = 1; player <= pads; player++)
        {
            // A per-iteration copy, so each pad row's lambdas see their own player and not the
            // loop variable's final value.
            int looked = player;
            string section = "pad" + player;

            add(section, new Header(pads == 1 ? "Controller buttons" : $"Player {player} controller buttons"));
            add(section, new ResetLine("Reset controller buttons", section));

            for (int m = 0; m < PadButtons; m++)
            {
                PadInput button = (PadInput)m;

                // Style and controller family are read each time a label is drawn, so the labels
                // follow the controller that is connected.
                add(section, new PadLine(player, button, () => StyleOf(looked), () => Ps5Of(looked),
                    Engine_TitleGame.Active.PadButtonRole(button)));
            }
        }

        add("mouse", new Header("Mouse"));
        add("mouse", new ChoiceLine("Mouse sensitivity", "mouse_sensitivity", new (string, string)[]
        {
            ("1.0", "1.0 (default)"),
            ("0.25", "0.25"),
            ("0.5", "0.5"),
            ("0.75", "0.75"),
            ("1.25", "1.25"),
            ("1.5", "1.5"),
            ("2.0", "2.0"),
            ("3.0", "3.0"),
        }));
        // The first option, "false", is the default and isn't written to the store.
        add("mouse", new ChoiceLine("Invert camera left and right", "camera_invert_x", new (string, string)[]
        {
            ("false", "Off"),
            ("true", "On"),
        }));
        // Here the default, which is deleted from the store, is "true".
        add("mouse", new ChoiceLine("Keep the cursor in the window in play", "mouse_lock", new (string, string)[]
        {
            ("true", "On"),
            ("false", "Off"),
        }));

        add("keys", new Header("Keyboard and mouse"));
        add("keys", new ResetLine("Reset keyboard and mouse", "keys"));

        // Every KeyLine row shares the same candidate list.
        IReadOnlyList<string> candidates = KeyCandidates();

        foreach (GameInput.KeyAction key in GameInput.KeyActions)
        {
            add("keys", new KeyLine(key.Name, key.Defaults, candidates, key.IsDefault));
        }

        foreach (ModInputUi.Section section in sections)
        {
            // Sections are named "mod:" plus the mod, which their reset rows target.
            string id = "mod:" + section.Mod;

            add(id, new Header(section.Title));
            add(id, new ResetLine("Reset " + section.Title, id));

            foreach (ModInputUi.Row row in section.Rows)
            {
                add(id, new ModLine(row));
            }
        }

        _lines = lines;
    }

    /// <summary>
    /// Responds to a cursor move on one row, either by running a reset or by starting a capture.
    /// </summary>
    public override void Changed(int row, int index)
    {
        if (row >= _lines.Count)
        {
            return;
        }

        Line line = _lines[row];

        // A reset only moves the section's cursors to their defaults; nothing is written until
        // the page is committed.
        if (line is ResetLine reset && index == 1)
        {
            // The reset row itself and other reset rows are skipped. Every other row of the target
            // section goes to its DefaultIndex.
            for (int i = 0; i < _lines.Count; i++)
            {
                if (i != row && (reset.Target == "all" || _lines[i].Section == reset.Target)
                    && _lines[i] is not ResetLine)
                {
                    Engine_TitleGame.Active.SetOptionsCursorIndex(i, _lines[i].DefaultIndex);
                }
            }

            return;
        }

        // Index 0 on a row that can listen starts a capture of that row's kind.
        if (line.Captures is { } kind && index == 0)
        {
            // Caption uses this to show the listening prompt.
            _captureRow = row;

            Engine_UiInputCapture.Begin(kind,
                name =>
                {
                    // Cleared first, whether or not the page is still open.
                    _captureRow = -1;

                    if (Current == this)
                    {
                        // Cursor indices are only set while this page is the current one.
                        int hit = line.IndexOfCaptured(name);

                        // A press the line cannot take puts it back on its default.
                        Engine_TitleGame.Active.SetOptionsCursorIndex(
                            row, hit >= 0 ? hit : line.DefaultIndex);
                    }
                },
                () =>
                {
                    // When the capture is cancelled, the row goes back to its default.
                    _captureRow = -1;

                    if (Current == this)
                    {
                        Engine_TitleGame.Active.SetOptionsCursorIndex(row, line.DefaultIndex);
                    }
                });
        }
    }

    /// <summary>
    /// Writes every row's choice and returns false when the settings write fails.
    /// </summary>
    public override bool Commit(Func<int, int> index)
    {
        // So an open listen cannot write after the settings are saved.
        Engine_UiInputCapture.Cancel();

        // Row keys are distinct, and a key that is set twice keeps the last value.
        Dictionary<string, string> values = new(StringComparer.Ordinal);

        for (int i = 0; i < _lines.Count; i++)
        {
            // Each row writes its own key, or a null when that key should be deleted.
            _lines[i].Store(index.Invoke(i), values);
        }

        // Holds the values to write. The keys in delete are the ones to drop.
        Dictionary<string, string> remove = new(StringComparer.Ordinal);
        List<string> delete = new();

        foreach ((string key, string value) in values)
        {
            if (value is null)
            {
                delete.Add(key);
            }
            else
            {
                remove[key] = value;
            }
        }

        // On failure nothing is reread, and the caller gets false.
        if (!Engine_UiScreenActions.WriteSettings(remove, delete))
        {
            return false;
        }

        // Once written, the input settings are read again so that play uses the new bindings.
        GameInput.RereadControlSettings();

        return true;
    }
}
