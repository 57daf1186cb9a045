using System.Linq;
using System.Runtime.CompilerServices;
using Godot;

namespace Peldelix.Ui
{
    /// <summary>
    /// The QueryBox wearing <c>QueryBox.bxn</c>, with its children.
    /// </summary>
    public sealed class Engine_UiQuerySurface : Engine_UiModalSurface<Engine_UiQueryBox>
    {
        private Engine_UiQueryBox.Joins _joins;
        private Engine_UiModalTemplate _codes;
        private uint _modalId;
        private uint _screenId;

        // The guest's stated display query box, answered with its OWN confirm/cancel codes.
        // Null when the router's own query box is up.
        private Engine_UiStatedBoxes.Box _display;

        // The host's own question or notice, answered over the host bridge with the
        // host's own caption rows.
        private bool _host;

        // When the host presents a notice instead of a question, there is no Cancel row.
        private bool _notice;
        private Engine_UiScreen _document;

        public override string Presentation => Engine_UiQueryBox.Presentation;

        public override string Label => "query box";

        /// <summary>
        /// The box takes input only when some answer path exists.
        /// </summary>
        protected override bool TakesInput => _display != null || _codes != null || _host;

        protected override bool Joined => _joins != null;

        protected override Engine_UiQueryBox Build(Engine_UiTheme art)
            => Engine_UiQueryBox.FromPatternBook(art, "QueryBox");

        protected override void Join(Engine_UiScreen document)
        {
            _joins = Engine_UiQueryBox.Resolve(document);
            _document = document;
        }

        /// <summary>The row set for a modal's answer choices: the first choice row by
        /// default and for the display box, the third for modal 13, the second for
        /// modal 20.</summary>
        private Engine_UiQueryBox.RowJoin RowFor(uint modalId)
        {
            // A display box always uses the first choice row set.
            string name = _display != null
                ? Engine_UiQueryBox.ChoiceRows[0].Item1
                : modalId switch
                {
                    13 => Engine_UiQueryBox.ChoiceRows[2].Item1,
                    20 => Engine_UiQueryBox.ChoiceRows[1].Item1,
                    _ => Engine_UiQueryBox.ChoiceRows[0].Item1,
                };
            foreach (Engine_UiQueryBox.RowJoin row in _joins.Rows)
            {
                if (row.Name == name)
                {
                    return row;
                }
            }

            // Falls back to the first row set when the named one is absent, which requires Rows to
            // be non-empty.
            return _joins.Rows[0];
        }

        /// <summary>The authored choice label for a node ordinal, or null when the
        /// node has none.</summary>
        private string Authored(int ordinal)
        {
            UiText text = _document != null && ordinal >= 0 && ordinal < _document.Nodes.Length
                ? _document.Nodes[ordinal].Text
                : null;
            // An empty authored label counts as no label.
            return text?.Display is { Length: > 0 } ? text.Display : null;
        }

        protected override void Dress(Engine_UiPresentationHost host)
        {
            if (View?.Paper is { } paper)
            {
                // The bar art is borrowed from the receive-items pattern book.
                paper.BarArt = host.PatternBookFor(Engine_UiReceiveItems.Presentation);
            }
        }

        protected override void Released() => View?.Release();

        protected override bool IsOpen(Engine_UiModel.PauseState? pause)
        {
            // Cleared on every call so host mode never outlives its question or notice.
            _host = false;
            // The router's query box takes precedence over both the display box and the host tier.
            if (pause is Engine_UiModel.PauseState p && p.QueryBoxUp)
            {
                _codes = Engine_UiTemplates.Modal(p.ModalId, uint.MaxValue, false);
                _display = null;
                _modalId = p.ModalId;
                _screenId = p.ScreenId;
                return true;
            }

            _codes = null;
            _display = Engine_UiStatedBoxes.Current.ShowingQuery;
            // A question takes precedence, so this is a notice only when no question is set.
            _notice = Engine_UiHostBoxes.Question == null;

            // The host tier: a host question with Accept/Cancel rows, OR the host's
            // info-only notice, which takes the same window with its single Continue
            // caption. Only while in game and no display box is stated.
            _host = _display == null
                && (Engine_UiHostBoxes.Question ?? Engine_UiHostBoxes.Notice) != null
                && Peldelix.Host.HostBridge.IsInGame
                && (View == null || _joins != null);
            return _display != null || _host;
        }

        protected override string Unstated => _display != null
        ? $"the display question 0x{_display.Address:X8} stated nothing"
        : $"router query box {_modalId}'s open was not stated (@Modal.Open)";

        protected override bool ApplyHost(Engine_UiPresentationHost host)
        {
            // The host's question or notice, in the guest's box.
            if (_host)
            {
                return ApplyHostTier();
            }

            if (View == null || _joins == null)
            {
                return false;
            }

            // The display question's stated body, else the router modal's text; the
            // captions are the authored labels of the chosen rows.
            string body;
            body = _display != null ? _display.Body : Engine_UiModalText.For(3u, _modalId);
            if (body == null)
            {
                return false;
            }

            Engine_UiQueryBox.RowJoin rows = RowFor(_modalId);
            string caption = Authored(rows.First);
            string second = Authored(rows.Second);
            string signature = $"{_display?.Address:X8}\x01{_modalId}\x01" +
            $"{rows.Name}\x01{body}\x01{caption}\x01{second}";
            if (!Changed(signature))
            {
                return true;
            }

            View.ShowStated(body, rows.Name, caption, second, false);
            GD.Print((_display != null
                ? $"[game-ui] display query 0x{_display.Address:X8} up "
                : $"[game-ui] query box {_modalId} up over screen {_screenId} ") +
            $"({rows.Name}) — {View.LastReport}");
            return true;
        }

        private bool ApplyHostTier()
        {
            string body = Engine_UiHostBoxes.Question ?? Engine_UiHostBoxes.Notice;
            if (body == null || _joins == null)
            {
                return false;
            }

            // A notice has one caption, taken from the theme. Its null second caption leaves no
            // Cancel row.
            string caption = _notice ? View?.Theme?.Resolve("GUI_CONTINUE") : Engine_UiHostBoxes.AcceptCaption;
            string second = _notice ? null : Engine_UiHostBoxes.CancelCaption;
            // The "host:" prefix and the N/Q mark keep host signatures apart from display and
            // router ones.
            if (Changed($"host:{(_notice ? "N" : "Q")}\x01{body}\x01{caption}\x01{second}"))
            {
                View.ShowStated(body, _joins.Rows[0].Name, caption, second, _notice);
                GD.Print("[game-ui] host " + (_notice ? "notice" : "query") + " up — " + View.LastReport);
            }

            return true;
        }

        // Clicks: the bar first, then the answer buttons. The negative button is Back,
        // or the alternate answer where the modal has no Cancel but an alternate.
        protected override Engine_UiSurfaceInput Point(Engine_UiSurfaceInput input, Vector2 at)
        {
            // A bar press consumes the click, so it never also answers.
            if (View != null && View.PressBar(at))
            {
                return input;
            }

            switch (View?.AnswerAt(at))
            {
                case 1:
                    input = input with { Accept = true };
                    break;
                case -1:
                    // Equip carries the alternate answer; Route sends it only when the template
                    // has one.
                    if (_codes != null && _codes.Cancel == null && _codes.Alternate != null)
                    {
                        input = input with { Equip = true };
                    }
                    else
                    {
                        input = input with { Back = true };
                    }

                    break;
                default:
                    break;
            }

            return input;
        }

        protected override void Route(Engine_UiSurfaceInput input)
        {
            // Bar moves land before the answer.
            View?.Scroll(input.Scroll, input.Direction, input.Delta);
            if (_host)
            {
                // The info-only notice: one answer — dismissal.
                if (_notice)
                {
                    if (input.Accept || input.Back)
                    {
                        GD.Print("[game-ui] host notice dismissed");
                        Engine_UiHostBoxes.Dismiss();
                    }

                    return;
                }

                if (input.Accept || input.Back)
                {
                    GD.Print("[game-ui] host query " + (input.Accept ? "CONFIRMED" : "cancelled"));
                    Engine_UiHostBoxes.Answer(input.Accept);
                }

                return;
            }

            // The display box: two choices with its own codes (confirm 46, cancel 47),
            // targeting the stated box.
            if (_display is Engine_UiStatedBoxes.Box display)
            {
                if (input.Accept || input.Back)
                {
                    // Display boxes take fixed codes, 46 to confirm and 47 to cancel, the same
                    // codes the numeric surface sends as Commit and Cancel.
                    int code = input.Accept ? 46 : 47;
                    Engine_UiSource.Current.PostFrontEndAction($"BoxAction:{code}@{display.Address:X8}");
                    GD.Print($"[game-ui] display query 0x{display.Address:X8} " +
                    $"{(input.Accept ? "CONFIRMED" : "cancelled")}");
                }

                return;
            }

            // A router box without a template has no codes to send.
            if (_codes == null)
            {
                return;
            }

            // Accept and Back pick the template's own codes.
            if (input.Accept)
            {
                Engine_UiSource.Current.PostFrontEndAction($"QueryAnswer:{_codes.Confirm}@{_modalId}");
                GD.Print($"[game-ui] query box {_modalId} CONFIRMED (code {_codes.Confirm})");
            }
            else if (input.Back && _codes.Cancel is uint cancel)
            {
                Engine_UiSource.Current.PostFrontEndAction($"QueryAnswer:{cancel}@{_modalId}");
                GD.Print($"[game-ui] query box {_modalId} cancelled (code {cancel})");
            }
            // The alternate answer, where the template has one.
            else if (input.Equip && _codes.Alternate is uint fallback)
            {
                Engine_UiSource.Current.PostFrontEndAction($"QueryAnswer:{fallback}@{_modalId}");
                GD.Print($"[game-ui] query box {_modalId} answered the alternate (code {fallback})");
            }
        }
    }
}
