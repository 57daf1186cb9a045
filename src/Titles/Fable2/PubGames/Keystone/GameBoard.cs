/*
 * Builds the Keystone table from marker clips in the board art, then animates it during play. Init
 * replaces placeholder markers with attached chip stacks, dice and arch stones, and records them
 * in per-bet-id arrays that the rest of the class looks up by id or seat. Each later effect
 * (fades, pulses, stone drops, dice rolls and removals) is built as an animation object and queued
 * on the owning Keystone's callback manager with an optional group and blocking flag. Sounds are
 * scheduled alongside with the same delays. Text comes from the Keystone localizer, and
 * Bloodstone, Tutorial and Tournament flags switch art, labels and sounds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Peldelix.Titles.Fable2.PubGames.Framework;

namespace Peldelix.Titles.Fable2.PubGames.Keystone {

    /// <summary>
    /// The game board. Builds and drives the board from the MovieClips in the board art (stone
    /// markers, stacks, hilights, dice, notices).
    /// </summary>
    public sealed class GameBoard {

        // Arch angles (degrees) for stones 0-15, on a single arc.
        private static readonly int[] ArchStoneAngles =
            { 180, 166, 155, 144, 133, 123, 112,  99,
               81,  68,  57,  47,  36,  25,  14,   0 };

        /// <summary>
        /// Source of mode flags, the localizer, the callback manager, delayed sounds and the
        /// players. Every animation built here is handed to it rather than run directly.
        /// </summary>
        private readonly Keystone _keystone;
        private readonly IPubClip _root;
        private readonly IPubRandom _random;
        /// <summary>
        /// Indexed by bet id 0-45. Each entry is the list of bettor stacks at that space, in marker
        /// order. An entry is null until InitChipStacks runs.
        /// </summary>
        private readonly List<ChipStack>[] _chipStacks = new List<ChipStack>[46];
        /// <summary>
        /// Kept parallel to _chipStacks by position, so the payout stack at index i sits beside the
        /// bettor stack at index i and shares its owner.
        /// </summary>
        private readonly List<ChipStack>[] _payoutStacks = new List<ChipStack>[46];
        /// <summary>
        /// Indexed by seat, in the order BuildPlayerStack adds them.
        /// </summary>
        private readonly List<ChipStackMulti> _playerStacks = new List<ChipStackMulti>();
        private readonly List<Die> _dice = new List<Die>();
        /// <summary>
        /// Sized like the bet arrays so a bet id can index it directly, but InitStones fills only
        /// ids 0-15. Every other slot stays null, and the null-checking callers skip it.
        /// </summary>
        private readonly Stone?[] _stones = new Stone?[46];

        /// <summary>
        /// The y positions of the two notice lines, recorded from the board the first time the notice
        /// panel is shown and reused thereafter.
        /// </summary>
        private float? _noticeY1;
        /// <summary>
        /// Only meaningful once _noticeY1 has a value. The two are set together.
        /// </summary>
        private float _noticeY2;

        /// <summary>Duration of a chip pulse, in milliseconds.</summary>
        public const double PulseTime = 200.0;

        /// <summary>Animation group used by chip pulses.</summary>
        public const string PulseGroup = "dg";

        /// <summary>
        /// Stores collaborators only. Nothing on the board exists until Init runs.
        /// </summary>
        public GameBoard(Keystone keystone, IPubClip root, IPubRandom random) {
            _keystone = keystone;
            _root = root;
            _random = random;
        }

        /// <summary>
        /// Number of player stacks on the board, which is fixed by the artwork (one per seat on the
        /// table). Can be greater than the seats actually used.
        /// </summary>
        public int MaxPlayersPerBoard { get; private set; }

        /// <summary>
        /// The player stacks on the board, one per seat index.
        /// </summary>
        public IReadOnlyList<ChipStackMulti> PlayerStacks => _playerStacks;

        /// <summary>
        /// Filled by InitDice, one die per consecutive "dieN" marker.
        /// </summary>
        public IReadOnlyList<Die> Dice => _dice;

        /// <summary>
        /// Initializes the whole board.
        /// </summary>
        public void Init() {
            // Chip stacks go first, so their containers are created at lower depths than the dice
            // containers made by InitDice.
            InitChipStacks();
            InitDice();
            // Stones must exist before the clears below. ResetAllArrows and the hilight and focus
            // clears only touch art clips, but later stone calls rely on _stones being filled.
            InitStones();

            IPubClip safeArea = _root.GetChild("safeArea");
            if (safeArea != null) {
                safeArea.Visible = false;
            }

            // These clears put every hilight, focus outline, number and arrow in its hidden or
            // first-frame state, whatever the art was saved with.
            ClearAllHilights();
            ClearAllFoci();
            ClearAllNumbers();
            ResetAllArrows();
            LocalizeBoard();
        }

        /// <summary>
        /// Sets the table-text labels from the current language's strings.
        /// </summary>
        public void LocalizeBoard() {
            // A board without a "tableText" clip is left unlocalized instead of failing.
            IPubClip text = _root.GetChild("tableText");
            if (text == null) {
                return;
            }

            Localize(text.GetChild("keystoneLabel")?.GetChild("label"), "txtKeystoneSpace");
            Localize(text.GetChild("pairLabel")?.GetChild("label"), "txtPairSpace");
            Localize(text.GetChild("tripsLabel")?.GetChild("label"), "txtTripsSpace");
            Localize(text.GetChild("straightLabel")?.GetChild("label"), "txtStraightSpace");
        }

        /// <summary>
        /// Shows the stats above the board, for Tournament mode only.
        /// </summary>
        public void InitTourneyStats() {
            // Outside tournaments the stats clip is removed from the board entirely, not just
            // hidden, so later UpdateTourneyStats calls find nothing and do nothing.
            if (!_keystone.Tournament) {
                _root.GetChild("tourneyStats")?.RemoveMovieClip();
                return;
            }

            UpdateTourneyStats();
        }

        public void UpdateTourneyStats() {
            // Counts are formatted with the invariant culture, so digits don't change with the
            // player's locale. Only the surrounding sentence is localized.
            Localize(_root.GetChild("tourneyStats")?.GetChild("label"), "txtTournamentGamesRolls",
                new Dictionary<string, string> {
                    { "game", _keystone.CurrentGame.ToString(CultureInfo.InvariantCulture) },
                    { "total", _keystone.TournamentRounds.ToString(CultureInfo.InvariantCulture) },
                    { "roll", _keystone.CurrentRoll.ToString(CultureInfo.InvariantCulture) }
                });
        }

        /// <summary>
        /// Angle (radians) from the pivot point of the stacks to a chip position.
        /// </summary>
        public static double GetStackAngle(float x, float y) {
            // The pivot is at (900, 1100) in board coordinates. Atan2 gives the angle in radians
            // in the range -π to π. For example, a chip at (900, 1000) gives atan2(-100, 0) =
            // -π/2.
            return Math.Atan2(y - 1100f, x - 900f);
        }

        /// <summary>
        /// Sets up one seat's stack, showing that seat's initial chip count and the player's name.
        /// </summary>
        public void SeatPlayerOnMainBoard(int seat, KeystonePlayer player) {
            // GetPlayerStack returns null for a seat outside the built stacks. Then only the name
            // and chip-total labels are updated.
            ChipStackMulti stack = GetPlayerStack(seat);
            if (stack != null) {
                stack.Value = player.Chips;
            }

            IPubClip nameLabel = PlayerNameLabel(seat);
            if (nameLabel != null) {
                // The localized "txtPlayerName" line, not the raw name, is wrapped, so the break
                // falls before the last space of the whole formatted string.
                nameLabel.Text = WrapPlayerName(_keystone.Localizer.LocalizeString(
                    "txtPlayerName", new Dictionary<string, string> { { "value", player.Name } }));
            }

            // Recording the count on Keystone keeps its last-known chips for the seat in step with
            // what the board now shows.
            _keystone.SetLastChips(seat, player.Chips);
            UpdatePlayerChipDisplay(seat, player.Chips);
        }

        /// <summary>
        /// Mirror of SeatPlayerOnMainBoard for a seat that has gone away: empties its stack and restores
        /// the empty-seat name.
        /// </summary>
        public void UnseatPlayerOnMainBoard(int seat) {
            // Clears the same three places SeatPlayerOnMainBoard fills: stack value, name label
            // and the Keystone chip record, plus the chip-total label.
            ChipStackMulti stack = GetPlayerStack(seat);
            if (stack != null) {
                stack.Value = 0;
            }

            IPubClip nameLabel = PlayerNameLabel(seat);
            if (nameLabel != null) {
                nameLabel.Text = _keystone.Localizer.LocalizeString("txtEmptySeat");
            }

            _keystone.SetLastChips(seat, 0);
            UpdatePlayerChipDisplay(seat, 0);
        }

        /// <summary>
        /// Writes a seat's chip count next to its name, a separate label from the chip-stack count.
        /// </summary>
        public void UpdatePlayerChipDisplay(int seat, int value) {
            // Each null-conditional step lets a board without the label quietly skip the update.
            Localize(_root.GetChild("playerNames")?.GetChild("chipTotal" + seat)?.GetChild("label"), "txtChipTotal",
                new Dictionary<string, string> { { "value", value.ToString(CultureInfo.InvariantCulture) } });
        }

        /// <summary>
        /// Hides the name and chip-total labels for any seats that are not in play, since the board art
        /// has a fixed number of them.
        /// </summary>
        public void HideUnusedPlayerUI(int seatsPerTable) {
            IPubClip playerNames = _root.GetChild("playerNames");
            if (playerNames == null) {
                return;
            }

            // Seats from seatsPerTable up to MaxPlayersPerBoard - 1 are hidden. For example, 4
            // seats on a 6-stack board hides seats 4 and 5. If seatsPerTable is not below
            // MaxPlayersPerBoard, nothing is hidden.
            for (int i = seatsPerTable; i < MaxPlayersPerBoard; i++) {
                IPubClip name = playerNames.GetChild("player" + i + "name");
                if (name != null) {
                    name.Visible = false;
                }

                IPubClip chipTotal = playerNames.GetChild("chipTotal" + i);
                if (chipTotal != null) {
                    chipTotal.Visible = false;
                }
            }
        }

        /// <summary>
        /// Inserts a line break before the last space in a name, so the board art, which is only so
        /// wide, can display a multi-word name on two lines. A name with no space comes back unchanged.
        /// </summary>
        public static string WrapPlayerName(string name) {
            // The test is lastSpace > 0, so a space at index 0 does not split. "Mary Ann Lee"
            // becomes "Mary Ann\nLee", while " Bob" and "Bob" come back unchanged.
            int lastSpace = name.LastIndexOf(' ');
            return lastSpace > 0 ? name.Substring(0, lastSpace) + "\n" + name.Substring(lastSpace + 1) : name;
        }

        /// <summary>
        /// Returns the inner text field of the seat's name clip. PlayerName below returns the outer
        /// clip used for visibility.
        /// </summary>
        private IPubClip PlayerNameLabel(int seat) {
            return _root.GetChild("playerNames")?.GetChild("player" + seat + "name")?.GetChild("label");
        }

        public void InitCenter() {
            // The "fade" clip starts transparent. ShowCenter later animates it, with inverted
            // alpha.
            SetAlpha("fade", 0f);
        }

        public void InitNotice() {
            SetAlpha("notice", 0f);
        }

        /// <summary>
        /// Shows or hides the notice panel.
        /// </summary>
        public void ShowNotice(bool show, double time, bool blocking) {
            // The fade starts from the notice's current alpha, so calling this mid-fade continues
            // smoothly instead of jumping.
            IPubClip notice = _root.GetChild("notice");
            if (notice != null) {
                FadeClip(notice, show, time, blocking);
            }
        }

        /// <summary>
        /// Fills both notice lines and the button from three localization ids and their variables,
        /// and sets the button art frame. It then leaves only the first line visible, ready for
        /// SwapNoticeText.
        /// </summary>
        public void SetNoticeText(string id, IReadOnlyDictionary<string, string> vars, string id2,
            IReadOnlyDictionary<string, string> vars2, string id3, IReadOnlyDictionary<string, string> vars3,
            string frame) {

            IPubClip notice = _root.GetChild("notice");
            if (notice == null) {
                return;
            }

            IPubClip text1 = notice.GetChild("noticeText");
            IPubClip text2 = notice.GetChild("noticeText2");

            // The base Y values are captured only once because the lines below move the text
            // fields. Re-reading Y on later calls would accumulate the centering offsets.
            if (_noticeY1 == null) {
                _noticeY1 = text1?.Y ?? 0f;
                _noticeY2 = text2?.Y ?? 0f;
            }

            Localize(text1, id, vars);
            if (text1 != null) {
                // Centers the rendered text vertically in its box. With Height 60, TextHeight 40
                // and YScale 100, the offset is (60 - 40) / 2 = 10 below the captured base.
                text1.Y = _noticeY1.Value + (text1.Height - text1.TextHeight * text1.YScale / 100f) / 2f;
            }

            Localize(text2, id2, vars2);
            if (text2 != null) {
                text2.Y = _noticeY2 + (text2.Height - text2.TextHeight * text2.YScale / 100f) / 2f;
            }

            IPubClip button1 = notice.GetChild("button1");
            // The button frame is set before the label text, and both are set while the button is
            // transparent.
            button1?.GetChild("button")?.GotoAndStop(frame);
            Localize(button1?.GetChild("label"), id3, vars3);

            if (text1 != null) {
                // Page one is shown and page two and the button start hidden. SwapNoticeText(true,
                // ...) then fades line one out and line two and the button in.
                text1.Alpha = 100f;
            }

            if (text2 != null) {
                text2.Alpha = 0f;
            }

            if (button1 != null) {
                button1.Alpha = 0f;
            }
        }

        /// <summary>
        /// Cross-fades between the two lines of a notice, for notices that span more than a page.
        /// </summary>
        public void SwapNoticeText(bool forward, double time, bool blocking) {
            IPubClip notice = _root.GetChild("notice");
            if (notice == null) {
                return;
            }

            IPubClip text = notice.GetChild("noticeText");
            if (text != null) {
                // Forward fades line one out and line two and the button in. Backward reverses all
                // three. Each fade starts from the clip's current alpha.
                FadeClip(text, !forward, time, blocking);
            }

            IPubClip text2 = notice.GetChild("noticeText2");
            if (text2 != null) {
                FadeClip(text2, forward, time, blocking);
            }

            IPubClip button = notice.GetChild("button1");
            if (button != null) {
                FadeClip(button, forward, time, blocking);
            }
        }

        public void InitSpaceStats() {
            // The panel is made transparent before its labels are filled, so it never shows
            // half-localized.
            SetAlpha("spaceStats", 0f);
            IPubClip stats = _root.GetChild("spaceStats");
            if (stats == null) {
                return;
            }

            Localize(stats.GetChild("label1"), "txtSpaceBetLabel");
            Localize(stats.GetChild("label2"), "txtSpaceOddsLabel");
        }

        public void ShowSpaceStats(bool show, object group, bool blocking) {
            IPubClip stats = _root.GetChild("spaceStats");
            if (stats != null) {
                // FadeClip sets no group, so the caller's group is attached to the returned
                // animation here.
                FadeClip(stats, show, 250.0, blocking).Group = group;
            }
        }

        public void UpdateSpaceStats(int space) {
            IPubClip stats = _root.GetChild("spaceStats");
            if (stats == null) {
                return;
            }

            // The space's title key is built from its bet-id string, so every bet id needs a
            // matching "txtSpace_" entry.
            Localize(stats.GetChild("label0"), "txtSpace_" + KeystoneRules.BetIdToString(space));
            // Bloodstone uses its own odds wording. Both variants get the same payout-rate and bet
            // values from Keystone.
            Localize(stats.GetChild("value2"),
                _keystone.Bloodstone ? "txtSpaceOddsBloodstone" : "txtSpaceOddsValue",
                new Dictionary<string, string> {
                    { "payout", _keystone.GetPayoutRate(space).ToString() },
                    { "bet", _keystone.GetPayoutBet(space).ToString() }
                });
            // The human's bet line is refreshed at the same time, so the panel never shows one
            // space's odds with another's bet.
            UpdateSpaceStatsBet(space);
        }

        public void UpdateSpaceStatsBet(int space) {
            // With no human player the bet line keeps its previous text.
            KeystonePlayer human = _keystone.GetHumanPlayer();
            if (human == null) {
                return;
            }

            Localize(_root.GetChild("spaceStats")?.GetChild("value1"), "txtSpaceBetValue",
                new Dictionary<string, string> { { "value", human.Bets[space].ToString(CultureInfo.InvariantCulture) } });
        }

        public void InitBetStats() {
            IPubClip stats = _root.GetChild("betStats");
            if (stats == null) {
                return;
            }

            // The two modes fill the four label slots in different orders. Normal play pairs arch
            // bet with label1 and inside bet with label3, while Bloodstone uses label3 for chips
            // at risk.
            if (_keystone.Bloodstone) {
                Localize(stats.GetChild("label1"), "txtArchRisk");
                Localize(stats.GetChild("label2"), "txtInsideRisk");
                Localize(stats.GetChild("label3"), "txtChipsAtRisk");
                Localize(stats.GetChild("label4"), "txtWin");
            }
            else {
                Localize(stats.GetChild("label1"), "txtArchBet");
                Localize(stats.GetChild("label3"), "txtInsideBet");
                Localize(stats.GetChild("label2"), "txtArchWin");
                Localize(stats.GetChild("label4"), "txtInsideWin");
            }
        }

        public void UpdateBetStats(int archBets, int archWins, int insideBets, int insideWins) {
            IPubClip stats = _root.GetChild("betStats");
            if (stats == null) {
                return;
            }

            // The same value keys are written whatever the mode, so only the labels set by
            // InitBetStats tell the modes apart.
            Value(stats.GetChild("value1"), "txtArchBetValue", archBets);
            Value(stats.GetChild("value2"), "txtArchWinValue", archWins);
            Value(stats.GetChild("value3"), "txtInsideBetValue", insideBets);
            Value(stats.GetChild("value4"), "txtInsideWinValue", insideWins);
        }

        public void ShowLegend(int index, string frame, string locId,
            IReadOnlyDictionary<string, string> locVars, bool show, double time, bool blocking) {

            // Legend panels are the art clips "button0", "button1" and so on, addressed by index.
            IPubClip panel = _root.GetChild("button" + index);
            if (panel == null) {
                return;
            }

            // Set the button image and its label before it fades in.
            if (show) {
                // A null frame or null locId leaves the current image or label as it is, so a
                // caller can re-show a panel without changing it.
                if (frame != null) {
                    panel.GetChild("button")?.GotoAndStop(frame);
                }

                if (locId != null) {
                    Localize(panel.GetChild("label"), locId, locVars);
                }
            }

            // Hiding just fades out. The image and text stay for the next show.
            FadeClip(panel, show, time, blocking);
        }

        private void Value(IPubClip clip, string key, int value) {
            // Integer values are formatted with the invariant culture before being substituted as
            // "value".
            Localize(clip, key, new Dictionary<string, string> { { "value", value.ToString(CultureInfo.InvariantCulture) } });
        }

        private void Localize(IPubClip clip, string key, IReadOnlyDictionary<string, string> variables = null) {
            if (clip != null) {
                // Every localized write in the class goes through here, so a missing clip never
                // throws, and the text is skipped whenever any clip on the path is absent.
                clip.Text = _keystone.Localizer.LocalizeString(key, variables);
            }
        }

        public void InitLegend(int index) {
            IPubClip panel = _root.GetChild("button" + index);
            if (panel == null) {
                return;
            }

            // Resets a legend panel to hidden and its button art to frame 1.
            panel.Alpha = 0f;
            panel.GetChild("button")?.GotoAndStop(1);
        }

        private void SetAlpha(string name, float alpha) {
            IPubClip clip = _root.GetChild(name);
            if (clip != null) {
                clip.Alpha = alpha;
            }
        }

        #region Game pieces

        /// <summary>
        /// Number of chip stacks at a space.
        /// </summary>
        public int MaxBettorsOnSpace(int id) {
            // Returns 0 both for a space with no markers and before InitChipStacks has filled the
            // arrays.
            return _chipStacks[id]?.Count ?? 0;
        }

        /// <summary>
        /// Returns the player's chip stack for a bet space, claiming an empty stack, and the payout
        /// stack beside it, for the player if necessary.
        /// </summary>
        public ChipStack GetChipStack(int playerIndex, int id) {
            // A player keeps one stack per space. The first call claims a free one and later calls
            // find it by owner.
            List<ChipStack> stacks = _chipStacks[id];
            if (stacks == null) {
                return null;
            }

            int empty = -1;
            for (int i = 0; i < stacks.Count; i++) {
                // The scan continues past the first empty stack, so a stack the player already
                // owns is returned even if a free one comes earlier in the list.
                if (stacks[i].Owner == playerIndex) {
                    return stacks[i];
                }

                if (empty < 0 && stacks[i].Owner < 0) {
                    empty = i;
                }
            }

            // When every stack at the space belongs to someone else, the caller gets null and the
            // player cannot bet there.
            if (empty < 0) {
                return null;
            }

            // Owners of -1 or lower mark a free stack. For example, with owners [2, -1, -1] and
            // player 5, index 1 is claimed for both the bet stack and the payout stack at index 1.
            stacks[empty].Owner = playerIndex;
            List<ChipStack> payouts = _payoutStacks[id];
            if (payouts != null && empty < payouts.Count) {
                payouts[empty].Owner = playerIndex;
            }

            return stacks[empty];
        }

        public ChipStack GetPayoutStack(int playerIndex, int id) {
            // The payout stack is only found by owner. It becomes owned when GetChipStack claims
            // the matching bet stack, so calling this first returns null.
            List<ChipStack> stacks = _payoutStacks[id];
            if (stacks == null) {
                return null;
            }

            foreach (ChipStack stack in stacks) {
                if (stack.Owner == playerIndex) {
                    return stack;
                }
            }

            return null;
        }

        public ChipStackMulti GetPlayerStack(int playerIndex) {
            // Returns null for a negative seat or one at or past the number of built stacks.
            return playerIndex >= 0 && playerIndex < _playerStacks.Count ? _playerStacks[playerIndex] : null;
        }

        #endregion

        #region Stones

        public Stone GetStone(int id) {
            // Returns null for ids 16-45, and for any stone whose "stonein" marker was missing.
            return _stones[id];
        }

        /// <summary>
        /// Drops a stone into its place at the arch and returns the time at which its animation ends.
        /// </summary>
        public double DropStoneIntoArch(Stone stone, double delay, object group) {
            // The stone is marked present before its animations run, so RevealStones and
            // CollapseArch treat it as in the arch at once.
            stone.Removed = false;
            var anim = new AnimatePos(stone.OffX, stone.OffY, stone.BaseX, stone.BaseY, stone, 1.0, delay) { Group = group };
            _keystone.CallbackManager.AddCallbackObject(anim);
            // The frame animation plays the stone clip from frame 1 to its last frame over 667 ms
            // after the delay. That length sets the returned end time.
            var frame = new AnimateFrame(1, stone.Clip.TotalFrames, stone, 667.0, delay) { Group = group };
            _keystone.CallbackManager.AddCallbackObject(frame);

            return 667.0 + delay;
        }

        /// <summary>
        /// Only stones currently marked Removed are dropped back. Stones already in the arch are
        /// left alone.
        /// </summary>
        public void RevealStones(object group) {
            // Reveal the stones in pairs, one each side of the arch per step, with a little randomness.
            _keystone.PlayDelayedSound(0.0, "K_stonesRevealShort", group);
            double maxDelay = 0.0;
            // The eight steps take ids 0 and 15, then 1 and 14, and so on, working inward from
            // both ends.
            for (int step = 0; step < 8; step++) {
                foreach (int id in new[] { step, 15 - step }) {
                    Stone stone = _stones[id];
                    if (stone == null || !stone.Removed) {
                        continue;
                    }

                    // Step n starts between n * 200 and n * 200 + 200 ms. For example, step 3 is
                    // in [600, 800), so that pair ends by about 1467 ms.
                    double delay = DropStoneIntoArch(stone, step * 200 + _random.NextDouble() * PulseTime, group);
                    maxDelay = Math.Max(maxDelay, delay);
                }
            }

            // maxDelay holds the latest end time returned by DropStoneIntoArch. It stays 0 if no
            // stone needed revealing, so the end sound then plays at once.
            _keystone.PlayDelayedSound(maxDelay, "K_stonesRevealShortEnd", group);
        }

        public void CollapseArch(object group) {
            _keystone.PlayDelayedSound(0.0, "K_collapseArch", group);
            // Each side keeps its own counter, so both halves of the arch fall at the same pace
            // from the ends inward.
            int left = 0, right = 0;
            for (int step = 0; step < 8; step++) {
                // Each stone falls 1300 units straight down from its base position.
                CollapseStone(_stones[step], ref left, 1300.0, group);
                CollapseStone(_stones[15 - step], ref right, 1300.0, group);
            }
        }

        /// <summary>
        /// Stones already removed are skipped without advancing index, so delays stay contiguous.
        /// If stone 1 is gone, stone 2 gets index 1, a 150 to 250 ms delay.
        /// </summary>
        private void CollapseStone(Stone stone, ref int index, double drop, object group) {
            if (stone == null || stone.Removed) {
                return;
            }

            // Marked removed now, before the fall animates, so a later reveal will put it back.
            stone.Removed = true;
            double delay = index * 150 + _random.NextDouble() * 100;
            _keystone.PlayDelayedSound(delay, "K_collapseStone", group);
            var anim = new AnimatePos(stone.BaseX, stone.BaseY, stone.BaseX, stone.BaseY + drop,
                stone, 800.0, delay, 2) { Group = group };
            _keystone.CallbackManager.AddCallbackObject(anim);
            index++;
        }

        public void RemoveStone(int id, object group) {
            Stone stone = _stones[id];
            if (stone == null) {
                return;
            }

            stone.Removed = true;
            double delay = _random.NextDouble() * PulseTime;
            // Ids 0, 7, 8 and 15 are the two ends and the two middle positions of the 16-stone
            // arch, and they play the keystone removal sound.
            bool keystone = id == 0 || id == 7 || id == 8 || id == 15;
            _keystone.PlayDelayedSound(delay, keystone ? "K_removeKeystone" : "K_removeStone", group);
            // The stone moves from its base position to its off-screen position, the reverse of
            // DropStoneIntoArch.
            var anim = new AnimatePos(stone.BaseX, stone.BaseY, stone.OffX, stone.OffY, stone,
                800.0, delay, 2) { Group = group };
            _keystone.CallbackManager.AddCallbackObject(anim);
        }

        #endregion

        #region Dice

        public void RollDice(int roll1, int roll2, int roll3, bool cheat, object group) {
            const double dieTime = 2000.0000000000002;

            int[] rolls = { roll1, roll2, roll3 };
            // In cheat mode each roll is first mapped through Die.GetPreCheatRoll before being set
            // on the die.
            if (cheat) {
                for (int i = 0; i < rolls.Length; i++) {
                    rolls[i] = Die.GetPreCheatRoll(rolls[i]);
                }
            }

            double maxDelay = 0.0;
            // Starts at the top of the random range, 5 * PulseTime = 1000 ms, so any real delay
            // lowers it.
            double minDelay = PulseTime * 5;
            // Only the first three dice are rolled. Extra dice are ignored, and with fewer dice
            // the surplus rolls are unused.
            for (int i = 0; i < 3 && i < _dice.Count; i++) {
                Die die = _dice[i];
                // The die's roll is set before its TotalFrames is read, so the frame count below
                // belongs to the animation just chosen.
                die.SetRoll(rolls[i], false, 1);
                int total = die.TotalFrames;

                // Play only the last 120 frames of the roll animation.
                int startFrame = Math.Max(1, total - 120);
                // Each die waits a random 0 to 1000 ms, so the dice don't leave in lockstep.
                double delay = _random.NextDouble() * PulseTime * 5;
                maxDelay = Math.Max(maxDelay, delay);
                minDelay = Math.Min(minDelay, delay);

                // The first die skims to the left, the third to the right, by a random distance.
                float endX = i == 0 ? (float)(die.BaseX - 80 - 80 * _random.NextDouble())
                           : i == 2 ? (float)(die.BaseX + 80 + 80 * _random.NextDouble())
                           : die.BaseX;

                // The position is set in a 1 ms step, to endX with a Y between 275 and 550 smaller
                // than the base, before the frame animation plays.
                var anim = new AnimatePos(endX, die.BaseY, endX, die.BaseY - 275.0 - 275.0 * _random.NextDouble(),
                    die, 1.0, delay) { Group = group };
                _keystone.CallbackManager.AddCallbackObject(anim);
                var frame = new AnimateFrame(startFrame, total, die, dieTime, delay) { Group = group };
                _keystone.CallbackManager.AddCallbackObject(frame);
            }

            // The start sound follows the earliest die and the end sound the last die to finish,
            // so the pair spans the whole roll.
            _keystone.PlayDelayedSound(minDelay, "K_rollDiceShort", group);
            _keystone.PlayDelayedSound(maxDelay + dieTime, "K_rollDiceShortEnd", group);
        }

        /// <summary>
        /// Presents the dice and returns the time until they are in place.
        /// </summary>
        public double PresentDice(double time, object group) {
            _keystone.PlayDelayedSound(0.0, "K_presentDice", group);
            double maxDelay = 0.0;
            foreach (Die die in _dice) {
                // Each die starts after a whole-millisecond delay in [0, time / 2) and moves from
                // wherever it is to its base position.
                double delay = Math.Floor(_random.NextDouble() * time / 2);
                maxDelay = Math.Max(maxDelay, delay);
                var anim = new AnimatePos(die.X, die.Y, die.BaseX, die.BaseY, die, time, delay, 2) { Group = group };
                _keystone.CallbackManager.AddCallbackObject(anim);
            }

            // The returned time covers the slowest die: its delay plus the shared duration.
            return time + maxDelay;
        }

        public void RemoveDice(double time, object group, bool blocking) {
            _keystone.PlayDelayedSound(0.0, "K_removeDice", group);
            for (int i = 0; i < _dice.Count; i++) {
                Die die = _dice[i];
                // Each die's delay is in [0, time / 3). The duration is time - delay, so every die
                // finishes at the same moment, time.
                double delay = _random.NextDouble() * time / 3;
                _keystone.PlayDelayedSound(delay, "K_removeDie", group);
                var anim = new AnimatePos(die.X, die.Y, die.X, die.Y + 500.0, die, time - delay, delay, 2) {
                    Group = group,
                    Blocking = blocking && i == _dice.Count - 1
                };
                _keystone.CallbackManager.AddCallbackObject(anim);
            }
        }

        public void SetDiceValues(int roll1, int roll2, int roll3) {
            int[] rolls = { roll1, roll2, roll3 };
            for (int i = 0; i < 3 && i < _dice.Count; i++) {
                // Sets the dice faces directly, with no animation, for when the roll is shown
                // without rolling.
                _dice[i].SetRoll(rolls[i], false, 0);
            }
        }

        #endregion

        #region Decorations

        public void ShowNumberAbove(int id, bool show, object group, bool blocking, double delay) {
            // Ids are 0-15 and map to art clips "number3" to "number18".
            IPubClip number = GetNumberAbove(id);
            if (number == null) {
                return;
            }

            if (show) {
                _keystone.PlayDelayedSound(delay, "K_revealSeeker", group);
            }

            // Fades from the current alpha over 300 ms. The reveal sound shares the delay so both
            // start together.
            var anim = new AnimateAlpha(number.Alpha, show ? 100 : 0, number, 300.0, delay) {
                Blocking = blocking, Group = group
            };
            _keystone.CallbackManager.AddCallbackObject(anim);
        }

        public void ShowHilight(int id, bool show, object group, bool blocking, double delay, int cueCount) {
            IPubClip glow = GetHilight(id);
            if (glow == null) {
                return;
            }

            if (show) {
                // The cue index is capped at 8. For example, cueCount 11 plays
                // "K_showWinHilight08", or "BS_Loser8" in Bloodstone.
                int sound = Math.Min(cueCount, 8);
                _keystone.PlayDelayedSound(delay, _keystone.Bloodstone ? "BS_Loser" + sound : "K_showWinHilight0" + sound, group);
            }

            // Starting or stopping the glow's own timeline waits for the same delay as the fade,
            // so a hidden glow isn't cycling early.
            _keystone.DelayCallback(delay, _ => {
                if (show) {
                    glow.Play();
                }
                else {
                    glow.Stop();
                }
            });

            var anim = new AnimateAlpha(glow.Alpha, show ? 100 : 0, glow, 300.0, delay) {
                Blocking = blocking, Group = group
            };
            _keystone.CallbackManager.AddCallbackObject(anim);
        }

        public void ShowFocus(int id, bool show, bool fade, object group, bool blocking) {
            IPubClip over = GetFocus(id);
            if (over == null) {
                return;
            }

            if (show) {
                // Showing a focus also refreshes the stats panel for that space, so it always
                // describes the space under focus.
                UpdateSpaceStats(id);
            }

            // With fade false, the start alpha already equals the target, so the outline
            // effectively jumps. With fade true it eases from the current alpha.
            var anim = new AnimateAlpha(fade ? over.Alpha : show ? 100 : 0, show ? 100 : 0, over, 250.0, 0.0) {
                Blocking = blocking, Group = group
            };
            _keystone.CallbackManager.AddCallbackObject(anim);
        }

        public void ShowJackpot(bool blocking, object group) {
            // Both sounds and the jackpot animation start after a 1 ms delay.
            _keystone.PlayDelayedSound(1.0, "W_jackpot", group);
            _keystone.PlayDelayedSound(1.0, "applause05_jackpot", group);
            var anim = new AnimateJackpot("txtJackpot", _keystone.Localizer, _root, 2000.0, 1.0) {
                Blocking = blocking, Group = group
            };
            _keystone.CallbackManager.AddCallbackObject(anim);
        }

        public AnimatePulse PulseClip(IPubClip clip, double delay) {
            // Every pulse shares the PulseGroup group, so they can be handled together through
            // that group.
            var anim = new AnimatePulse(clip, PulseTime, delay) { Group = PulseGroup };
            _keystone.CallbackManager.AddCallbackObject(anim);
            return anim;
        }

        public void PulseLegend(int index) {
            IPubClip clip = _root.GetChild("button" + index)?.GetChild("button");
            if (clip != null) {
                PulseClip(clip, 0.0);
            }
        }

        public void PulseNoticeButton() {
            IPubClip clip = _root.GetChild("notice")?.GetChild("button1")?.GetChild("button");
            if (clip != null) {
                PulseClip(clip, 0.0);
            }
        }

        public AnimateAlpha FadeClip(IPubClip clip, bool show, double time, bool blocking) {
            // No group is set here. Callers that need one set Group on the returned animation.
            var anim = new AnimateAlpha(clip.Alpha, show ? 100 : 0, clip, time, 0.0) { Blocking = blocking };
            _keystone.CallbackManager.AddCallbackObject(anim);
            return anim;
        }

        public void ShowCenter(bool show, double time, bool blocking) {
            IPubClip fade = _root.GetChild("fade");
            if (fade == null) {
                return;
            }

            // The alpha is inverted: showing the center fades the "fade" clip to 0, and hiding it
            // brings the clip up to 100.
            var anim = new AnimateAlpha(fade.Alpha, show ? 0 : 100, fade, time, 0.0) { Blocking = blocking };
            _keystone.CallbackManager.AddCallbackObject(anim);
        }

        public void SetStoneOffScreen(int id) {
            _stones[id]?.SetOffScreen();
        }

        public void SetStoneOnArch(int id) {
            _stones[id]?.SetOnArch();
        }

        public void ClearAllNumbers() {
            IPubClip numbers = _root.GetChild("numbersAbove");
            if (numbers == null) {
                return;
            }

            // Numbers exist for 3 to 18, the same range GetNumberAbove reaches through id + 3.
            for (int id = 3; id <= 18; id++) {
                IPubClip clip = numbers.GetChild("number" + id);
                if (clip != null) {
                    clip.Alpha = 0f;
                }
            }
        }

        public IPubClip GetNumberAbove(int id) {
            return _root.GetChild("numbersAbove")?.GetChild("number" + (id + 3));
        }

        public void ClearAllHilights() {
            IPubClip hilights = _root.GetChild("hilights");
            if (hilights == null) {
                return;
            }

            // Walks every bet id 0-45. Any id without a glow clip in the art is skipped.
            for (int id = 0; id <= 45; id++) {
                IPubClip glow = hilights.GetChild(KeystoneRules.BetIdToString(id) + "glow");
                if (glow != null) {
                    glow.Stop();
                    if (_keystone.Bloodstone) {
                        // In Bloodstone each glow is tinted almost black before being hidden, so
                        // later ShowHilight fades bring up that tint.
                        glow.SetTint(0.02f, 0.02f, 0.02f, 0f, 0f, 0f);
                    }

                    glow.Alpha = 0f;
                }
            }
        }

        public IPubClip GetHilight(int id) {
            return _root.GetChild("hilights")?.GetChild(KeystoneRules.BetIdToString(id) + "glow");
        }

        #endregion

        #region Tutorial

        /// <summary>
        /// Depth that the tutorial hilight should be attached at, above the stacks it highlights.
        /// </summary>
        public int TutorialHilightDepth { get; set; }

        /// <summary>
        /// Outer name clip for a seat. PlayerNameLabel returns the text field inside it.
        /// </summary>
        private IPubClip PlayerName(int seat) {
            return _root.GetChild("playerNames")?.GetChild("player" + seat + "name");
        }

        private IPubClip ChipTotal(int seat) {
            return _root.GetChild("playerNames")?.GetChild("chipTotal" + seat);
        }

        public void HidePlayerName(int seat) {
            IPubClip clip = PlayerName(seat);
            if (clip != null) {
                clip.Visible = false;
            }
        }

        public void SetBetStatsAlpha(float alpha) {
            IPubClip stats = _root.GetChild("betStats");
            if (stats != null) {
                stats.Alpha = alpha;
            }
        }

        public void SetChipTotalAlpha(int seat, float alpha) {
            IPubClip clip = ChipTotal(seat);
            if (clip != null) {
                clip.Alpha = alpha;
            }
        }

        /// <summary>
        /// Starts the stack at alpha 0, even if it was already visible, and fades to 100.
        /// </summary>
        public void FadeInPlayerStack(int seat, double time, object group) {
            ChipStackMulti stack = GetPlayerStack(seat);
            if (stack == null) {
                return;
            }

            var anim = new AnimateAlpha(0, 100, stack, time, 0.0) { Group = group };
            _keystone.CallbackManager.AddCallbackObject(anim);
        }

        public void FadeInChipTotal(int seat, double time, object group, bool blocking) {
            IPubClip clip = ChipTotal(seat);
            if (clip == null) {
                return;
            }

            var anim = new AnimateAlpha(0, 100, clip, time, 0.0) { Group = group, Blocking = blocking };
            _keystone.CallbackManager.AddCallbackObject(anim);
        }

        public void ShowTutorialHilight(bool show, bool inner, object group, bool blocking) {
            // Inner selects a different export. Only one tutorial hilight exists at a time, under
            // the fixed name "tutorialHilights".
            string clipName = inner ? "tutorial_hilites02" : "tutorial_hilites";
            IPubClip hilight = _root.GetChild("tutorialHilights");

            // Attach at the tutorial hilight depth, so that it shows above the stacks.
            if (show && hilight == null) {
                // It is attached only when showing and none exists. A second show reuses the
                // existing clip whichever variant was asked for.
                hilight = _root.AttachMovie(clipName, "tutorialHilights", TutorialHilightDepth);
                if (hilight != null) {
                    hilight.Alpha = 0f;
                }
            }

            if (hilight == null) {
                return;
            }

            // Showing takes 1 ms, so it is effectively instant. Hiding takes 250 ms and then
            // removes the clip, so the next show attaches it afresh.
            var anim = new AnimateAlpha(show ? 0 : 100, show ? 100 : 0, hilight, show ? 1 : 250, 0.0) {
                Blocking = blocking, Group = group
            };
            if (!show) {
                anim.SetEndCallback(_ => KillTutorialHilight());
            }

            _keystone.CallbackManager.AddCallbackObject(anim);
        }

        public void KillTutorialHilight() {
            _root.GetChild("tutorialHilights")?.RemoveMovieClip();
        }

        /// <summary>
        /// Replaces a stack's clip with a lammer clip at the same depth, position and scale, and drops
        /// its shadow.
        /// </summary>
        public void SwitchToLammer(ChipStack stack) {
            if (stack == null) {
                return;
            }

            // The shadow is removed and the reference cleared, since lammer stacks have no shadow.
            stack.Shadow?.RemoveMovieClip();
            stack.Shadow = null;

            IPubClip clip = stack.Stack;
            // Depth, name and transform are read before RemoveMovieClip, because the clip is gone
            // after that call.
            int depth = clip.GetDepth();
            string name = clip.Name;
            float x = clip.X;
            float y = clip.Y;
            float xScale = clip.XScale;
            clip.RemoveMovieClip();

            IPubClip chips = _root.GetChild("chips");
            // The lammer reuses the old name and depth inside "chips", so depth ordering from
            // SortByY is kept.
            IPubClip lammer = chips?.AttachMovie("lammer", name, depth);
            if (lammer == null) {
                return;
            }

            lammer.X = x;
            lammer.Y = y;
            lammer.XScale = xScale;
            lammer.YScale = xScale;

            stack.Stack = lammer;
            stack.Lammer = true;
            stack.Value = 0;
        }

        public void ShowArrow(int id, bool show, double delay, object group, bool blocking) {
            // The id is shifted by 3 like GetNumberAbove, so ids 0-15 reach "ghost3" to "ghost18".
            IPubClip ghost = GetGhost(id + 3);
            if (show) {
                _keystone.PlayDelayedSound(delay, "K_moveSeeker", group);
            }

            int frame = show ? 2 : 1;
            // A one-frame animation from a frame to the same frame just jumps to frame 2 (shown)
            // or 1 (hidden) after the delay, so it can be queued, grouped and blocking.
            var anim = new AnimateFrame(frame, frame, ghost, 1.0, delay) { Blocking = blocking, Group = group };
            _keystone.CallbackManager.AddCallbackObject(anim);
        }

        public void ResetAllArrows() {
            for (int number = 3; number <= 18; number++) {
                // Puts every ghost clip 3-18 back on frame 1.
                GetGhost(number)?.GotoAndStop(1);
            }
        }

        private IPubClip GetGhost(int number) {
            return _root.GetChild("stonesGone")?.GetChild("ghost" + number);
        }

        public void ClearAllFoci() {
            IPubClip overs = _root.GetChild("overs");
            if (overs == null) {
                return;
            }

            // Makes every focus outline for bet ids 0-45 transparent. Any id without an "over"
            // clip is skipped.
            for (int id = 0; id <= 45; id++) {
                IPubClip over = overs.GetChild(KeystoneRules.BetIdToString(id) + "over");
                if (over != null) {
                    over.Alpha = 0f;
                }
            }
        }

        public IPubClip GetFocus(int id) {
            return _root.GetChild("overs")?.GetChild(KeystoneRules.BetIdToString(id) + "over");
        }

        #endregion

        #region Building the board

        private void InitStones() {
            IPubClip stoneInClips = _root.GetChild("stones");
            if (stoneInClips == null) {
                return;
            }

            // Only ids 0-15 are arch stones. ArchStoneAngles is indexed by the same id.
            for (int id = 0; id <= 15; id++) {
                IPubClip stoneIn = stoneInClips.GetChild(KeystoneRules.BetIdToString(id) + "stonein");
                if (stoneIn == null) {
                    continue;
                }

                var stone = new Stone(stoneIn, ArchStoneAngles[id], _keystone.SkinIndex);
                _stones[id] = stone;
                // Stones start off screen. The arch is revealed later by RevealStones or
                // SetStoneOnArch.
                stone.SetOffScreen();
            }
        }

        private void InitDice() {
            // The shadows container is created before the dice container, so every die shadow
            // draws beneath the dice.
            IPubClip shadows = _root.CreateEmptyMovieClip("diceShadows", _root.GetNextHighestDepth());
            IPubClip dice = _root.CreateEmptyMovieClip("dice", _root.GetNextHighestDepth());

            // Markers are read as "die0", "die1" and so on until the first missing index. A gap
            // ends the search.
            for (int i = 0; ; i++) {
                IPubClip mark = _root.GetChild("die" + i);
                if (mark == null) {
                    break;
                }

                // Each die copies the marker's position and scale, and the marker is removed so
                // only the built die is seen.
                _dice.Add(new Die(i, dice, shadows, mark.X, mark.Y, mark.XScale, mark.YScale, _random));
                mark.RemoveMovieClip();
            }
        }

        private void InitChipStacks() {
            // One bettor per player: the human plus each AI. For example, three AIs build at most
            // four stacks per space.
            int maxChips = 1 + _keystone.NumberOfAIPlayers;

            IPubClip shadows = ShadowsClip();
            // Containers are created in this order, so space chips draw above shadows and player
            // stacks draw above both.
            IPubClip chips = _root.CreateEmptyMovieClip("chips", _root.GetNextHighestDepth());
            IPubClip playerShadows = _root.CreateEmptyMovieClip("playerShadows", _root.GetNextHighestDepth());
            IPubClip playerChips = _root.CreateEmptyMovieClip("playerChips", _root.GetNextHighestDepth());

            var spaceClips = new List<IPubClip>();
            var playerClips = new List<IPubClip>();

            for (int id = 0; id <= 45; id++) {
                string prefix = KeystoneRules.BetIdToString(id);
                var stacks = new List<ChipStack>();
                var payouts = new List<ChipStack>();
                _chipStacks[id] = stacks;
                _payoutStacks[id] = payouts;

                // Markers "<bet>bet0", "<bet>bet1" and so on are read until the first gap. Those
                // at or past maxChips are removed without building a stack.
                for (int i = 0; ; i++) {
                    IPubClip mark = _root.GetChild(prefix + "bet" + i);
                    if (mark == null) {
                        break;
                    }

                    if (i < maxChips) {
                        BuildSpaceStack(mark, chips, shadows, spaceClips, stacks, payouts);
                    }

                    mark.RemoveMovieClip();
                }
            }

            int maxPlayers = 0;
            // Seats are counted by the presence of "playerNchips0". MaxPlayersPerBoard counts
            // every seat in the art, even those not built.
            for (int player = 0; ; player++) {
                if (_root.GetChild("player" + player + "chips0") == null) {
                    break;
                }

                if (player < maxChips) {
                    BuildPlayerStack(player, playerChips, playerShadows, playerClips);
                } else {
                    // Unused seats have their three markers removed so no placeholder art is
                    // shown.
                    for (int i = 0; i < 3; i++) {
                        _root.GetChild("player" + player + "chips" + i)?.RemoveMovieClip();
                    }
                }

                maxPlayers++;
            }

            MaxPlayersPerBoard = maxPlayers;

            // Sorting gives lower clips on screen higher depths within each container, so nearer
            // stacks and labels draw over farther ones.
            SortByY(spaceClips);
            SortByY(playerClips);
        }

        private void BuildSpaceStack(IPubClip marker, IPubClip chips, IPubClip shadows,
            List<IPubClip> spaceClips, List<ChipStack> stacks, List<ChipStack> payouts) {

            string name = marker.Name;

            IPubClip stack;
            IPubClip shadow = null;
            // Bloodstone places a lammer with no shadow in place of a chip stack.
            if (_keystone.Bloodstone) {
                stack = chips.AttachMovie("lammer", name, chips.GetNextHighestDepth());
            }
            else {
                stack = chips.AttachMovie("chipStack", name, chips.GetNextHighestDepth());
                shadow = shadows.AttachMovie("chipStackShadow", name + "shadow", shadows.GetNextHighestDepth());
            }

            if (stack == null) {
                return;
            }

            Copy(marker, stack);
            // Copy ignores a null target, which covers the missing Bloodstone shadow.
            Copy(marker, shadow);
            spaceClips.Add(stack);

            IPubClip payout = chips.AttachMovie("chipStack", name + "pay", chips.GetNextHighestDepth());
            if (payout == null) {
                return;
            }

            Copy(marker, payout);
            // The 0.1 offset makes SortByY place the payout stack just above its bet stack in
            // depth while looking at the same spot. Labels at 0.2 sit above both.
            payout.Y = marker.Y + 0.1f;
            spaceClips.Add(payout);

            IPubClip labelWin = AttachLabel(chips, marker, "chipnum_win", name + "win", spaceClips);
            IPubClip labelBigWin = AttachLabel(chips, marker, "chipnum_winBig", name + "winBig", spaceClips);
            // The loss label exists only in Tutorial or Bloodstone, and otherwise the stack gets
            // null for it.
            IPubClip labelLoss = (_keystone.Tutorial || _keystone.Bloodstone)
                ? AttachLabel(chips, marker, "chipnum_loss", name + "loss", spaceClips) : null;
            IPubClip poof = AttachLabel(chips, marker, "chipPoof", name + "poof", spaceClips);

            // The bet stack holds the poof and loss label, and the payout stack holds the win
            // labels. The two are added to the lists together, so their indices match.
            var chipStack = new ChipStack(stack, shadow, poof, null, null, labelLoss, _keystone.Bloodstone, _random) {
                Angle = GetStackAngle(stack.X, stack.Y)
            };
            stacks.Add(chipStack);

            var payoutStack = new ChipStack(payout, null, null, labelWin, labelBigWin, null, false, _random) {
                Angle = chipStack.Angle
            };
            payouts.Add(payoutStack);
        }

        private static IPubClip AttachLabel(IPubClip chips, IPubClip marker, string export, string name,
            List<IPubClip> spaceClips) {

            // Labels are placed at the marker with Y + 0.2, fixed 100 X scale and the marker's Y
            // scale.
            IPubClip label = chips.AttachMovie(export, name, chips.GetNextHighestDepth());
            if (label == null) {
                return null;
            }

            label.X = marker.X;
            label.Y = marker.Y + 0.2f;
            label.XScale = 100f;
            label.YScale = marker.YScale;
            spaceClips.Add(label);

            return label;
        }

        private void BuildPlayerStack(int player, IPubClip playerChips, IPubClip playerShadows,
            List<IPubClip> playerClips) {

            // Each seat has three stacks from markers "playerNchips0" to "playerNchips2", combined
            // into one ChipStackMulti.
            var stacks = new IPubClip[3];
            var shadows = new IPubClip[3];
            for (int i = 0; i < 3; i++) {
                IPubClip mark = _root.GetChild("player" + player + "chips" + i);
                if (mark == null) {
                    return;
                }

                IPubClip stack = playerChips.AttachMovie("chipStack", mark.Name, playerChips.GetNextHighestDepth());
                IPubClip shadow = playerShadows.AttachMovie("chipStackShadow", mark.Name + "shadow",
                    playerShadows.GetNextHighestDepth());
                if (stack == null || shadow == null) {
                    return;
                }

                Copy(mark, stack);
                Copy(mark, shadow);
                stacks[i] = stack;
                shadows[i] = shadow;
                // Only stacks, not shadows, enter the depth sort. Shadows keep their order inside
                // their own container.
                playerClips.Add(stack);
                mark.RemoveMovieClip();
            }

            // Owner is set to the seat index, and each of the three stacks gets its own angle from
            // the pivot.
            var multi = new ChipStackMulti(stacks[0], shadows[0], stacks[1], shadows[1], stacks[2], shadows[2], _random) {
                Owner = player,
                Angle1 = GetStackAngle(stacks[0].X, stacks[0].Y),
                Angle2 = GetStackAngle(stacks[1].X, stacks[1].Y),
                Angle3 = GetStackAngle(stacks[2].X, stacks[2].Y)
            };
            _playerStacks.Add(multi);
        }

        private IPubClip ShadowsClip() {
            // An existing "shadows" clip in the art is reused, and one is created only when
            // absent.
            return _root.GetChild("shadows") ?? _root.CreateEmptyMovieClip("shadows", _root.GetNextHighestDepth());
        }

        private static void Copy(IPubClip from, IPubClip to) {
            // A null target is ignored, so callers can pass shadows that were never attached.
            if (to == null) {
                return;
            }

            to.X = from.X;
            to.Y = from.Y;
            to.XScale = from.XScale;
            to.YScale = from.YScale;
        }

        private static void SortByY(List<IPubClip> clips) {
            // Sorts ascending by Y, so a clip at Y 300 gets depth 0 and one at Y 310 gets depth 1
            // and draws above it.
            clips.Sort((a, b) => a.Y.CompareTo(b.Y));
            for (int i = 0; i < clips.Count; i++) {
                clips[i].SwapDepths(i);
            }
        }

        #endregion
    }
}
