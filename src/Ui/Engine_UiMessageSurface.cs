using System;
using Godot;

namespace Peldelix.Ui
{
    /// <summary>
    /// The MessageBox wearing <c>MessageBox.bxn</c> — dismiss-only.
    /// </summary>
    public sealed class Engine_UiMessageSurface : Engine_UiModalSurface<Engine_UiMessageBox>
    {
        private Engine_UiMessageBox.Joins _joins;
        private uint? _dismiss;
        private uint _modalId;
        private uint _screenId;

        // The guest's display box whose stated body we show over whatever screen is up.
        // Zero when no display box is stated.
        private uint _display;
        private Engine_UiScreen _document;

        public override string Presentation => Engine_UiMessageBox.Presentation;

        public override string Label => "message box";

        /// <summary>The address of the stated display message box. Zero = no display
        /// surface stated this beat.</summary>
        public uint StatedDisplayBox { get; set; }

        protected override bool Joined => _joins != null;

        protected override Engine_UiMessageBox Build(Engine_UiTheme art)
            => Engine_UiMessageBox.FromPatternBook(art, "MessageBox");

        protected override void Join(Engine_UiScreen document)
        {
            _document = document;
            _joins = Engine_UiMessageBox.Resolve(document);
        }

        /// <summary>The box's type1..type8 slide on the Paper element for a chosen size,
        /// or null when the document has none.</summary>
        private BgfSlide SizeSlide(int chosen)
        {
            Engine_BgfDocument document = _document?.Document;
            if (document == null || _joins == null)
            {
                return null;
            }

            // Sizes are zero-based and slide names one-based, so size 0 finds "type1".
            string name = $"type{chosen + 1}";
            foreach (BgfSlide slide in document.Slides)
            {
                // Only slides owned by the Paper element count, and the first match wins.
                if (slide.OwnerElement == _joins.Paper && slide.Name.Equals(name, StringComparison.Ordinal))
                {
                    return slide;
                }
            }

            return null;
        }

        protected override bool IsOpen(Engine_UiModel.PauseState? pause)
        {
            // A message box of the router's own modals, OR the guest's own display box.
            // Either way, the same dismiss-only window.
            if (pause is Engine_UiModel.PauseState state && state.MessageBoxUp)
            {
                // The router's message box takes precedence over a stated display box.
                Engine_UiModalTemplate template = Engine_UiTemplates.Modal(state.ModalId, state.ScreenId, true);
                // With no template, _dismiss is null and Accept posts nothing.
                _dismiss = template?.Confirm;
                _modalId = state.ModalId;
                _screenId = state.ScreenId;
                // Zeroing _display sends Unstated, ApplyHost and Route down the router path.
                _display = 0;
                return true;
            }

            // StatedDisplayBox is set from outside each beat; zero means the window stays shut.
            _display = StatedDisplayBox;
            return _display != 0;
        }

        protected override string Unstated => _display == 0
        ? $"router message box {_modalId}'s open was not stated (@Modal.Open)"
        : $"the display message box 0x{_display:X8} stated no body";

        protected override bool ApplyHost(Engine_UiPresentationHost host)
        {
            if (View == null || _joins == null)
            {
                return false;
            }

            // The words the guest itself asked this window to show: a body nothing
            // stated is not shown.
            string body = _display != 0
                ? (Engine_UiGuiBoxes.StatedMessageBodies.TryGetValue(_display, out string statedBody) ? statedBody : null)
                : Engine_UiModalText.For(2u, _modalId);
            // An unstated body shows nothing and reports Unstated.
            if (body == null)
            {
                return false;
            }

            if (!Changed($"{_display:X8}|{_modalId}|{body}"))
            {
                return true;
            }

            // Fit the text to the box and show the size slide that fits.
            int chosen = View.Fit(body, 1);
            // A negative fit means no size fits; the first size is shown anyway.
            int size = chosen >= 0 ? chosen : 0;
            BgfSlide slide = SizeSlide(size);
            string paper = slide == null ? "authored" : $"slide {slide.Name}";
            View.ShowStated(body, size, slide);
            GD.Print((_display != 0
                ? $"[game-ui] display message box {_display:X8} up "
                : $"[game-ui] message box {_modalId} up over screen {_screenId} ") +
            $"(size {size + 1}, paper {paper}) — {View.LastReport}");
            return true;
        }

        protected override void Route(Engine_UiSurfaceInput input)
        {
            // Dismiss-only: Accept is the single input acted on.
            if (!input.Accept)
            {
                return;
            }

            if (_display != 0)
            {
                // The display box is dismissed with code 36 on the stated box.
                Engine_UiSource.Current.PostFrontEndAction($"BoxAction:36@{_display:X8}");
                GD.Print($"[game-ui] display message box {_display:X8} dismissed (code 36)");
                return;
            }

            // A router box without a confirm code cannot be dismissed from here.
            if (_dismiss is not uint dismiss)
            {
                return;
            }

            Engine_UiSource.Current.PostFrontEndAction($"QueryAnswer:{dismiss}@{_modalId}");
            GD.Print($"[game-ui] message box {_modalId} dismissed (code {dismiss})");
        }
    }
}
