// fable 3 draw strings, read in the game's culture with English as fallback.
#nullable enable

using Godot;

using Peldelix.Assets;
using Peldelix.Core;
using Peldelix.Game;
using Peldelix.Text;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable3
{
    public partial class Fable3Strings : Node
    {
        static Engine_BabelDatabase? _strings;
        static string _culture = string.Empty;
        static bool _mounted;

        /// <summary>Strings for the current culture, null before the game assets land.</summary>
        public static Engine_BabelDatabase? Current
        {
            // Refreshes on read, so callers that run before the node's first frame still get
            // strings.
            get { Refresh(); return _strings; }
        }

        static bool _read;

        public override void _Process(double delta) { Refresh(); }

        static void Refresh()
        {
            bool mounted = Engine_GameAssets.Instance?.IsMounted == true;
            // _read forces the first pass, since the empty culture and unmounted defaults could
            // match the live state.
            if (_read && _culture == Engine_GameCulture.Current && _mounted == mounted)
            {
                return; // nothing changed since the last read
            }
            // The stamps are set before the read, so a failed read is not retried until the
            // culture or mount state changes.
            _read = true;
            _culture = Engine_GameCulture.Current;
            _mounted = mounted;
            var bindings = Engine_GameData.Resolve();
            var strings = Engine_UiPresentationHost.ReadStrings(bindings, fallbackToEnglish: true, out string source);
            // On a failed read the previous database, or null, stays current.
            if (strings is null)
            {
                return;
            }
            _strings = strings;
            GameWhereabouts.Strings = strings;
            GD.Print($"[fable3-strings] {strings.Count} strings in {_culture} {source}");
        }
    }
}
