// Stated screen on the fable 3 ui. Composes the page for the open screen box,
// or for the save menu when no box is open, from the live element states.
#nullable enable
using System.Collections.Generic;
using System.Linq;

using Godot;

using Peldelix.Ui;

namespace Peldelix.Titles.Fable3
{
    public partial class Fable3StatedScreen : Fable3ListScreen
    {
        /// <summary>Element generation the page was composed for.</summary>
        private ulong _elements = ulong.MaxValue;
        /// <summary>Ui statement generation the page was composed for.</summary>
        private ulong _statements = ulong.MaxValue;
        /// <summary>Screen statement generation the page was composed for.</summary>
        private ulong _screens = ulong.MaxValue;
        /// <summary>Live elements of the screen named by the top box.</summary>
        private readonly Dictionary<string, Fable3ScreenModel.Probe> _stated = new();
        /// <summary>Screen root the last collection and page belong to.</summary>
        private string? _root;
        /// <summary>Screen box root the last collection and page belong to.</summary>
        private string? _boxRoot;
        /// <summary>Composed page for the current screen and generation.</summary>
        private Fable3ScreenPage? _page;

        protected override string LogTag => "fable3-screens";
        protected override string LogContext => _root + " ";

        protected override Fable3ScreenPage? Compose(double delta)
        {
            // The stamps start at ulong.MaxValue, so the first call composes unless every
            // generation already equals that value. A save-menu change has to bump the ui
            // statement generation to reach the page, because the save menu is not compared here.
            if (Fable3Elements.Generation == _elements
                && Fable3UiStatements.Generation == _statements
                && Fable3ScreenStatements.Generation == _screens
                && Fable3ScreenBoxes.ScreenRoot == _boxRoot)
            {
                // nothing changed since the last compose
                return _page;
            }
            // The stamps are taken before composing, so a pass that finds no root also counts as
            // current until something moves.
            _elements = Fable3Elements.Generation;
            _statements = Fable3UiStatements.Generation;
            _screens = Fable3ScreenStatements.Generation;
            _boxRoot = Fable3ScreenBoxes.ScreenRoot;

            string? root = _boxRoot;
            Fable3ScreenState state = Fable3ScreenStatements.Of(Fable3ScreenBoxes.ScreenBox);
            // An open screen box always wins, and the save menu is used only when no box is open.
            if (root is null && Fable3UiStatements.SaveMenuOpen)
            {
                // the save menu opens without a screen box
                root = "SaveMenu";
                state = new Fable3ScreenState
                {
                    SaveRow = Fable3UiStatements.SaveMenuRow,
                    SaveAllowed = Fable3UiStatements.SaveMenuAllowed,
                };
            }
            // With no root the old collection is left in place, but the page comes out null, so it
            // is never read.
            if (root is not null)
            {
                Collect(root);
            }
            _root = root;
            _page = root is not null
                ? Fable3ScreenModel.Compose(root, _stated, state, Resolve)
                : null;
            return _page;
        }

        /// <summary>Gathers the state of every element under the screen root from the newest document.</summary>
        private void Collect(string root)
        {
            // Cleared first, so a root without a document yields an empty map rather than the
            // previous screen's elements.
            _stated.Clear();
            int dot = root.IndexOf('.');
            // The document is looked up by the segment before the first dot, so root "A.B" reads
            // the newest document of "A".
            string? slot = Fable3Elements.LatestDocumentOf(dot < 0 ? root : root[..dot]);
            if (slot is null)
            {
                return;
            }
            // The trailing dot keeps a sibling such as "AB" from matching root "A" while still
            // taking "A.x".
            string children = root + ".";
            foreach (KeyValuePair<(string, string), Fable3Elements.Element> entry in Fable3Elements.Of(slot))
            {
                string path = entry.Key.Item2;
                if (path != root && !path.StartsWith(children, System.StringComparison.Ordinal))
                {
                    continue;
                }
                Fable3Elements.Element element = entry.Value;
                // Keyed by the path alone, so equal paths under different first keys keep
                // whichever entry was enumerated last.
                _stated[path] = new Fable3ScreenModel.Probe(
                    element.State,
                    element.Hidden,
                    element.StatedTextValue,
                    element.Time);
            }
        }
    }
}
