using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using System.Globalization;
using Godot;
using Peldelix.Fx;
using Peldelix.Game;
using Peldelix.Host;
using Peldelix.Lighting;
using Peldelix.Ui;

namespace Peldelix.Mods;

/// <summary>
/// The one bridge a Godot mod script talks through. The runtime registers it as
/// the "PeldelixHost" singleton; the script calls it (or connects its signals). Nothing
/// here reaches past a file, a command, or a publish — so no save value moves
/// even when a module sends it nonsense (DOCS/MODS.md, "Godot scripts").
///
/// Values coming back are CLAMPED to the range the input expects before they
/// reach it, so a 3.0 in a 0-2 field can never panic a caller whose contract is
/// an assertion rather than a check (DOCS/MODS.md: "a host value must be clamped
/// to the range the input expects before it reaches a packed two-bit field").
/// </summary>
public partial class PeldelixHost : Node
{
    /// <summary>
    /// A typed word: "-" for nothing, else the URL-safe Base64 of its UTF-8
    /// bytes — no ':' for a name the host splits on. Bounded like the mod
    /// side's `word`; clamped rather than refused, the "a wrong value can waste
    /// work but not break save data" side of the line.
    /// </summary>
    private static string TextWord(string text) =>
        string.IsNullOrEmpty(text)
            ? "-"
            : Convert.ToBase64String(Encoding.UTF8.GetBytes(text.Length > 256 ? text[..256] : text));

    /// <summary>Set a mod's own save value. Anyone may NAME a key; the host
    /// keeps a mod's block from ever reaching the game's save bytes, so this
    /// can PROPOSE a value but never write one (DOCS/MODS.md, "Own save values").</summary>
    public void save_set(string key, long value)
    {
        // Spaces in the key become underscores so it stays one word on the space-split command
        // line. The value is not checked here.
        Post($"save_set {key.Replace(' ', '_')} {value}");
    }

    /// <summary>
    /// Ask a question and return at once; the answer arrives as the "answered"
    /// signal once the game thread has it
    /// (`Peldelix.Host.ModCommands.QueryCommand`, the query round trip). 0 when
    /// the line did not reach the host.
    /// </summary>
    public long query(string what, Godot.Collections.Array args)
    {
        // Pre-increment makes the first id 1, which keeps 0 free to mean "not posted".
        long id = ++_nextQueryId;
        // One format call per line; this runs per query while a script is awake.
        StringBuilder line = (_queryLine ??= new StringBuilder()).Clear()
            .Append("query ").Append(id).Append(' ').Append(what.Replace(' ', '_'));
        int count = args.Count;
        for (int i = 0; i < count; i++)
        {
            line.Append(' ').Append(Arg(args[i]));
        }
        // The id is used up even when the post is refused. The caller then gets 0, and the next
        // query skips that number.
        return Post(line.ToString()) ? id : 0L;
    }

    private long QueryCoopState()
    {
        long id = ++_nextQueryId;
        // The interpolation is formatted with the invariant culture, so the id is printed plainly
        // whatever the thread's locale.
        return Post(string.Create(CultureInfo.InvariantCulture, $"query {id} coop_state")) ? id : 0L;
    }

    /// <summary>
    /// The one Post every mod post goes through, so the limit holds wherever a
    /// line is built from string pieces (set_text's keys and arguments are not
    /// validated names).
    /// </summary>
    private static bool Post(string line)
    {
        // The limit counts UTF-8 bytes, not characters, so a line of non-ASCII text reaches it
        // sooner than its Length suggests. The test is >=, so a line of exactly CommandLimit bytes
        // is refused too.
        if (Encoding.UTF8.GetByteCount(line) >= CommandLimit)
        {
            GD.PushWarning(
                $"[mods] godot: command of {Encoding.UTF8.GetByteCount(line)} bytes is over the {CommandLimit} limit; not posted");
            return false;
        }
        HostBridge.PostModCommand(line);
        return true;
    }

    /// <summary>
    /// "R" with the invariant culture gives the shortest text that parses back to the same float,
    /// always with a '.' point. 1.5f is "1.5" even under a locale that writes "1,5".
    /// </summary>
    private static string Num(float value) => value.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>
    /// A command-line word for a value: the invariant number (a script's float
    /// is normalised here whatever its locale — "." and "-" are what these
    /// lines carry, REF2.INI's point), 0/1 for a bool, the string itself
    /// otherwise.
    /// </summary>
    private static string Arg(Godot.Variant arg)
    {
        switch (arg.VariantType)
        {
            // Bools travel as 0/1, not as "True"/"False".
            case Godot.Variant.Type.Bool: return arg.AsBool() ? "1" : "0";
            case Godot.Variant.Type.Int: return arg.AsInt64().ToString(CultureInfo.InvariantCulture);
            // A script's float is a double, and it is narrowed to float before printing.
            // 1.23456789 goes out as "1.2345679".
            case Godot.Variant.Type.Float: return Num((float)arg.AsDouble());
            // Strings and every other type go through AsString unchanged.
            default: return arg.AsString();
        }
    }

    /// <summary>
    /// The player character's handle (non-zero address bits) — nothing (0)
    /// when no world is open.
    /// </summary>
    public long hero(int player)
    {
        // An unknown player answers 0, the same as "no character".
        return _hero.TryGetValue(player, out long value) ? value : 0L;
    }

    public long local_hero() => _localHero;

    public int cutscene_kinds(int player) => _cutscene.Kinds(player);

    public int cutscene_kinds() => cutscene_kinds(0);

    public bool in_cutscene(int player, int kinds) => _cutscene.In(player, kinds);

    public bool in_cutscene(int player) => in_cutscene(player, ModApi.CutsceneAll);

    public bool in_cutscene() => in_cutscene(0, ModApi.CutsceneAll);

    /// <summary>
    /// Wires/`in_play`: true only while ready to play — a heartbeat is fresh,
    /// the player has a character, and no script-cutscene is running for them
    /// (`Peldelix.Host.ModPlayState`). A player with no character is not in play.
    /// </summary>
    public bool in_play(int player)
    {
        // Player 2 stays 2, and every other number, including 0 and negatives, is read as player
        // 1. Only kind 1 of the cutscene mask is checked here, not the 7 that in_cutscene defaults
        // to.
        return _play.InPlay(hero(player == 2 ? 2 : 1) != 0L, in_cutscene(player == 2 ? 2 : 1, 1));
    }

    /// <summary>
    /// The host's published number table as a Godot dictionary (name -> value).
    /// The table is the single source of truth (`Peldelix.Ui.ModApi.NamedNumbers`),
    /// so the engine's enums and flag words — and every mod_api name set from
    /// them — cannot disagree with the host by construction.
    /// </summary>
    public Godot.Collections.Dictionary constants()
    {
        Godot.Collections.Dictionary result = new Godot.Collections.Dictionary();
        // If two entries share a name, the later one overwrites the earlier.
        foreach ((string name, int value) in ModApi.NamedNumbers)
        {
            result[name] = value;
        }
        return result;
    }

    /// <summary>
    /// The print and the menu icon for a spell number in whichever engine is
    /// running (tag and icon path, '\' separators on both — Godot's loaders
    /// resolve them, the host's texture names want them). Empty for a number
    /// the running engine has none for, so a mod can probe without failing a
    /// switch arm.
    /// </summary>
    public Godot.Collections.Dictionary spell_info(int type)
    {
        (string Tag, string Icon)? info = ModSpells.Info(type);
        // An unknown number gives an empty dictionary, never null.
        return info is { } value
            ? new Godot.Collections.Dictionary { ["name_tag"] = value.Tag, ["icon"] = value.Icon }
            : new Godot.Collections.Dictionary();
    }

    public int coop_mode()
    {
        return _coopMode;
    }

    /// <summary>
    /// Player 0, or -1 while no menu exists at all: an unmirrored two-player
    /// world draws one for the first player only (the host's Player = 0,
    /// active = 100 screens), a mirrored world draws one per player.
    /// </summary>
    public int menu_player() => _menuPlayer;

    /// <summary>
    /// Edit the shared world? A two-player world lets only player one drive
    /// the shared scene; player two's world work is not reproducible from one
    /// client (its per-node spin state is not on the wire), so it reports
    /// false there and mods are steered to their player one machinery instead
    /// (Controller.WorldHere).
    /// </summary>
    public bool world_here()
    {
        return _coopMode != 3;
    }

    /// <summary>
    /// Does this player's character exist here at all, so the mod should run
    /// its work for them? A server runs the whole team; a joined client its
    /// own player's alone. Player 1 and 2 are the asks; anything else answers
    /// false. Synthetic: the Controller's RunModPass gate is the source (it
    /// covers the unsolicited messages too).
    /// </summary>
    public bool player_here(int player)
    {
        // Any other player number is refused before the mode is looked at.
        if (player != 1 && player != 2)
        {
            return false;
        }
        // Mode 2 keeps only player 1 and mode 3 only player 2. Every other mode keeps both.
        return _coopMode switch
        {
            2 => player == 1,
            3 => player == 2,
            _ => true,
        };
    }

    /// <summary>
    /// The world object a handle names as a Node3D, null when that object is
    /// not on screen.
    /// </summary>
    public Node3D node_for(long handle)
    {
        // Only a positive value that fits 32 bits is accepted, so the uint cast below cannot wrap.
        // Otherwise 0x100000001 would become handle 1.
        if (handle <= 0 || handle > 0xFFFFFFFFL)
        {
            return null;
        }
        uint address = HostBridge.ModHandleAddress((uint)handle);
        // Both an address of 0 and the absence of a current entity set give null.
        return address != 0u
            ? GameEntities.Current?.NodeFor(address)
            : null;
    }


    /// <summary>
    /// The mods running under the host, loaded ones first — the human's own
    /// view on the title menu (Grid.Offer's heading), every mod alongside it.
    /// </summary>
    public Godot.Collections.Array<string> mods()
    {
        // A fresh array is built from EnabledMods on each call, so edits a script makes to it do
        // not reach that list.
        return new Godot.Collections.Array<string>(EnabledMods);
    }

    /// <summary>
    /// A named figure the host keeps, for the other modules to read back by
    /// the same name — the host treats it as a string and keeps the last (see
    /// ModApi.cs, "Talking between modules"). Only the key's spaces are
    /// converted to underscores so names reach a mod in the simple word
    /// shape the host splits a command on.
    /// </summary>
    public void publish(string key, float value)
    {
        Post("publish " + key.Replace(' ', '_') + " " + Num(value));
    }

    /// <summary>
    /// Open one of the mod menus (Eng_UiModMenus.cs) for a player, raising its
    /// modal over the menu drawn under it (REF2.MENU '04AC4 / '04AD4). Absent
    /// name -> no, and no widget moves.
    /// </summary>
    public bool open_menu(string name, long player)
    {
        // The long is clamped before it is narrowed to int, so it can never wrap. 5 becomes 2, -1
        // becomes 0, and 0x100000001 becomes 2 instead of 1. Every player argument below follows
        // the same rule.
        return Engine_UiModMenus.OpenFor(name, (int)Math.Clamp(player, 0L, 2L));
    }

    public bool open_menu(string name) => open_menu(name, 0L);

    /// <summary>
    /// Put rows into a mod menu by hand — the form the host draws without a
    /// table. Each element is a row tag or a dictionary this engine reads:
    /// {"name": tag, "label": tag, "command": a registered host command or ""
    /// for a title, "ghosted": bool}.
    /// </summary>
    public void set_menu_rows(string menu, Godot.Collections.Array rows, long player)
    {
        var params_ = new List<Engine_UiModRows.Stated>();
        // Cell reads whatever record holds, so record must be set before any Cell call for that
        // cell.
        Godot.Collections.Dictionary record = null;
        foreach (Variant cell in rows)
        {
            if (cell.VariantType == Variant.Type.Dictionary)
            {
                record = cell.AsGodotDictionary();
                // "name" is preferred and "label" is the fallback. A row with neither is dropped,
                // not drawn blank.
                string title = Cell("name") is { Length: > 0 } name ? name : Cell("label");
                if (title.Length == 0)
                {
                    continue;
                }
                string command = Cell("command");
                // An empty command is passed as null, which makes the row a title. Ghosted holds
                // only when the key is present and reads as true.
                params_.Add(new Engine_UiModRows.Stated(title, Cell("label"),
                    command is { Length: > 0 } ? command : null,
                    record.TryGetValue("ghosted", out Variant ghost) && ghost.AsBool()));
            }
            else
            {
                // A plain cell is taken by its string form and serves as both the row's name and
                // its label. Empty cells are skipped.
                string tag = cell.AsString();
                if (!string.IsNullOrEmpty(tag))
                {
                    params_.Add(new Engine_UiModRows.Stated(tag, tag, null, false));
                }
            }
        }

        Engine_UiModRows.Set(menu, params_, (int)Math.Clamp(player, 0L, 2L));

        string Cell(string key) => record.TryGetValue(key, out Variant value) ? value.AsString() : "";
    }

    public void set_menu_rows(string menu, Godot.Collections.Array rows)
    {
        set_menu_rows(menu, rows, 0L);
    }

    /// <summary>
    /// Open one of the game's own menu screens on the host — its building
    /// function running with game list code, so the screen is the game's own in
    /// every fact (DOCS/MODS.md, "Mod menus"). Unknown screen or an
    /// uncovered build state -> no, and nothing opens.
    /// </summary>
    public bool open_screen(long screen, long player)
    {
        // The && short-circuits, so a screen outside 1..0xFFFFFFFF never reaches OpenScreen and is
        // never cast.
        return screen is > 0 and <= 0xFFFFFFFFL
            && Engine_UiModRows.OpenScreen((uint)screen, (int)Math.Clamp(player, 0L, 2L));
    }

    public bool open_screen(long screen) => open_screen(screen, 0L);

    /// <summary>
    /// Build a host menu source from a script's rows method (DOCS/MODS.md,
    /// "Scripts"): the method is called with the source's argument on every
    /// rebuild and answers an array of row dictionaries (Eng_UiMenuSources.cs).
    /// Returns false without effect for a name that is empty or taken by a game
    /// source — the name is the token a driven menu puts in rows
    /// (`{ "command": "source:NAME" }`).
    /// </summary>
    public bool register_source(string name, Godot.Variant rows)
    {
        Callable source = ModScriptCallable.Of(rows);
        // Whitespace-only names are refused along with empty ones. The comparison with game names
        // is exact.
        if (string.IsNullOrWhiteSpace(name) || Engine_UiMenuSources.IsGameSource(name))
        {
            return false;
        }
        // The callback runs again on every rebuild, so the script is called as often as the menu
        // rebuilds.
        Engine_UiMenuSources.Register(name, argument =>
        {
            var rows_ = new List<Engine_UiMenuSources.Row>();
            // If the script object behind the callable has been freed, the source yields no rows
            // instead of calling into it. A callable with no target is still called.
            if (source.Target is { } target && !GodotObject.IsInstanceValid(target))
            {
                return rows_;
            }
            Variant produced = source.Call(argument);
            // An answer that is not an array yields an empty source, not an error.
            if (produced.VariantType != Variant.Type.Array)
            {
                return rows_;
            }
            foreach (Variant cell in produced.AsGodotArray())
            {
                if (cell.VariantType != Variant.Type.Dictionary)
                {
                    continue;
                }
                var record = cell.AsGodotDictionary();
                string tag = Record(record, "name");
                // Only dictionaries with a non-empty "name" become rows.
                if (tag.Length > 0)
                {
                    string command = Record(record, "command");
                    // The label falls back to the tag, the rating to 11, and "counted" to true
                    // when the key is absent. A "counted" that is present but not a bool reads as
                    // false.
                    rows_.Add(new Engine_UiMenuSources.Row(tag, Record(record, "label", tag),
                        Record(record, "icon"), 0, 0u, Number(record, "rating", 11), false,
                        Flag(record, "ghosted"), command.Length > 0 ? command : null, Record(record, "group"),
                        Record(record, "group"), false, Flag(record, "emphasised"),
                        !record.ContainsKey("counted") || Flag(record, "counted"), Flag(record, "unviewed"),
                        Engine_UiMenuConstants.Emphasis.None, false, false, 0u));
                }
            }
            return rows_;

            static string Record(Godot.Collections.Dictionary record, string key, string fallback = "")
            {
                return record.TryGetValue(key, out Variant value) ? value.AsString() : fallback;
            }

            static bool Flag(Godot.Collections.Dictionary record, string key)
            {
                // Only a real bool true counts. 1 or "true" read as false.
                return record.TryGetValue(key, out Variant value)
                    && value.VariantType == Variant.Type.Bool
                    && value.AsBool();
            }

            static int Number(Godot.Collections.Dictionary record, string key, int fallback)
            {
                // Ints and floats are both accepted. Anything else takes the fallback.
                return record.TryGetValue(key, out Variant value)
                    && value.VariantType is Variant.Type.Int or Variant.Type.Float
                    ? value.AsInt32()
                    : fallback;
            }
        });
        return true;
    }

    /// <summary>
    /// Register a script condition the host may read as a Row's condition
    /// word "script:NAME". Returns false for a name that is empty or
    /// shadowed by a game condition (DOCS/MODS.md, "Row conditions").
    /// </summary>
    public bool register_condition(string name, Godot.Variant holds)
    {
        Callable condition = ModScriptCallable.Of(holds);
        // Array.IndexOf is an exact, case-sensitive match against the game's condition names.
        if (string.IsNullOrWhiteSpace(name)
            || Array.IndexOf(Engine_UiRowConditions.Game, name) >= 0)
        {
            return false;
        }
        Engine_UiRowConditions.Register(name, () =>
        {
            // A freed script's condition reads as not holding, and the script is not called.
            if (condition.Target is { } target && !GodotObject.IsInstanceValid(target))
            {
                return false;
            }
            Variant result = condition.Call();
            // Only a bool true holds. A number or nil answer reads as false.
            return result.VariantType == Variant.Type.Bool && result.AsBool();
        });
        return true;
    }

    /// <summary>
    /// Register a mod command a host row may run by name
    /// (Eng_UiCommands). The handler answers false to refuse; any other
    /// answer counts as done. With with_row the handler hears the argument
    /// and one dictionary describing the row and its subject.
    /// </summary>
    public bool register_command(String verb, Godot.Variant handler)
    {
        return register_command(verb, handler, false);
    }

    public bool register_command(String verb, Godot.Variant handler, bool with_row)
    {
        Callable command = ModScriptCallable.Of(handler);
        return Engine_UiCommands.Register(
            new Engine_UiVerb(verb, verb, "a Godot script's verb", Array.Empty<Engine_UiCommandList>(), "godot"),
            (argument, context) =>
            {
                // A freed script refuses the command instead of being called.
                if (command.Target is { } target && !GodotObject.IsInstanceValid(target))
                {
                    return Engine_UiCommandResult.Refused("the script that registered it is gone");
                }
                Variant answer;
                if (with_row)
                {
                    ModRowSubject.Subject subject = ModRowSubject.Of(context.Row, context.RowCommand);
                    var record = new Godot.Collections.Dictionary
                    {
                        ["menu"] = context.Menu,
                        ["row"] = context.Row,
                        ["player"] = (long)(context.Player is 1 or 2 ? context.Player : Engine_UiModMenus.MenuPlayer),
                        ["mod"] = context.Mod,
                        ["command"] = context.RowCommand,
                        ["button"] = context.Button,
                        ["subject_kind"] = subject.Kind,
                        ["definition"] = subject.Definition,
                        ["spell"] = (long)subject.Spell,
                    };
                    answer = command.Call(argument, record);
                }
                else
                {
                    // Without with_row the handler gets four positional arguments: argument, menu,
                    // row and player.
                    answer = command.Call(argument, context.Menu, context.Row, (long)context.Player);
                }
                // Only an actual bool false refuses. Nil, a number or a string counts as done.
                // This is the reverse of register_condition, where only a bool true holds.
                return answer.VariantType != Variant.Type.Bool || answer.AsBool()
                    ? Engine_UiCommandResult.Done
                    : Engine_UiCommandResult.Refused("the script's handler answered false");
            });
    }

    /// <summary>
    /// Raise a message box for a player (Eng_UiModBoxes.cs). buttons is one
    /// array of labels: two or fewer is the game's own pair shape (REF2.MENU
    /// '052BB/'05309), more than two opens a menu box whose cancel (B)
    /// answers -1; either way the pick arrives through the menu_box_answered
    /// signal.
    /// </summary>
    public long message_box(string title, string text, Godot.Collections.Array<string> buttons, long player)
    {
        long id = NextBoxId();
        // The box may answer after this node is freed, so the signal is emitted only while the
        // host is still valid.
        Action<int> answered = button =>
        {
            if (GodotObject.IsInstanceValid(this))
            {
                EmitSignal(SignalName.menu_box_answered, id, (long)button);
            }
        };
        // More than two labels open a cancelable menu box, and MenuOptions keeps the first 16.
        if (buttons.Count > 2)
        {
            Engine_UiModBoxes.MenuBox((uint)id, (int)Math.Clamp(player, 0L, 2L), title, text, MenuOptions(buttons), true,
                answered, true);
        }
        else
        {
            // Missing labels are passed as null. With at most two buttons here, the pair flag is
            // true only for exactly two.
            Engine_UiModBoxes.Raise((uint)id, (int)Math.Clamp(player, 0L, 2L), title, text,
                buttons.Count > 0 ? buttons[0] : null,
                buttons.Count > 1 ? buttons[1] : null, buttons.Count >= 2,
                answered);
        }
        return id;
    }

    public long message_box(string title, string text, Godot.Collections.Array<string> buttons)
    {
        return message_box(title, text, buttons, 0L);
    }

    /// <summary>
    /// Ids run up to 0xFFFFFF and then restart at 0x800000, so after the first wrap they stay in
    /// 0x800000..0xFFFFFF. They always fit 24 bits, so the (uint) casts in the callers never wrap.
    /// After 0xFFFFFF comes 0x800000. message_box, notice and menu_box share this one counter.
    /// </summary>
    private long NextBoxId()
    {
        if (++_nextBoxId > 0xFFFFFFL)
        {
            _nextBoxId = 0x800000L;
        }
        return _nextBoxId;
    }

    private static List<string> MenuOptions(Godot.Collections.Array<string> options)
    {
        var list = new List<string>();
        foreach (string option in options)
        {
            // The check comes before Add, so exactly 16 are kept and the warning is pushed once.
            if (list.Count == 16)
            {
                GD.PushWarning($"[mods] godot: a menu box takes {16} options; the rest are dropped");
                break;
            }
            list.Add(option);
        }
        return list;
    }

    /// <summary>
    /// The player's configured language's text for a key (Eng_ModBridges.cs's
    /// text_requested/text_ready answer loop): the mod's own language file
    /// through LANGUAGE.NDX's vocabulary, REF2.ZBD as fallback, the key
    /// itself when no language has it.
    /// </summary>
    /// <param name="args">positional arguments, each passed as its string form</param>
    public string text(string key, Godot.Collections.Array args)
    {
        List<string> arguments = new List<string>(args.Count);
        foreach (Godot.Variant value in args)
        {
            arguments.Add(value.AsString());
        }
        return ModText.Text(key, arguments);
    }

    public string text(string key) => ModText.Text(key, (IReadOnlyList<string>)null);

    /// <summary>
    /// A notice the player reads and dismisses at their own pace, returning
    /// its id at once — the box's outcome arrives later as the notice_done
    /// signal (not to `mod_event`; a game pause keeps it). Seconds is the
    /// auto-dismiss: 0 (or not given) waits for the player, otherwise the box
    /// times itself out after that many world seconds if the player has not
    /// answered first.
    /// </summary>
    public long notice(string title, string text, double seconds, long player)
    {
        long id = NextBoxId();
        // NaN or infinity means "wait for the player". Other values are clamped to 0..600, so 900
        // becomes 600 and -5 becomes 0.
        Engine_UiModBoxes.Notice((uint)id, (int)Math.Clamp(player, 0L, 2L), title, text,
            double.IsFinite(seconds) ? (float)Math.Clamp(seconds, 0d, 600d) : 0f,
            outcome =>
            {
                if (GodotObject.IsInstanceValid(this))
                {
                    EmitSignal(SignalName.notice_done, id, (long)outcome);
                }
            });
        return id;
    }

    public long notice(string title, string text, double seconds)
    {
        return notice(title, text, seconds, 0L);
    }

    public long notice(string title, string text)
    {
        return notice(title, text, 0d, 0L);
    }

    /// <summary>
    /// A vertical option list with letter shortcuts that answers via the
    /// menu_box_answered signal. cancelable lets B answer -1.
    /// </summary>
    public long menu_box(string title, string text, Godot.Collections.Array<string> options, long player, bool cancelable)
    {
        long id = NextBoxId();
        Engine_UiModBoxes.MenuBox((uint)id, (int)Math.Clamp(player, 0L, 2L), title, text, MenuOptions(options), cancelable,
            option =>
            {
                if (GodotObject.IsInstanceValid(this))
                {
                    EmitSignal(SignalName.menu_box_answered, id, (long)option);
                }
            }, false);
        return id;
    }

    public long menu_box(string title, string text, Godot.Collections.Array<string> options, long player)
    {
        return menu_box(title, text, options, player, true);
    }

    public long menu_box(string title, string text, Godot.Collections.Array<string> options)
    {
        return menu_box(title, text, options, 0L, true);
    }

    /// <summary>
    /// Mod menu box answers relay as "mod_menu_box" events:
    /// { id, option (-1 on cancel), player }.
    /// </summary>
    internal void RaiseModMenuBox(uint id, int option, int player)
    {
        var record = new Godot.Collections.Dictionary
        {
            ["id"] = (long)id, ["option"] = (long)option, ["player"] = (long)player,
        };
        // The specific signal comes first, then the catch-all mod_event with the same dictionary.
        EmitSignal(SignalName.mod_menu_box, record);
        EmitSignal(SignalName.mod_event, "mod_menu_box", record);
    }

    /// <summary>
    /// A notice's outcome, relayed as "mod_notice": { id, outcome, player }.
    /// </summary>
    internal void RaiseModNotice(uint id, int outcome, int player)
    {
        var record = new Godot.Collections.Dictionary
        {
            ["id"] = (long)id,
            ["outcome"] = (long)outcome,
            ["player"] = (long)player,
        };
        EmitSignal(SignalName.mod_notice, record);
        EmitSignal(SignalName.mod_event, "mod_notice", record);
    }
    /// <summary>
    /// Publish one script-drawn setting change with its COMMITTED value
    /// through the setting_changed signal, emitted deferred onto the scene
    /// tree's main thread.
    /// </summary>
    internal void RaiseSettingChanged(string key, float value)
    {
        // Deferred, so the emit happens on the main thread whatever thread reported the change.
        // key and value are captured as they are now.
        Callable.From(() => EmitSignal(SignalName.setting_changed, key, value)).CallDeferred();
    }

    internal void RaiseModMessageBox(uint id, int button, int player)
    {
        var record = new Godot.Collections.Dictionary
        {
            ["id"] = (long)id, ["button"] = (long)button, ["player"] = (long)player,
        };
        EmitSignal(SignalName.mod_message_box, record);
        EmitSignal(SignalName.mod_event, "mod_message_box", record);
    }

    /// <summary>
    /// A mod menu row's asker: the handler hears the CONCRETE subject
    /// (kind, definition, spell) and may answer with a different command to run
    /// instead, or set "cancel". Returns (cancel, command): cancel refuses the
    /// row, otherwise command is the one the host runs.
    /// </summary>
    internal (bool Cancel, string Command) RaiseModMenuRow(string menu, string row, int player, string mod, string command = "", string button = "")
    {
        ModRowSubject.Subject subject = ModRowSubject.Of(row, command);
        var record = new Godot.Collections.Dictionary
        {
            ["menu"] = menu, ["row"] = row, ["player"] = (long)player, ["mod"] = mod,
            ["command"] = command ?? string.Empty,
            ["button"] = button ?? string.Empty,
            ["subject_kind"] = subject.Kind,
            ["definition"] = subject.Definition,
            ["spell"] = (long)subject.Spell,
        };
        // Handlers answer by writing "cancel" or "command" into this same dictionary, which both
        // emits share. It is read back only after both emits return, so only connections that run
        // during EmitSignal can answer, and the last handler to write a key wins.
        EmitSignal(SignalName.mod_menu_row, record);
        EmitSignal(SignalName.mod_event, "mod_menu_row", record);
        // Only a real bool true cancels. 1, "true" or a missing key let the row run.
        bool cancel = record.TryGetValue("cancel", out Variant value)
            && value.VariantType == Variant.Type.Bool && value.AsBool();
        // "command" was pre-filled with the row's own command, so an untouched record runs the
        // original. A value that is not a string is ignored and also falls back to the original.
        string answer = record.TryGetValue("command", out value) && value.VariantType == Variant.Type.String
            ? value.AsString()
            : command ?? string.Empty;
        return (cancel, answer);
    }

    /// <summary>
    /// Open/close/change of one host menu screen: { screen, player, host, open }.
    /// </summary>
    internal void RaiseHostScreen(uint screen, int player, bool open)
    {
        var record = new Godot.Collections.Dictionary
        {
            ["screen"] = (long)screen, ["player"] = (long)player,
            ["host"] = true, ["open"] = open,
        };
        EmitSignal(SignalName.menu_screen, record);
        EmitSignal(SignalName.mod_event, "menu_screen", record);
    }

    public long play_fx(string name, float x, float y, float z, Godot.Collections.Dictionary options)
    {
        return PlayFx(name, new Vector3(x, y, z), 0u, options);
    }

    public long play_fx_on(string name, long handle, Godot.Collections.Dictionary options)
    {
        // An attached effect ignores the position. A handle outside 1..0xFFFFFFFF answers 0
        // without playing.
        return handle is > 0 and <= 0xFFFFFFFFL ? PlayFx(name, Vector3.Zero, (uint)handle, options) : 0L;
    }

    public bool stop_fx(long id)
    {
        return id is > 0 and <= 0xFFFFFFFFL && Engine_FxPlayer.Stop((uint)id);
    }

    /// <summary>
    /// A dynamic world light on this player's machine, returning its id (0
    /// when the host refuses). `target` is a node handle or a world position;
    /// options may carry "offset" (world-unit offset from the target), "at"
    /// (a named point on the node), "flicker", "direction", "cone" and
    /// "attenuation".
    /// </summary>
    public long light(Godot.Variant target, Godot.Variant color, double energy, double range, Godot.Collections.Dictionary options)
    {
        // A Vector3 or an array of at least three numbers is read. Anything else becomes zero.
        static Vector3 Triple(Variant value)
        {
            if (value.VariantType != Variant.Type.Vector3
                && value.VariantType == Variant.Type.Array
                && value.AsGodotArray() is { Count: >= 3 } array)
            {
                return new Vector3((float)array[0].AsDouble(), (float)array[1].AsDouble(), (float)array[2].AsDouble());
            }
            return value.VariantType == Variant.Type.Vector3 ? value.AsVector3() : Vector3.Zero;
        }

        // A value that is not a number becomes 0, not an error.
        static float Number(Variant value)
        {
            return value.VariantType is
                Variant.Type.Int or
                Variant.Type.Float ? (float)value.AsDouble() : 0f;
        }

        uint handle = 0;
        Vector3 position = Vector3.Zero;
        switch (target.VariantType)
        {
            case Variant.Type.Int or Variant.Type.Float:
                // Signed values inside the range cast across unchanged and
                // out-of-range ones refuse here instead of wrapping out of it.
                double numeric = target.AsDouble();
                // Zero and negatives are refused. A fraction is truncated by the cast, so 12.7
                // names handle 12.
                if (numeric <= 0d || numeric > 4294967295d)
                {
                    return 0;
                }
                handle = (uint)numeric;
                break;
            case Variant.Type.Vector3:
                position = target.AsVector3();
                break;
            // An array with fewer than three elements fails the guard and falls to default, which
            // refuses.
            case Variant.Type.Array when target.AsGodotArray() is { Count: >= 3 } array:
                position = new Vector3((float)array[0].AsDouble(), (float)array[1].AsDouble(), (float)array[2].AsDouble());
                break;
            default:
                return 0;
        }

        // A Color loses its alpha here. Any unreadable color falls back to white.
        Vector3 colorV = color.VariantType == Variant.Type.Vector3
            ? color.AsVector3()
            : color.VariantType == Variant.Type.Color ? new Vector3(color.AsColor().R, color.AsColor().G, color.AsColor().B)
            : color.VariantType == Variant.Type.Array && color.AsGodotArray() is { Count: >= 3 } rv
                ? new Vector3((float)rv[0].AsDouble(), (float)rv[1].AsDouble(), (float)rv[2].AsDouble()) : new Vector3(1f, 1f, 1f);
        Vector3 offset = Vector3.Zero, dir = Vector3.Zero;
        string at = string.Empty;
        float flicker = 0f, cone = 0f, atten = 0f;
        // options is null when the four-argument overload is used, and every option then keeps its
        // zero default.
        if (options is not null)
        {
            if (options.TryGetValue("offset", out Variant value)) { offset = Triple(value); }
            // "at" is used only when it is a string.
            if (options.TryGetValue("at", out value) && value.VariantType == Variant.Type.String) { at = value.AsString(); }
            if (options.TryGetValue("flicker", out value)) { flicker = Number(value); }
            if (options.TryGetValue("direction", out value)) { dir = Triple(value); }
            if (options.TryGetValue("cone", out value)) { cone = Number(value); }
            if (options.TryGetValue("attenuation", out value)) { atten = Number(value); }
        }
        return Engine_ModLights.Place(handle, position,
            new Color(colorV.X, colorV.Y, colorV.Z), (float)energy, (float)range, offset, at, flicker,
            dir, cone, atten);
    }

    public long light(Godot.Variant target, Godot.Variant color, double energy, double range)
    {
        return light(target, color, energy, range, null);
    }

    /// <summary>
    /// Remove a dynamic light early (its id from light). False for an id
    /// the renderer does not hold.
    /// </summary>
    public bool light_remove(long id)
    {
        return id is > 0 and <= 0xFFFFFFFFL && Engine_ModLights.Remove((uint)id);
    }

    /// <summary>
    /// One mod<->mod message (DOCS/MODS.md, "Mod-to-mod messaging"): mod and
    /// name are words (no spaces, at most 32 characters), the payload at most
    /// 256 bytes; empty or over-long arguments, or a solo-mode call, refuse
    /// without posting.
    /// </summary>
    public bool send_to_partner(string mod, string name, string payload)
    {
        // Modes below 2 refuse. The 32 limits count characters, not bytes.
        if (_coopMode < 2 || string.IsNullOrEmpty(mod) || string.IsNullOrEmpty(name)
            || mod.Length > 32 || name.Length > 32 || mod.Contains(' ') || name.Contains(' '))
        {
            return false;
        }
        // A null payload is sent as empty.
        byte[] data = Encoding.UTF8.GetBytes(payload ?? string.Empty);
        // The 256 limit is on UTF-8 bytes before encoding. 256 bytes become 344 Base64 characters,
        // and Post can still refuse the whole line against CommandLimit.
        if (data.Length > 256) { return false; }
        return Post($"partner_send {mod} {name} {Convert.ToBase64String(data)}");
    }

    public bool send_to_partner(string mod, string name)
    {
        return send_to_partner(mod, name, "");
    }

    /// <summary>
    /// The host's light table as array entries: each is a dictionary with
    /// id, entity (0 a free light, else the entity's address), cone, dx, dy,
    /// dz (direction), r, g, b, energy, range, x, y, z (world). Includes every
    /// script's lights, not just the caller's.
    /// </summary>
    public Godot.Collections.Array<Godot.Collections.Dictionary> lights()
    {
        var result = new Godot.Collections.Array<Godot.Collections.Dictionary>();
        // Every script's lights are listed, not just the caller's.
        foreach ((uint id, uint entity, Color color, float energy, float range, Vector3 position, float cone, Vector3 dir) in Engine_ModLights.All())
        {
            result.Add(new Godot.Collections.Dictionary
            {
                ["id"] = (long)id, ["entity"] = (long)entity,
                ["cone"] = cone, ["dx"] = dir.X, ["dy"] = dir.Y, ["dz"] = dir.Z,
                ["r"] = color.R, ["g"] = color.G, ["b"] = color.B,
                ["energy"] = energy, ["range"] = range, ["x"] = position.X, ["y"] = position.Y, ["z"] = position.Z,
            });
        }
        return result;
    }
    /// <param name="text">the label under the icon's pin.</param>
    public long mark(Godot.Variant target, string icon, string text, long player)
    {
        uint handle = 0;
        Vector3 position = Vector3.Zero;
        switch (target.VariantType)
        {
            case Variant.Type.Int or Variant.Type.Float:
                double numeric = target.AsDouble();
                if (numeric <= 0d || numeric > 4294967295d)
                {
                    return 0;
                }
                handle = (uint)numeric;
                break;
            case Variant.Type.Vector3:
                position = target.AsVector3();
                break;
            case Variant.Type.Array when target.AsGodotArray() is { Count: >= 3 } array:
                position = new Vector3((float)array[0].AsDouble(), (float)array[1].AsDouble(), (float)array[2].AsDouble());
                break;
            default:
                return 0;
        }
        // Null icon and null text are sent as empty strings.
        return Engine_HudModMarkers.Add((int)Math.Clamp(player, 0L, 2L), handle, position,
            icon ?? string.Empty, text ?? string.Empty);
    }

    public long mark(Godot.Variant target, string icon, string text)
    {
        return mark(target, icon, text, 0L);
    }

    public long mark(Godot.Variant target, string icon)
    {
        return mark(target, icon, "", 0L);
    }

    public bool unmark(long id)
    {
        return id is > 0 and <= 0xFFFFFFFFL && Engine_HudModMarkers.Remove((uint)id);
    }

    /// <summary>
    /// mark with options (docs/mods.md, "Markers"): options["meter"] =
    /// dictionary(value, max, style) under it — the same vocabulary as
    /// set_meter.
    /// </summary>
    public long mark(Godot.Variant target, string icon, string text, long player, Godot.Collections.Dictionary options)
    {
        long id = mark(target, icon, text, player);
        // The meter is applied only when the marker was placed, meaning id is non-zero, and only
        // when "meter" is a dictionary.
        if (id != 0 && options is not null
            && options.TryGetValue("meter", out Variant value) && value.VariantType == Variant.Type.Dictionary)
        {
            Godot.Collections.Dictionary meter = value.AsGodotDictionary();
            // A missing value or max is sent as 0, and a missing style as empty.
            mark_meter(id,
                meter.TryGetValue("value", out Variant v) ? v.AsDouble() : 0d,
                meter.TryGetValue("max", out Variant max) ? max.AsDouble() : 0d,
                meter.TryGetValue("style", out Variant style) ? style.AsString() : string.Empty);
        }
        return id;
    }
}
