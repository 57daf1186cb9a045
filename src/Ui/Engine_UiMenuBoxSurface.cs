using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Godot;

namespace Peldelix.Ui
{
    /// <summary>
    /// The MenuBox wearing <c>MenuBox.bxn</c>, including the GamerCard panel.
    /// </summary>
    public sealed class Engine_UiMenuBoxSurface : Engine_UiModalSurface<Engine_UiMenuBox>
    {
        // The repeat interval for a held direction (0.3 s between steps).
        private const double StepInterval = 0.3;

        private Engine_UiMenuBox.Joins _joins;
        private Engine_UiModel.MenuBoxState _box;
        private double _repeat;

        // The option list and GamerCard state come from the stated model; this surface
        // only re-typesets what the stated model says.
        private uint _rootHash;

        // The statement sequence at the box's up edge; a tell stamped earlier than the
        // current open belongs to a previous use.
        private ulong _openedAt;
        private bool _open;

        public override string Presentation => Engine_UiMenuBox.Presentation;

        public override string Label => "menu box";

        protected override float Depth => PanelDepth;

        protected override bool Joined => _joins != null;

        protected override Engine_UiMenuBox Build(Engine_UiTheme art)
            => Engine_UiMenuBox.FromPatternBook(art, "MenuBox");

        protected override void Join(Engine_UiScreen document)
        {
            _joins = Engine_UiMenuBox.Resolve(document);
            // The root hash keys every statement lookup, and a document with no nodes uses zero.
            _rootHash = document.Nodes.Length > 0 ? document.Nodes[0].Element.NameHash : 0;
        }

        /// <summary>Whether the stated user's GamerCard panel is showing — the gate plus the
        /// reveal's own slide statement, so no stale card from a previous open bleeds in.</summary>
        private bool GamerTagShown()
            => _box.GamerCard
            && _joins.GamerTag >= 0
            && _joins.GamerTagReveal >= 0
            && Engine_UiSlideStatements.Of(Address, _rootHash, _joins.GamerTagReveal) is
                { Slide: 2 } reveal
            && reveal.Sequence > _openedAt;

        /// <summary>The statement text at an ordinal, or null when unstated.</summary>
        private string Told(int ordinal) => ordinal >= 0
            ? Engine_UiSlideStatements.TextOf(Address, _rootHash, ordinal, _openedAt)
            : null;

        protected override bool IsOpen(Engine_UiModel.PauseState? pause)
        {
            // A null box means it is down. Clearing _open makes the next appearance restamp
            // _openedAt.
            Engine_UiModel.MenuBoxState? box =
                Engine_UiSource.Current.GetMenuBox();
            if (box == null)
            {
                _open = false;
                return false;
            }

            // The stamp is taken only on the closed-to-open edge, so later frames of the same open
            // keep the first sequence.
            if (!_open)
            {
                _open = true;
                _openedAt = Engine_UiSlideStatements.Sequence;
            }

            _box = box.Value;
            return true;
        }

        protected override void Released()
        {
        }

        protected override string Unstated
        => "no populate was stated for the box that is up";

        protected override bool ApplyHost(Engine_UiPresentationHost host)
        {
            if (View == null || _joins == null)
            {
                return false;
            }

            // The guest's own option strings, published with the stated model.
            // No recording means nothing to show; the next frame asks again.
            Engine_UiStatedBoxes.MenuBox stated = Engine_UiStatedBoxes.Current.Menu;
            // A count mismatch means the recorded options are not those of the box now up.
            // Returning false retries next frame.
            if (stated == null || stated.Model.Options.Count != _box.Count)
            {
                return false;
            }

            // Six fixed slots. Options past the sixth are dropped, and unused slots stay null,
            // which string.Join renders as empty.
            string[] options = new string[6];
            for (int i = 0; i < options.Length && i < stated.Model.Options.Count; i++)
            {
                options[i] = stated.Model.Options[i].Label;
            }

            // The GamerCard text; null and no card when unstated.
            bool gamer = GamerTagShown();
            string gamerName = gamer ? stated.GamerName : null;
            string gamerScore = gamer ? Told(_joins.GamerScore) : null;
            // Every value handed to ShowStated is in the signature, so any change re-typesets and
            // an unchanged frame does nothing.
            string signature = $"{stated.Model.Text}|{string.Join('\x1f', options)}|{_box.Count}|" +
            $"{_box.Selected}|{_box.EnabledMask}|{_box.Cancelable}|{gamer}|{gamerName}|{gamerScore}";
            if (!Changed(signature))
            {
                return true;
            }

            View.ShowStated(stated.Model.Text, options, _box.Count, _box.Selected,
            _box.EnabledMask, _box.Cancelable, gamer, gamerName, gamerScore);
            GD.Print($"[game-ui] menu box up — '{stated.Model.Text}', {_box.Count} option(s), " +
            $"selected {_box.Selected}, enabled 0x{_box.EnabledMask:X} " +
            $"(populate of 0x{stated.Address:X8})" +
            (gamer ? $", card '{gamerName}' (stated) score '{gamerScore}' (told)" : string.Empty));
            return true;
        }

        protected override Engine_UiSurfaceInput Point(Engine_UiSurfaceInput input, Vector2 at)
        {
            int option = View?.OptionAt(at) ?? -1;
            // -2 is the back bar. Other negatives and out-of-range indices are ignored.
            if (option == -2)
            {
                // The back bar — Cancel.
                input = input with { Back = true };
            }
            else if (option >= 0 && option < _box.Count)
            {
                // The select is posted before the answer so the clicked option is current when
                // answered.
                Engine_UiSource.Current.PostFrontEndAction($"MenuBoxSelect:{option}");
                // Answers are one-based because 0 is the cancel answer.
                Engine_UiSource.Current.PostFrontEndAction($"MenuBoxAnswer:{option + 1}");
                GD.Print($"[game-ui] menu box option {option} clicked");
            }

            return input;
        }

        protected override void Route(Engine_UiSurfaceInput input)
        {
            // While the wait is positive every input is ignored, Accept and Back included.
            _repeat -= input.Delta;
            if (_repeat > 0)
            {
                return;
            }

            if (input.Direction != 0 && _box.Count > 0)
            {
                _repeat = StepInterval;
                // Wraps both ways. With Count 4, Selected 0 and Direction -1, (0 - 1 + 4) % 4 = 3.
                // It stays non-negative only while Direction is no more than Count below zero.
                int next = (_box.Selected + input.Direction + _box.Count) % _box.Count;
                Engine_UiSource.Current.PostFrontEndAction($"MenuBoxSelect:{next}");
                return;
            }

            if (input.Accept)
            {
                _repeat = StepInterval;
                Engine_UiSource.Current.PostFrontEndAction($"MenuBoxAnswer:{_box.Selected + 1}");
                GD.Print($"[game-ui] menu box option {_box.Selected} chosen" +
                (_box.IsEnabled(_box.Selected) ? string.Empty : " — DISABLED, the guest will refuse"));
                return;
            }

            // Back does nothing on a box that is not cancelable.
            if (input.Back && _box.Cancelable)
            {
                _repeat = StepInterval;
                Engine_UiSource.Current.PostFrontEndAction("MenuBoxAnswer:0");
                GD.Print("[game-ui] menu box cancelled");
            }
        }
    }
}
