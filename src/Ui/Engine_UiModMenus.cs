using System.Text;
using Godot;
using Peldelix.Core;
using Peldelix.Host;
using Peldelix.Mods;

namespace Peldelix.Ui {
    // The two actions a mod's row can name ("" | "Opens:<menu>" | "Mod:lua:<function>"),
    // run over this element's own tree.
    //
    //   "Opens:<menu>"        the named menu is built from whichever ui/templates.json
    //                         declares it and opened on this view, "Back" closing it again
    //   "Mod:lua:<function>"  that Lua function is called on the host through Peldelix._menu_row
    //
    // A row with an "Opens" and no children of its own opens immediately; any other press is
    // raised to the row's handlers first, and their answer decides.
    public static class Engine_UiModMenus {

        // The view that processed input last, the list bound into it and the frame it did so on.
        private static Engine_FrontEndMenuView _focus;
        private static Engine_UiCommandList _focusList;
        private static ulong _focusFrame;
        private static string _focusRoot = string.Empty;

        // The player a row's press answers for when nothing names another.
        public static int MenuPlayer => Engine_TitleGame.Active.MenuPlayer;

        // Called by the view that processes input this frame.
        public static void Focus(Engine_FrontEndMenuView view, string rootMenu,
                                 Engine_UiCommandList list) {
            _focus = view;
            _focusRoot = rootMenu;
            _focusList = list;
            // Stamped with the frame so Focused can drop a view that has stopped calling this.
            _focusFrame = Godot.Engine.GetProcessFrames();
            // A named menu — opened by name, or held on its own screen — refreshes its rows
            // from its template's sources.
            string openedNamed = view.OpenedMenuName
                ?? (view == _standaloneView ? _standaloneMenu : null);
            // This runs on every frame the view takes input, so the view is redrawn only when
            // RefreshSources returns true.
            if (openedNamed != null && view.Menu is { } openedNamedMenu
                    && Engine_UiTemplates.Menu(openedNamed) is { } openedTemplate
                    && openedTemplate.RefreshSources(openedNamedMenu)) view.Refresh();
        }
        public static Engine_UiCommandList? FocusedList =>
            Focused != null ? _focusList : null;
        /// <summary>
        /// Live only if the Godot object has not been freed, is visible in the tree, and called
        /// Focus this frame or the one before.
        /// </summary>
        private static Engine_FrontEndMenuView Focused =>
            _focus != null && GodotObject.IsInstanceValid(_focus)
                    && _focus.IsVisibleInTree()
                    && Godot.Engine.GetProcessFrames() - _focusFrame <= 1
                ? _focus : null;

        // ---------- the mod's own front ends ----------

        // Opens `menu` for `player`: on the focused view when one is up this frame, otherwise
        // it is requested to open on its own screen. A menu for a player not played on this
        // machine is not opened here.
        public static bool OpenFor(string menu, int player) {
            // This is checked before the template lookup, so another machine's menu gives no
            // missing-template warning.
            if (!Engine_UiModBoxes.PlayedHere(player)) {
                GD.Print($"[mod-menus] '{menu}' is for player {player}, who is played on the "
                       + "other machine — not opened here");
                return false;
            }
            if (Engine_UiTemplates.Menu(menu) == null) {
                GD.PushWarning("[mod-menus] no menu '" + menu + "' in any ui/templates.json; "
                             + "nothing opens");
                return false;
            }
            if (Focused is { } focused) return Open(focused, menu);  // the view that is up
            // A later request replaces one that has not been taken yet. The call returns true even
            // though the menu is not open yet.
            _requested = new Standalone(menu, Engine_UiModBoxes.Resolve(player));
            GD.Print($"[mod-menus] '{menu}' asked for with no list up — it opens on its own");
            return true;
        }

        // The menu asked for with no view up, taken once by whatever opens it on its own screen.
        public static Standalone? TakeStandalone() { var s = _requested; _requested = null; return s; }
        /// <summary>
        /// The view is recorded so that PlayerFor and Focus recognise it as the standalone one.
        /// </summary>
        public static void StandaloneOpened(Engine_FrontEndMenuView view, string menu, int player) {
            _standaloneView = view;
            _standalonePlayer = player;
            _standaloneMenu = menu;
            GD.Print($"[mod-menus] '{menu}' opened on its own for player {player} — "
                   + $"{view.Menu?.Visible.Count ?? 0} row(s)");
        }
        /// <summary>
        /// _standalonePlayer is left as it is; PlayerFor reads it only while _standaloneView
        /// matches.
        /// </summary>
        public static void StandaloneClosed(string menu) {
            _standaloneView = null;
            _standaloneMenu = null;
            GD.Print($"[mod-menus] '{menu}' closed");
        }
        private static Standalone? _requested;
        private static Engine_FrontEndMenuView _standaloneView;  // the element holding the screen
        private static int _standalonePlayer;                    // the player it was opened for
        private static string _standaloneMenu;                   // the template it holds

        public readonly record struct Standalone(string Menu, int Player);

        // The player a press on `view` answers for: the one its standalone menu was opened
        // for, MenuPlayer otherwise.
        private static int PlayerFor(Engine_FrontEndMenuView view) {
            // Compared by reference. Any other view answers for MenuPlayer.
            return view == _standaloneView ? _standalonePlayer : MenuPlayer;
        }

        // Opens `menu` for the player at this machine.
        public static bool OpenOnFocus(string menu) => OpenFor(menu, 0);

        // Build `menu` from any ui/templates.json and open it on `view`.
        public static bool Open(Engine_FrontEndMenuView view, string menu) {
            // Looked up again because the verbs call this directly with a view of their own.
            Engine_UiMenuTemplate template = Engine_UiTemplates.Menu(menu);
            if (template == null) {
                GD.PushWarning("[mod-menus] no menu '" + menu + "' in any ui/templates.json; "
                             + "nothing opens");
                return false;
            }
            view.OpenMenu(template.Build(null), menu);
            GD.Print($"[mod-menus] '{menu}' opened ({view.OpenedDepth} deep) — "
                   + $"{view.Menu?.Visible.Count ?? 0} row(s)");
            return true;
        }

        // Close the menu an open put on `view` — what the "Back" entry does.
        public static bool Back(Engine_FrontEndMenuView view) {
            // Read before CloseMenu, since closing changes OpenedMenuName.
            string name = view.OpenedMenuName;
            if (!view.CloseMenu()) return false;
            GD.Print($"[mod-menus] '{name}' closed — back to "
                   + (view.OpenedMenuName ?? "the list it was opened from"));
            return true;
        }

        // One press of a row in a mod's menu. `list` is the element the row is
        // bound into and `rootMenu` the menu that element opened with.
        //
        // The row's handlers hear the press before anything acts on it; a cancelling answer
        // ends it, and a rewritten command is run in its place.
        public static bool Activated(Engine_FrontEndMenuView view, string rootMenu,
                                     Engine_UiExpandableMenu.Item item, string action,
                                     Engine_UiCommandList list, bool rootIsModMenu = false) {
            // A null item raises nothing to the handlers.
            if (item == null) return false;
            // The menu this press came off.
            string menuName = view.OpenedMenuName ?? rootMenu;
            // A press counts as inside a mod menu once anything is opened on the view, or when the
            // caller says the root is one.
            bool inModMenu = view.OpenedDepth > 0 || rootIsModMenu;
            int player = PlayerFor(view);

            // Opens: <menu> on a row with no children of its own — the named menu is opened
            // on this view.
            if (item.Opens is { } sub
                    && item.Children.Count == 0
                    && Engine_UiTemplates.Menu(sub) != null) {
                // The handlers hear this press under menuName, which was read before Open changes
                // OpenedMenuName. Their answer is not used on this path.
                view.TakeOpenedScreen();
                Raise(menuName, item.Name, player);
                Open(view, sub);
                return true;
            }

            // Checked after the Opens path, so a row with an Opens and no command still opens.
            if (action == null) return false;

            var command = Engine_UiModMenuCommand.Parse(action);
            bool ours = command.Verb != Engine_UiModMenuVerb.None;
            string mod = Engine_UiTemplates.MenuOwner(menuName, item.Name);

            // Handlers hear every command, including ones this class does not parse, before
            // anything acts on it.
            var (raised, rewritten) = RaiseRow(menuName, item.Name, player, mod, action, string.Empty);
            if (raised) {
                GD.Print($"[mod-menus] '{menuName}/{item.Name}' — a handler cancelled the press");
                return true;
            }
            // Rewriting to "" or to the same text falls through to the original command. With no
            // host, the rewrite is the action unchanged.
            if (rewritten != action && rewritten.Length != 0) {
                GD.Print($"[mod-menus] '{menuName}/{item.Name}' — a handler rewrote '{action}' "
                       + $"to '{rewritten}'");
                // A rewrite runs through the general command runner, so it may name any verb, not
                // just these two.
                Engine_UiCommands.Run(rewritten,
                    new Engine_UiCommandContext(list, menuName, item.Name, player, mod)
                        { View = view });
                return true;
            }

            // Foreign commands outside a mod menu go back to the caller, though the handlers have
            // already heard them.
            if (!ours && !inModMenu) return false;

            // A row command that no verb runs is reported once.
            if (item.Command is { Length: > 0 } commandString && Engine_UiCommands.Run(action,
                    new Engine_UiCommandContext(list, menuName, item.Name, player, mod) { View = view, RowEventType = item.EventType })
                        .Outcome == Engine_UiCommandOutcome.NotOurs)
                GD.Print($"[mod-menus] '{menuName}/{item.Name}' names '{action}', which no verb runs");
            // The action is run only when the row has a command of its own. Either way, the press
            // counts as handled.
            return true;
        }

        // ---------- the verbs ----------

        // Registers the "Opens:" and "Mod:lua:" verbs on `set`.
        public static void RegisterVerbs(Engine_UiCommandSet set) {
            // A live view opens the menu directly on itself, without the played-here check that
            // OpenFor makes.
            set.Register(Engine_UiVerbs.Opens,
                (_, context) => {
                    Engine_UiModMenuCommand.Parsed command =
                        Engine_UiModMenuCommand.Parse(context.Command);
                    if (command.Verb != Engine_UiModMenuVerb.Opens)
                        return Engine_UiCommandResult.Refused("'Opens:' names no menu");
                    Engine_FrontEndMenuView view = context.View;
                    return Engine_UiCommandResult.From(view is { } && GodotObject.IsInstanceValid(view)
                            ? Open(view, command.Menu) : OpenFor(command.Menu, context.Player),
                        "no menu '" + command.Menu + "' in any ui/templates.json");
                });
            // Only players 1 and 2 are kept; any other value answers for MenuPlayer.
            set.Register(Engine_UiVerbs.Lua,
                (_, context) => {
                    Engine_UiModMenuCommand.Parsed command =
                        Engine_UiModMenuCommand.Parse(context.Command);
                    return command.Verb != Engine_UiModMenuVerb.Lua
                        ? Engine_UiCommandResult.Refused(
                            "'" + context.Command + "' does not name a Lua function: "
                            + "Mod:lua:<name or table.name>[:<arg>]")
                        : CallLua(command, context.Menu, context.Row,
                            context.Player is 1 or 2 ? context.Player : MenuPlayer, context.Mod,
                            context.RowCommand, context.Button);
                });
        }

        // Raises a press on a row that carries no command of its own; `mod` defaults to
        // the owner the templates name for the row.
        private static void Raise(string menu, string row, int player, string mod = null) {
            if (mod == null) mod = Engine_UiTemplates.MenuOwner(menu, row);
            // The handlers' cancel or rewrite is not used here.
            RaiseRow(menu, row, player, mod, string.Empty, string.Empty);
        }

        // Passes a host screen's open or close on to the mods' host, if one is up.
        public static void RaiseHostScreen(uint screen, int player, bool open) =>
            ModGodot.Host?.RaiseHostScreen(screen, player, open);

        // Raises a row's press to the mods' host and returns whether a handler cancelled it
        // and the command to run in its place.
        public static (bool cancelled, string rewrittenCommand) RaiseRow(string menu, string row,
                int player, string mod, string rowCommand, string button) {
            // A null command is treated as empty. With no host up, the press is never cancelled
            // and comes back unrewritten.
            string rowCommandText = rowCommand ?? string.Empty;
            (bool cancelled, string rewrittenCommand) = ModGodot.Host is { } host
                ? host.RaiseModMenuRow(menu, row, player, mod, rowCommandText, button)
                : (false, rowCommandText);
            // A cancelled row does not cross the bridge.
            if (HostBridge.IsGuestUp && !cancelled)
                HostBridge.PostModCommand(Engine_UiModMenuCommand
                    .RowCommandLine(menu, row, player, mod, rowCommandText, button));
            // The press is logged even when it was cancelled.
            GD.Print($"[mod-menus] '{menu}/{row}' chosen by player {player}"
                   + (mod.Length != 0 ? " (" + mod + ")" : string.Empty)
                   + (button.Length != 0 ? " with " + button : string.Empty));
            return (cancelled, rewrittenCommand);
        }

        // Posts the row's Lua call to the host as one command line, refused when it is over
        // the host's command limit.
        private static Engine_UiCommandResult CallLua(Engine_UiModMenuCommand.Parsed command,
                string menu, string row, int player, string mod,
                string rowCommand = "", string button = "") {
            // The prefix chooses whether the host runs the Lua in game or on the front end.
            string prefix = HostBridge.IsInGame ? "run_lua " : "frontend_lua ";
            string line = prefix + Engine_UiModMenuCommand.LuaCall(command, menu, row, player, mod,
                rowCommand, button);
            // The count is in UTF-8 bytes and includes the prefix, so 4095 bytes is the longest
            // line posted. A longer call is refused as a whole and is never cut short.
            if (System.Text.Encoding.UTF8.GetByteCount(line) >= 4096)
                return Engine_UiCommandResult.Refused(
                    $"the call to {command.Function} is over the 4096-byte command limit; not run");
            HostBridge.PostModCommand(line);
            return Engine_UiCommandResult.Done;
        }
    }
}
