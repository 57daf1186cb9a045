/*
 * Runs the scripted Keystone tutorial as twelve blocks of three stages, tracked in TutorialBlock
 * and TutorialStage. TutorialPreFadeIn empties the table and starts at block 1 stage 1.
 * EnterTutorialStage then queues that stage's board actions through EnterBlock and afterwards the
 * matching card from TutorialCards. ShowTutorialCard waits for all TutorialAnim animations, shows
 * the card and re-enables input. HandleTutorialInput is driven each frame from the game loop and
 * decides which pad action finishes the stage. It calls TutorialContinue, which hides the card,
 * advances the counters and re-enters the next stage. Script steps share the TutorialScript group,
 * and the animations they start share TutorialAnim.
 */
using Peldelix.Titles.Fable2.PubGames.Framework;


namespace Peldelix.Titles.Fable2.PubGames.Keystone
{
    public sealed partial class Keystone
    {
        /// <summary>
        /// Ranges from 1 to 12 while the tutorial runs. TutorialContinue sets it to 0 after the end
        /// card, and EnterTutorialStage then ends the game.
        /// </summary>
        public int TutorialBlock { get; private set; }
        public int TutorialStage { get; private set; }

        /// <summary>
        /// Cleared while a card is changing and set again by AllowTutorialInput. While it is false,
        /// HandleTutorialInput only fast-forwards.
        /// </summary>
        public bool AllowTutorialInputFlag { get; private set; }

        /// <summary>
        /// Flattens 1-based block and stage into the three-cards-per-block array. For example,
        /// block 5 stage 2 gives (5-1)*3 + (2-1) = 13, which is the card with the move-cursor and
        /// place-bets labels.
        /// </summary>
        private static int CardIndex(int block, int stage) => (block - 1) * 3 + (stage - 1);

        /// <summary>
        /// Holds text keys for the title and body and up to two pad-button/label pairs. Every field
        /// defaults to null, so new() is a blank card.
        /// </summary>
        public readonly record struct TutorialCard(
            string Title = null,
            string Body = null,
            string Button1 = null,
            string Label1 = null,
            string Button2 = null,
            string Label2 = null)
        {
            /// <summary>
            /// True when the card has a title or a body. The blank entries are block 1 stage 2,
            /// block 9 stage 2 and block 12 stages 2 and 3.
            /// </summary>
            public bool Any => Body != null || Title != null;
        }

        /// <summary>
        /// Thirty-six cards, three per block, read through CardIndex, so their order must match the
        /// block and stage numbering. Stage 1 cards carry a title and a continue prompt, stage 2
        /// cards name the input the stage waits for, and stage 3 cards wrap up the block. The
        /// button strings name pad inputs shown by the overlay.
        /// </summary>
        public static readonly TutorialCard[] TutorialCards =
        [
            // Block 1
            new("txtTutorialH1", "txtTutorialA1", "a", "txtTutorialContinue"),
            new(),
            new(Body: "txtTutorialC1", Button1: "a", Label1: "txtTutorialContinue"),
            // Block 2
            new("txtTutorialH2", "txtTutorialA2", "a", "txtTutorialContinue"),
            new(Body: "txtTutorialB2", Button1: "x", Label1: "txtTutorialRollDice"),
            new(Body: "txtTutorialC2", Button1: "a", Label1: "txtTutorialContinue"),
            // Block 3
            new("txtTutorialH3", "txtTutorialA3", "a", "txtTutorialContinue"),
            new(Body: "txtTutorialB3", Button1: "x", Label1: "txtTutorialRollDice"),
            new(Body: "txtTutorialC3", Button1: "a", Label1: "txtTutorialContinue"),
            // Block 4
            new("txtTutorialH4", "txtTutorialA4", "a", "txtTutorialContinue"),
            new(Body: "txtTutorialB4", Button1: "x", Label1: "txtTutorialRollDice"),
            new(Body: "txtTutorialC4", Button1: "a", Label1: "txtTutorialContinue"),
            // Block 5
            new("txtTutorialH5", "txtTutorialA5", "a", "txtTutorialContinue"),
            new(Body: "txtTutorialB5", Button1: "ls", Label1: "txtTutorialMoveCursor", Button2: "a",
                Label2: "txtTutorialPlaceBets"),
            new(Body: "txtTutorialC5", Button1: "a", Label1: "txtTutorialContinue"),
            // Block 6
            new("txtTutorialH6", "txtTutorialA6", "a", "txtTutorialContinue"),
            new(Body: "txtTutorialB6", Button1: "lt", Label1: "txtTutorialOddsOverlay"),
            new(Body: "txtTutorialC6", Button1: "lt", Label1: "txtTutorialOddsOverlay", Button2: "a",
                Label2: "txtTutorialContinue"),
            // Block 7
            new("txtTutorialH7", "txtTutorialA7", "a", "txtTutorialContinue"),
            new(Body: "txtTutorialB7", Button1: "ls", Label1: "txtTutorialMoveCursor", Button2: "a",
                Label2: "txtTutorialPlaceBets"),
            new(Body: "txtTutorialC7", Button1: "a", Label1: "txtTutorialContinue"),
            // Block 8
            new("txtTutorialH8", "txtTutorialA8", "a", "txtTutorialContinue"),
            new(Body: "txtTutorialB8", Button1: "x", Label1: "txtTutorialRollDice"),
            new(Body: "txtTutorialC8", Button1: "a", Label1: "txtTutorialContinue"),
            // Block 9
            new("txtTutorialH9", "txtTutorialA9", "a", "txtTutorialContinue"),
            new(),
            new(Body: "txtTutorialC9", Button1: "a", Label1: "txtTutorialContinue"),
            // Block 10
            new("txtTutorialH10", "txtTutorialA10", "a", "txtTutorialContinue"),
            new(Body: "txtTutorialB10", Button1: "x", Label1: "txtTutorialRollDice"),
            new(Body: "txtTutorialC10", Button1: "a", Label1: "txtTutorialContinue"),
            // Block 11
            new("txtTutorialH11", "txtTutorialA11", "a", "txtTutorialContinue"),
            new(Body: "txtTutorialB11", Button1: "x", Label1: "txtTutorialRollDice"),
            new(Body: "txtTutorialC11", Button1: "a", Label1: "txtTutorialContinue"),
            // Block 12: end of tutorial
            new("txtTutorialH12", "txtTutorialA12", "b", "txtTutorialEndTutorial"),
            new(),
            new()
        ];

        /// <summary>
        /// Called from PreFadeIn before the board is revealed. Sets fixed dice faces, zeroes the
        /// human's chips and chip stack, and hides the name, bet stats and chip total so that block
        /// 5 can fade them in. Quick tips stay off until block 6 turns them on.
        /// </summary>
        public void TutorialPreFadeIn()
        {
            TutorialBlock = FirstTutorialBlock;
            TutorialStage = FirstTutorialStage;

            BlockTutorialInput();
            if (OverlayManager is IPubTutorialOverlays overlays)
                overlays.AllowQuickTips = false;
            Board?.SetDiceValues(4, 3, 6);
            var stack = Board?.GetPlayerStack(0);
            if (stack != null)
                stack.Value = 0;
            var human = GetHumanPlayer();
            if (human != null)
                human.Chips = 0;
            // Zeroing the displayed chip count as well as the stack leaves
            // UpdatePlayerChipDisplays with no difference to count down.
            SetLastChips(0, 0);
            Board?.HidePlayerName(0);
            Board?.SetBetStatsAlpha(0.0f);
            Board?.SetChipTotalAlpha(0, 0.0f);
        }

        /// <summary>
        /// After the end card the block is 0 and falls outside the range, so the game ends after
        /// MinAiBetWaitTime. Otherwise two blocking TutorialScript callbacks are queued in order:
        /// first the stage's board actions, then its card.
        /// </summary>
        public void EnterTutorialStage()
        {
            if (TutorialBlock < FirstTutorialBlock || TutorialBlock > LastTutorialBlock)
            {
                DelayCallback(MinAiBetWaitTime, _ => EndGame(), null,
                    TutorialScript, true);
                return;
            }

            // Copies the counters into locals so the queued lambdas keep this stage's values even
            // if TutorialContinue changes the properties before they run.
            int block = TutorialBlock;
            int stage = TutorialStage;
            DelayCallback(1.0, _ => EnterBlock(block, stage), null,
                TutorialScript, true);
            // Only the block 6 stage 3 card appears without a fade. It pairs with
            // TutorialContinue, which hides the block 6 stage 2 card without the tell sound.
            bool fade = block != 6 || stage != 3;
            DelayCallback(1.0, _ => ShowTutorialCard(fade), null,
                TutorialScript, true);
        }

        public void ShowTutorialCard(bool fade)
        {
            // Queued first so the card waits until the TutorialAnim animations started by
            // EnterBlock, including inserted delays, have finished.
            AddTutorialAnimWait();
            // Guards the array index. After the end card both counters are 0, so no card is shown
            // but input is still re-enabled.
            if (TutorialBlock >= FirstTutorialBlock && TutorialBlock <= LastTutorialBlock &&
                TutorialStage >= FirstTutorialStage && TutorialStage <= LastTutorialStage)
            {
                if (OverlayManager is IPubTutorialOverlays tutorialOverlays)
                {
                    var card = TutorialCards[CardIndex(TutorialBlock, TutorialStage)];
                    tutorialOverlays.ShowTutorial(card.Title, card.Body,
                        card.Button1, card.Label1, card.Button2, card.Label2,
                        fade, TutorialScript);
                }
            }

            // This callback is not blocking, and AllowTutorialInput also drops the fast-forward
            // speed back to 1.0.
            DelayCallback(1.0, _ => AllowTutorialInput(), null,
                TutorialScript);
        }

        /// <summary>
        /// Blocks input first so one press cannot advance two stages before the next card appears.
        /// Moving past stage 3 starts the next block at stage 1. Reaching stage 2 of the last block
        /// ends the tutorial by setting both counters to 0. In blocks 1 and 9, stage 2 is skipped
        /// because its card is blank. For example, block 11 stage 3 moves to block 12 stage 1, and
        /// pressing B there leads to 0/0.
        /// </summary>
        public void TutorialContinue()
        {
            BlockTutorialInput();

            // Only leaving block 6 stage 2 hides the card without the tell sound.
            bool playTellSound = TutorialBlock != 6 || TutorialStage != 2;
            (OverlayManager as IPubTutorialOverlays)?.HideTutorial(playTellSound, TutorialScript);

            ++TutorialStage;
            if (TutorialStage > LastTutorialStage)
            {
                ++TutorialBlock;
                TutorialStage = FirstTutorialStage;
            }
            else if (TutorialStage == 2)
            {
                if (TutorialBlock == LastTutorialBlock)
                {
                    TutorialBlock = 0;
                    TutorialStage = 0;
                }
                else if (TutorialBlock == 1 || TutorialBlock == 9)
                {
                    ++TutorialStage;
                }
            }

            EnterTutorialStage();
        }

        /// <summary>
        /// Resets the callback speed so any fast-forward started while input was blocked stops when
        /// the player is asked to act.
        /// </summary>
        public void AllowTutorialInput()
        {
            CallbackManager.Speed = 1.0;
            AllowTutorialInputFlag = true;
        }

        public void BlockTutorialInput() => AllowTutorialInputFlag = false;

        /// <summary>
        /// When the pad is null, nothing happens. Block 5 and block 7 stage 2 take cursor bets on
        /// fixed targets. Block 6 stage 2 advances as soon as the quick tips overlay is showing.
        /// That check ignores BlockGameInput because GameLoop sets BlockGameInput true whenever
        /// quick tips are open. Roll stages wait for X, the end card waits for B, and every other
        /// card continues on A.
        /// </summary>
        public void HandleTutorialInput(GamePad pad, double ticks)
        {
            if (pad == null)
                return;

            // Hold A to play the tutorial faster.
            if (!AllowTutorialInputFlag)
            {
                if (!BlockGameInput && pad.BtnAPressed)
                    CallbackManager.Speed = TutorialFastForward;
                return;
            }

            var human = GetHumanPlayer();
            if (human == null)
                return;

            // The specific block and stage checks come before the final A branch, so A alone
            // cannot skip an interactive stage.
            if (!BlockGameInput && TutorialBlock == 5 && TutorialStage == 2)
            {
                PlaceTutorialBets(pad, ticks, human, true, 5, 6, 7);
            }
            else if (!BlockGameInput && TutorialBlock == 7 && TutorialStage == 2)
            {
                PlaceTutorialBets(pad, ticks, human, false, 21, 38, 39);
            }
            else if (TutorialBlock == 6 && TutorialStage == 2)
            {
                // Block 6: continue once the quick tips overlay is opened.
                if (OverlayManager is IPubTutorialOverlays tutorialOverlays && tutorialOverlays.QuickTipsShowing)
                    TutorialContinue();
            }
            else if (TutorialStage == 2 && TutorialBlock is 2 or 3 or 4 or 8 or 10 or 11)
            {
                if (!BlockGameInput && pad.BtnXPressed)
                    TutorialContinue();
            }
            else if (TutorialBlock == LastTutorialBlock)
            {
                // Block 12 is the tutorial end card.
                if (!BlockGameInput && pad.BtnBPressed)
                    TutorialContinue();
            }
            else if (!BlockGameInput && pad.BtnAPressed)
            {
                TutorialContinue();
            }
        }

        /// <summary>
        /// Moves the cursor and, on A, places one minimum unit on the focused space. The bet is
        /// accepted only if the space is one of the three targets and has no bet yet; anything else
        /// plays the limit sound. When all three targets hold a bet, the tutorial continues. The
        /// arch flag picks which bet total is recounted.
        /// </summary>
        private void PlaceTutorialBets(GamePad pad, double ticks, KeystonePlayer human, bool arch, int a, int b, int c)
        {
            Navigate(pad, ticks, null);
            if (!pad.BtnAPressed)
                return;

            int[] bets = human.Bets;
            // A second press on a target that already has a bet is refused, so each target ends
            // with exactly one unit.
            if ((Current != a && Current != b && Current != c) || bets[Current] > 0)
            {
                PlayDelayedSound(0.0, "G_limitReached", TutorialAnim);
                return;
            }

            // Charges the human's chips through ChangeBet. Block 5 gives the human 100 chips, so
            // these bets come out of that amount.
            ChangeBet(GetPayoutBet(Current), human, Current, true, TutorialAnim);
            UpdateBetStatsRecount(arch);
            if (bets[a] > 0 && bets[b] > 0 && bets[c] > 0)
                TutorialContinue();
        }

        /// <summary>
        /// Prevents the script from progressing until all animations owned by the tutorial have finished.
        /// </summary>
        public void AddTutorialAnimWait()
        {
            // The check returns true once no callback in the TutorialAnim group is in use. Being
            // blocking in the TutorialScript group, it holds back later script steps until then.
            var callback = new Callback
            {
                CallbackMethod = (_, _, _) => WaitForTutorialAnimationsToEnd(),
                Blocking = true,
                Group = TutorialScript
            };
            CallbackManager.AddCallbackObject(callback);
        }

        private bool WaitForTutorialAnimationsToEnd() => !CallbackManager.IsGroupInUse(TutorialAnim);

        /// <summary>
        /// Puts a blocking Delay into the TutorialAnim group. The next AddTutorialAnimWait
        /// therefore also waits out this delay, which gives the script a pause.
        /// </summary>
        public void InsertTutorialDelay(double delay)
        {
            InsertDelay(delay, TutorialAnim);
        }

        /// <summary>
        /// The end callback does nothing; only the time the Delay occupies its group matters.
        /// </summary>
        public void InsertDelay(double delay, object group)
        {
            DelayCallback(delay, _ => DoneBlocking(), null, group, true);
        }

        public void DoneBlocking()
        {
        }

        #region Stage helpers

        public void TutorialShowFocus(int id)
        {
            Board?.ShowFocus(id, true, true, TutorialAnim, false);
        }

        /// <summary>
        /// Marks all sixteen stones intact again and resets CurrentRoll to 1, so the next first
        /// roll can be a jackpot. Then plays the reveal and pauses 3000.
        /// </summary>
        public void TutorialRevealArch()
        {
            ResetArchStones();
            Board?.RevealStones(TutorialAnim);
            InsertTutorialDelay(3000.0);
        }

        /// <summary>
        /// Removes the dice and plays the collapse under TutorialAnim, then pauses 3000 so the next
        /// card waits.
        /// </summary>
        public void TutorialCollapseArch()
        {
            Board?.RemoveDice(400.0, TutorialAnim, true);
            Board?.CollapseArch(TutorialAnim);
            InsertTutorialDelay(3000.0);
        }

        public void TutorialRemoveBets()
        {
            AnimateLostBetRemoval(false, TutorialAnim);
        }

        public void TutorialShowPayouts()
        {
            ShowPayoutStacks(TutorialAnim);
        }

        /// <summary>
        /// The pause covers the time PresentDice reports plus MinAiBetWaitTime.
        /// </summary>
        public void TutorialPresentDice()
        {
            double presentTime = Board?.PresentDice(MaxBetWaitTime, TutorialAnim) ?? 0.0;
            InsertTutorialDelay(MinAiBetWaitTime + presentTime);
            HilightWinningSpaces(TutorialAnim);
        }

        /// <summary>
        /// The number above the arch uses RollTotal - 3, which maps totals 3 to 18 onto stones 0 to
        /// 15.
        /// </summary>
        public void TutorialRoll()
        {
            Board?.RollDice(Roll1, Roll2, Roll3, false, TutorialAnim);
            InsertTutorialDelay(3500.0);
            Board?.ShowNumberAbove(RollTotal - 3, true, TutorialAnim, true, 0.0);
        }

        /// <summary>
        /// Fixes the dice, marks winners and settles payouts on board 0 at once, so players' chips
        /// and bets change before anything is shown. The rolling and presenting animations are then
        /// queued, each behind an animation wait. When allowInner is false, only the arch stone can
        /// win. When removeDice is true, the previous dice are cleared first.
        /// </summary>
        public void TutorialStartRoll(int roll1, int roll2, int roll3, bool allowInner, bool removeDice)
        {
            SetRoll(roll1, roll2, roll3);
            FindWinningSpaces(allowInner);
            // Filling Payouts here lets later steps, such as TutorialRemoveBets,
            // TutorialShowPayouts and MoveWinsToPlayers, work from this roll's results.
            GenerateAndResolvePayouts(BoardInfos[0]);
            InsertTutorialDelay(1.0);
            if (removeDice)
                Board?.RemoveDice(400.0, TutorialAnim, true);
            AddTutorialAnimWait();
            DelayCallback(1.0, _ => TutorialRoll(), null,
                TutorialScript, true);
            AddTutorialAnimWait();
            DelayCallback(1.0, _ => TutorialPresentDice(), null,
                TutorialScript, true);
            AddTutorialAnimWait();
        }

        /// <summary>
        /// Clears the winning highlights, animates the stone away and marks it missing in the
        /// intact-stone table. Later rolls in the same arch then pass the hit outward.
        /// </summary>
        public void TutorialFinishRoll()
        {
            UnHilightWinningSpaces(TutorialAnim);
            Board?.RemoveStone(ArchStoneToRemove, TutorialAnim);
            RemoveArchStone();
            InsertTutorialDelay(MinAiBetWaitTime);
        }

        #endregion

        /// <summary>
        /// Builds an AnimateValue from startValue to endValue over time after delay, with an end
        /// callback and group. Queuing it is left to the caller.
        /// </summary>
        public static AnimateValue SetChipStackMultiValue(double startValue, double endValue, double time, double delay,
            PubEndCallback endCallback, object userData, IAnimValue stack, object group)
        {
            var animateValue = new AnimateValue(startValue, endValue, stack, time, delay, PubAnimParams.None);
            animateValue.SetEndCallback(endCallback, userData);
            animateValue.Group = group;
            return animateValue;
        }

        #region Block teaching views

        /// <summary>
        /// Selects the scripted board actions for a block and stage. Any pair not listed only shows
        /// its card.
        /// </summary>
        private void EnterBlock(int block, int stage)
        {
            switch (block, stage)
            {
                case (2, 2):
                    EnterBlock2Stage2();
                    break;
                case (2, 3):
                    EnterBlock2Stage3();
                    break;
                case (3, 3):
                    EnterBlock3Stage3();
                    break;
                case (4, 3):
                    EnterBlock4Stage3();
                    break;
                case (5, 2):
                    EnterBlock5Stage2();
                    break;
                case (5, 3):
                    EnterBlock5Stage3();
                    break;
                case (6, 2):
                    EnterBlock6Stage2();
                    break;
                case (7, 2):
                    EnterBlock7Stage2();
                    break;
                case (7, 3):
                    EnterBlock7Stage3();
                    break;
                case (8, 3):
                    EnterBlock8Stage3();
                    break;
                case (9, 3):
                    EnterBlock9Stage3();
                    break;
                case (10, 2):
                    EnterBlock10Stage2();
                    break;
                case (10, 3):
                    EnterBlock10Stage3();
                    break;
                case (11, 1):
                    EnterBlock11Stage1();
                    break;
                case (11, 2):
                    EnterBlock11Stage2();
                    break;
                case (11, 3):
                    EnterBlock11Stage3();
                    break;
            }
        }

        private void EnterBlock2Stage2() => TutorialRevealArch();

        /// <summary>
        /// The dice 3, 6 and 2 total 11, so FindWinningSpaces picks stone 11 - 3 = 8, which is
        /// removed after the dice are presented.
        /// </summary>
        private void EnterBlock2Stage3()
        {
            TutorialStartRoll(3, 6, 2, false, true);
            DelayCallback(1.0, _ => InsertTutorialDelay(MinAiBetWaitTime), null,
                TutorialScript, true);
            DelayCallback(1.0, _ => TutorialFinishRoll(), null, TutorialScript, true);
            DelayCallback(1.0, _ => InsertTutorialDelay(MinAiBetWaitTime), null,
                TutorialScript, true);
        }

        /// <summary>
        /// The dice 5, 5 and 1 again total 11. Stone 8 is already gone and 8 is above 7, so the hit
        /// moves outward to stone 9.
        /// </summary>
        private void EnterBlock3Stage3()
        {
            TutorialStartRoll(5, 5, 1, false, true);
            DelayCallback(1.0, _ => InsertTutorialDelay(MinAiBetWaitTime), null,
                TutorialScript, true);
            DelayCallback(1.0, _ => TutorialFinishRoll(), null, TutorialScript, true);
            DelayCallback(1.0, _ => InsertTutorialDelay(MinAiBetWaitTime), null,
                TutorialScript, true);
        }

        /// <summary>
        /// The dice 1, 4 and 5 total 10, so stone 7 is removed. With 7 and 8 both gone, the arch
        /// meets the game-over rule, which the collapse that follows shows.
        /// </summary>
        private void EnterBlock4Stage3()
        {
            TutorialStartRoll(1, 4, 5, false, true);
            DelayCallback(1.0, _ => InsertTutorialDelay(MinAiBetWaitTime), null,
                TutorialScript, true);
            DelayCallback(1.0, _ => TutorialFinishRoll(), null, TutorialScript, true);
            DelayCallback(1.0, _ => InsertTutorialDelay(MinAiBetWaitTime), null,
                TutorialScript, true);
            DelayCallback(1.0, _ => TutorialCollapseArch(), null, TutorialScript, true);
        }

        /// <summary>
        /// Gives the human 100 chips and fades in the hidden stack and chip total over a freshly
        /// revealed arch. It also turns on the arch-bet highlight and focuses space 5, the first
        /// target that PlaceTutorialBets accepts in this stage.
        /// </summary>
        private void EnterBlock5Stage2()
        {
            var human = GetHumanPlayer();
            if (human != null)
                human.Chips = 100;

            var stack = Board?.GetPlayerStack(0);
            stack?.SetAlpha(0.0f);

            TutorialRevealArch();

            if (stack != null)
            {
                // Animating from 100 to 100 just sets the stack's value inside the TutorialAnim
                // group, so it is applied in step with the other animations.
                CallbackManager.AddCallbackObject(SetChipStackMultiValue(
                    100.0, 100.0, 1.0, 0.0, null, null, stack, TutorialAnim));
                Board?.FadeInPlayerStack(0, MaxBetWaitTime, TutorialAnim);
            }

            Board?.FadeInChipTotal(0, MaxBetWaitTime, TutorialAnim, true);
            Board?.ShowTutorialHilight(true, false, TutorialAnim, false);
            Current = 5;
            Board?.ShowFocus(Current, true, true, TutorialAnim, false);
        }

        private void EnterBlock5Stage3()
        {
            Board?.ShowTutorialHilight(false, false, TutorialAnim, false);
            Board?.ShowFocus(Current, false, true, TutorialAnim, false);
        }

        /// <summary>
        /// Opening the quick tips overlay is what HandleTutorialInput waits for in this stage.
        /// </summary>
        private void EnterBlock6Stage2()
        {
            if (OverlayManager is IPubTutorialOverlays tutorialOverlays)
                tutorialOverlays.AllowQuickTips = true;
        }

        /// <summary>
        /// Turns quick tips off again, switches the highlight to the inside spaces, and puts the
        /// cursor on 21, the first inside target.
        /// </summary>
        private void EnterBlock7Stage2()
        {
            Board?.ShowTutorialHilight(true, true, TutorialAnim, false);
            if (OverlayManager is IPubTutorialOverlays tutorialOverlays)
                tutorialOverlays.AllowQuickTips = false;
            PlayDelayedSound(0.0, "K_startInsideBetting", TutorialAnim);
            Current = 21;
            Board?.ShowFocus(Current, true, true, TutorialAnim, false);
            UpdateBetStatsRecount(false);
        }

        private void EnterBlock7Stage3()
        {
            Board?.ShowTutorialHilight(false, true, TutorialAnim, false);
            Board?.ShowFocus(Current, false, true, TutorialAnim, false);
        }

        /// <summary>
        /// The dice 2, 1 and 5 total 8, which points at stone 5 of the arch revealed in block 5.
        /// Inside spaces may win here and the dice are left in place. Losing inside bets are swept,
        /// payouts are shown, and the stats are refreshed without blocking.
        /// </summary>
        private void EnterBlock8Stage3()
        {
            TutorialStartRoll(2, 1, 5, true, false);
            AddTutorialAnimWait();
            DelayCallback(1.0, _ => TutorialRemoveBets(), null, TutorialScript, true);
            AddTutorialAnimWait();
            DelayCallback(1.0, _ => TutorialShowPayouts(), null, TutorialScript, true);
            AddTutorialAnimWait();
            DelayCallback(1.0, _ => UpdateBetStats(), null, TutorialScript, false);
        }

        /// <summary>
        /// Collects the previous roll's payouts, removes its stone and moves focus to space 32.
        /// </summary>
        private void EnterBlock9Stage3()
        {
            MoveWinsToPlayers(TutorialAnim);
            AddTutorialAnimWait();
            DelayCallback(1.0, _ => TutorialFinishRoll(), null, TutorialScript, true);
            DelayCallback(1.0, _ => TutorialShowFocus(32), null, TutorialScript, true);
            AddTutorialAnimWait();
        }

        /// <summary>
        /// Rebuilds a fresh arch and places a preset bet of one unit on each of twelve spaces,
        /// seven arch and five inside. The human keeps 100 minus their cost. With the constructor's
        /// limits (10 per arch unit and 5 per inside unit), that is 100 - 70 - 25 = 5 chips.
        /// </summary>
        private void EnterBlock10Stage2()
        {
            ResetArchStones();
            Board?.SetStoneOnArch(5);
            var human = GetHumanPlayer();
            if (human == null)
                return;

            int[] inside = [1, 2, 5, 6, 7, 10, 15, 21, 38, 31, 41, 39];
            int remaining = 100;
            foreach (int id in inside)
                remaining -= GetPayoutBet(id);

            human.Chips = remaining;
            var stack = Board?.GetPlayerStack(0);
            if (stack != null)
                stack.Value = human.Chips;

            foreach (int id in inside)
            {
                var chipStack = Board?.GetChipStack(0, id);
                if (chipStack != null)
                    chipStack.Value = GetPayoutBet(id);
                // Bets are written directly instead of through ChangeBet, so no sounds play and
                // chips are not charged twice.
                human.Bets[id] = GetPayoutBet(id);
            }

            ArchWinsValue = 0;
            InsideWinsValue = 0;
            UpdateBetStatsRecount(true);
            UpdateBetStatsRecount(false);

            Board?.ShowFocus(32, false, true, TutorialAnim, false);
        }

        /// <summary>
        /// Because the arch was reset in the previous stage, CurrentRoll is 1. Three sixes total
        /// 18, so this is a jackpot: every arch space wins and stone 15 is the one removed.
        /// </summary>
        private void EnterBlock10Stage3()
        {
            AllowJackpot = true;
            TutorialStartRoll(6, 6, 6, true, true);
            AddTutorialAnimWait();
            DelayCallback(1.0, _ => TutorialRemoveBets(), null, TutorialScript, true);
            AddTutorialAnimWait();
            DelayCallback(1.0, _ => TutorialShowPayouts(), null, TutorialScript, true);
            AddTutorialAnimWait();
            DelayCallback(1.0, _ => UpdateBetStats(), null, TutorialScript, false);
        }

        /// <summary>
        /// Pays out the jackpot and removes stone 15. Losing an end stone meets the game-over rule,
        /// so the arch collapses and a new one is revealed for the Bloodstone block.
        /// </summary>
        private void EnterBlock11Stage1()
        {
            MoveWinsToPlayers(TutorialAnim);
            AddTutorialAnimWait();
            DelayCallback(1.0, _ => TutorialFinishRoll(), null, TutorialScript, true);
            DelayCallback(1.0, _ => InsertTutorialDelay(MinAiBetWaitTime), null,
                TutorialScript, true);
            DelayCallback(1.0, _ => TutorialCollapseArch(), null, TutorialScript, true);
            AddTutorialAnimWait();
            DelayCallback(1.0, _ => TutorialRevealArch(), null, TutorialScript, true);
        }

        /// <summary>
        /// Switches to Bloodstone with every bet limit at 10. It overwrites the payout rates of
        /// spaces 23 and 39 for the rest of the session, and presets one unit on sixteen spaces,
        /// four on the arch and twelve inside. The arch total shows the Bloodstone exposure rather
        /// than chips staked.
        /// </summary>
        private void EnterBlock11Stage2()
        {
            Bloodstone = true;
            Board?.ClearAllHilights();
            Board?.InitBetStats();

            MaxInsideBet = 10;
            MinInsideBet = 10;
            MinBet = 10;
            MaxBet = 10;
            InitBetLimits();

            const int id = 23;
            const int id1 = 39;
            _payoutRate[id] = 80;
            _payoutRate[id1] = 13;

            int[] highlight = [4, 5, 6, 11, 16, 18, 19, 21, 23, 25, 27, 30, 31, 37, 39, 40];
            // Each listed space's stack on seat 0 is switched over before its value is set below.
            foreach (int spaceId in highlight)
                Board?.SwitchToLammer(Board.GetChipStack(0, spaceId));

            var human = GetHumanPlayer();
            if (human == null)
                return;

            foreach (int spaceId in highlight)
            {
                var chipStack = Board?.GetChipStack(0, spaceId);
                if (chipStack != null)
                    chipStack.Value = GetPayoutBet(spaceId);
                human.Bets[spaceId] = GetPayoutBet(spaceId);
            }

            ArchBetsValue = BloodstoneExposure(human, false);
            ArchWinsValue = 0;
            InsideBetsValue = 0;
            InsideWinsValue = 0;
            UpdateBetStatsRecount(true);
        }

        /// <summary>
        /// The dice 4, 4 and 2 total 10, so stone 7 of the fresh arch wins. No lost bets are swept
        /// before the payouts, matching the Bloodstone path of the normal game.
        /// </summary>
        private void EnterBlock11Stage3()
        {
            AllowJackpot = true;
            TutorialStartRoll(4, 4, 2, true, false);
            AddTutorialAnimWait();
            DelayCallback(1.0, _ => TutorialShowPayouts(), null, TutorialScript, true);
            AddTutorialAnimWait();
            DelayCallback(1.0, _ => UpdateBetStats(), null, TutorialScript, false);
        }

        #endregion
    }
}
