/*
 * Shows a numeric adjuster for either the router's own pause modal or a room's stated display
 * adjuster, and turns input into action codes. IsOpen picks the source on each call, and a pause
 * state with AdjusterUp wins and clears _display. ApplyHost reads the body and adjuster state from
 * that source and re-shows the view only when its signature changes. Route paces held directions
 * into step press/release pairs and maps Accept/Back to commit/cancel, all posted through Send to
 * the active target.
 */
using System.Globalization;
using Godot;

namespace Peldelix.Ui
{
    public sealed class Engine_UiNumericSurface : Engine_UiModalSurface<Engine_UiNumericBox>
    {
        // The repeat pace and the box's own release tail: each step is a one-step
        // press followed by its release code.
        private const double StepInterval = 0.15;

        private const uint StepIncrement = 28;
        private const uint StepDecrement = 29;
        private const uint ReleaseOffset = 4;
        private const uint Commit = 46;
        private const uint Cancel = 47;

        private Engine_UiNumericBox.Joins _joins;
        private uint _modalId;
        private Engine_UiStatedBoxes.Box _display;
        private double _repeat;

        public override string Presentation => Engine_UiNumericBox.Presentation;

        public override string Label => "numeric adjuster";

        protected override bool Joined => _joins != null;

        protected override Engine_UiNumericBox Build(Engine_UiTheme art)
            => Engine_UiNumericBox.FromPatternBook(art, "NumericBox");

        protected override void Join(Engine_UiScreen document)
        {
            _joins = Engine_UiNumericBox.Resolve(document);
        }

        protected override bool IsOpen(Engine_UiModel.PauseState? pause)
        {
            if (pause is Engine_UiModel.PauseState state && state.AdjusterUp)
            {
                _modalId = state.ModalId;
                _display = null;
                return true;
            }

            // A room's own adjuster, published by the stated boxes; it stays up until
            // the guest's own exit.
            _display = Engine_UiStatedBoxes.Current.ShowingAdjuster;
            return _display != null;
        }

        /// <summary>
        /// Field 5 is parsed as hex; text that fails to parse gives widget 0.
        /// </summary>
        private uint Widget => _display != null
        ? (uint.TryParse(_display.Field(5), NumberStyles.HexNumber,
            CultureInfo.InvariantCulture, out uint word) ? word : 0)
        : Engine_UiModalText.AdjusterWidget(_modalId);

        protected override string Unstated => _display != null
        ? $"the display adjuster 0x{_display.Address:X8} stated no widget"
        : $"router adjuster {_modalId}'s open was not stated (@Modal.Open)";

        /// <summary>
        /// Clearing the countdown lets the next held direction step at once.
        /// </summary>
        protected override void Released()
        {
            _repeat = 0;
        }

        /// <summary>
        /// A render found for the widget replaces the stated adjuster; null when the source states
        /// no adjuster, which makes ApplyHost return false.
        /// </summary>
        private Engine_UiGuiBoxes.AdjusterState Stated
        => _display != null
            ? (_display.Adjuster is Engine_UiGuiBoxes.AdjusterState adjuster
                ? Engine_UiNumericRender.Of(Widget) ?? adjuster
                : null)
            : (Engine_UiModalText.Adjuster(_modalId) is Engine_UiGuiBoxes.AdjusterState state
                ? Engine_UiNumericRender.Of(Widget) ?? state
                : null);

        protected override bool ApplyHost(Engine_UiPresentationHost host)
        {
            string body = _display != null
                ? _display.Body
                : Engine_UiModalText.For(5u, _modalId);
            if (View == null || _joins == null || body == null || Stated is not { } state)
            {
                return false;
            }

            string field = state.Display;

            // The stated guard's reachability rides the arrows.
            bool canUp = state.CanIncrease;
            bool canDown = state.CanDecrease;
            // The signature covers both possible targets, so switching between the display box and
            // the router modal forces a re-show.
            if (Changed($"{_display?.Address:X8}|{_modalId}|{body}|{field}|{canUp}|{canDown}"))
            {
                View.ShowStated(body, field, canUp, canDown);
            }

            return true;
        }

        // The adjuster's arrow cells set the direction; anything else is the base click.
        protected override Engine_UiSurfaceInput Point(Engine_UiSurfaceInput input, Vector2 at)
        {
            if (View?.ArrowAt(at) is int arrow && arrow != 0)
            {
                return input with { Direction = arrow };
            }

            return base.Point(input, at);
        }

        protected override void Route(Engine_UiSurfaceInput input)
        {
            // Releasing the direction resets the countdown, so each new press steps on its first
            // frame.
            if (input.Direction == 0)
            {
                _repeat = 0;
            }
            else
            {
                _repeat -= input.Delta;
                if (_repeat <= 0)
                {
                    // At 0.15 s per step with a 0.05 s frame delta, a held arrow steps once, then
                    // again every third frame.
                    _repeat = StepInterval;

                    // The step press (28 or 29) followed by its release code.
                    uint step = input.Direction < 0 ? StepIncrement : StepDecrement;
                    // A negative direction sends 28 with release 32; a positive one sends 29 with
                    // release 33.
                    Send(step);
                    Send(step + ReleaseOffset);
                }
            }

            // Tag for the log: display adjuster vs the router's own.
            string tag = _display != null ? $"display numeric adjuster 0x{_display.Address:X8}" : $"numeric adjuster {_modalId}";

            // Accept is still checked on a frame that stepped, and it returns before Back is
            // looked at.
            if (input.Accept)
            {
                Send(Commit);
                GD.Print("[game-ui] " + tag + " COMMITTED");
                return;
            }

            if (input.Back)
            {
                Send(Cancel);
                GD.Print("[game-ui] " + tag + " cancelled");
            }
        }

        // Codes go to the stated display box when there is one, else to the router modal.
        private void Send(uint code)
        {
            // BoxAction goes to the display box's address in eight hex digits; QueryAnswer goes to
            // the modal id.
            if (_display != null)
            {
                Engine_UiSource.Current.PostFrontEndAction($"BoxAction:{code}@{_display.Address:X8}");
            }
            else
            {
                Engine_UiSource.Current.PostFrontEndAction($"QueryAnswer:{code}@{_modalId}");
            }
        }
    }
}
