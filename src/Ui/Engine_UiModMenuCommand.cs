using System;
using System.Globalization;
using System.Text;
using Peldelix.Mods;

namespace Peldelix.Ui {

    // "Opens: <menu>" and "Mod:lua:<lua function>" — the two ways a row in a template menu
    // points outside itself — with nothing that touches Godot, so the difference between them,
    // and whether a Lua name is written like one, can be checked on its own.
    public enum Engine_UiModMenuVerb { None, Opens, Lua }

    public static class Engine_UiModMenuCommand {

        /// <summary>
        /// Matched by ordinal comparison, so the case must be exact: "opens:" is not recognised.
        /// </summary>
        public const string OpensPrefix = "Opens:";
        public const string LuaPrefix = "Mod:lua:";

        /// <summary>
        /// Argument is null when the Lua command has no second colon and "" when it has one with
        /// nothing after it; LuaCall passes the first as nil and the second as ''.
        /// </summary>
        public readonly record struct Parsed(Engine_UiModMenuVerb Verb, string Menu, string Function, string Argument);

        /// <summary>
        /// Returned for null or empty input, an unknown prefix, a blank menu name or a badly
        /// written Lua name.
        /// </summary>
        public static readonly Parsed NotOurs =
            new Parsed { Verb = Engine_UiModMenuVerb.None, Menu = "", Function = "", Argument = null };

        public static Parsed Parse(string command) {
            if (string.IsNullOrEmpty(command)) return NotOurs;
            if (command.StartsWith(OpensPrefix, System.StringComparison.Ordinal)) {
                // "Opens:  Main " gives "Main"; a name of only whitespace gives NotOurs.
                string menu = command.Substring(OpensPrefix.Length).Trim();
                return menu.Length == 0
                    ? NotOurs
                    : new Parsed { Verb = Engine_UiModMenuVerb.Opens, Menu = menu, Function = "" };
            }
            if (command.StartsWith(LuaPrefix, System.StringComparison.Ordinal)) {
                string rest = command.Substring(LuaPrefix.Length);
                // Only the first colon splits the two parts. The argument keeps later colons and
                // is not trimmed: "Mod:lua:shop.buy: 3:x" gives "shop.buy" and " 3:x".
                int colon = rest.IndexOf(':');
                string name = (colon < 0 ? rest : rest.Substring(0, colon)).Trim();
                string arg = colon < 0 ? null : rest.Substring(colon + 1);
                if (!IsLuaFunctionName(name)) return NotOurs;
                return new Parsed { Verb = Engine_UiModMenuVerb.Lua, Menu = "", Function = name, Argument = arg };
            }
            return NotOurs;
        }

        // A dotted chain of identifiers, none of them starting with a digit.
        public static bool IsLuaFunctionName(string name) {
            // ASCII letters, digits and '_' only. "a.b" and "a1" pass; ".a", "a..b", "a.1b" and
            // "a." fail.
            if (name.Length == 0) return false;
            bool atDotOrStart = true;
            foreach (char c in name) {
                if (c == '.') {
                    if (atDotOrStart) return false;
                    atDotOrStart = true;
                    continue;
                }
                bool letter = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || c == '_';
                bool digit = c >= '0' && c <= '9';
                // A digit is accepted only after the first character of a segment.
                if (!letter && (!digit || atDotOrStart)) return false;
                atDotOrStart = false;
            }
            // A trailing dot leaves atDotOrStart set, which rejects "a.".
            return !atDotOrStart;
        }

        // The Lua the row is run as: a single call each time it is pressed, every string
        // passed as an escaped literal.
        public static string LuaCall(Parsed command, string menu, string row, int player, string mod,
                                    string rowCommand = "", string button = "") {
            // The guard makes the call do nothing, rather than raise a Lua error, when Peldelix or
            // its _menu_row is not loaded.
            var sb = new StringBuilder("if Peldelix and Peldelix._menu_row then Peldelix._menu_row(");
            sb.Append(LuaLiteral(command.Function)).Append(", ");
            sb.Append(command.Argument == null ? "nil" : LuaLiteral(command.Argument)).Append(", {");
            sb.Append("menu=").Append(LuaLiteral(menu));
            sb.Append(",row=").Append(LuaLiteral(row));
            // Invariant culture keeps the number plain digits whatever the machine's locale.
            sb.Append(",player=").Append(player.ToString(CultureInfo.InvariantCulture));
            sb.Append(",mod=").Append(LuaLiteral(mod));
            sb.Append(",command=").Append(LuaLiteral(rowCommand ?? string.Empty));
            sb.Append(",button=").Append(LuaLiteral(button ?? string.Empty));
            ModRowSubject.Subject subj = ModRowSubject.Of(row, rowCommand);
            sb.Append(",subject_kind=").Append(LuaLiteral(subj.Kind));
            sb.Append(",definition=").Append(LuaLiteral(subj.Definition));
            sb.Append(",spell=").Append(subj.Spell.ToString(CultureInfo.InvariantCulture));
            sb.Append("}) end");
            return sb.ToString();
        }

        // The row as the host's bridge carries it:
        // "menu_row <player> <menu> <row> <mod> <command> <button> <kind> <definition> <spell>",
        // one token per field, the row's command in base64 ("-" when it has none).
        public static string RowCommandLine(string menu, string row, int player, string mod,
                                           string rowCommand = "", string button = "") {
            ModRowSubject.Subject subj = ModRowSubject.Of(row, rowCommand);
            // Base64 keeps spaces in the command from splitting it into more tokens; the receiver
            // expects exactly ten tokens after the verb, in this order.
            string commandWord = string.IsNullOrEmpty(rowCommand)
                ? "-"
                : Convert.ToBase64String(Encoding.UTF8.GetBytes(rowCommand));
            return $"{RowCommandVerb} {player.ToString(CultureInfo.InvariantCulture)} {Word(menu)} {Word(row)} {Word(mod)} {commandWord} {Word(button ?? string.Empty)} {Word(subj.Kind)} {Word(subj.Definition)} {subj.Spell.ToString(CultureInfo.InvariantCulture)}";
        }
        public const string RowCommandVerb = "menu_row";

        private static string Word(string text) {
            // Each field has to stay one token, so "My Menu" becomes "My_Menu" and a blank field
            // becomes "-".
            string t = text.Trim().Replace(' ', '_')
                .Replace('\t', '_').Replace('\n', '_').Replace('\r', '_');
            return t.Length == 0 ? "-" : t;
        }

        public static string LuaLiteral(string text) {
            // The capacity covers the text and its two quotes; escapes grow it past that.
            var sb = new StringBuilder(text.Length + 2).Append('\'');
            foreach (char c in text) {
                switch (c) {
                    case '\\': sb.Append("\\\\"); break;
                    case '\'': sb.Append("\\'"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    default:
                        // Other control characters become three-digit decimal escapes. The fixed
                        // width keeps a following digit out of the escape: tab then "1" becomes
                        // "\0091".
                        if (c < ' ') sb.Append('\\').Append(((int)c).ToString("000", CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.Append('\'').ToString();
        }
    }
}
