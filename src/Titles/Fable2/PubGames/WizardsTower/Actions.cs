/*
 * Card-table actions for the tower game: each Action subclass here is built by a static factory
 * that takes an instance from ActionPool, fills it through Init and registers it with Action.Add,
 * after which Run is called with elapsed ticks. Run returns false until its work is done and true
 * once it has applied its final state. SwitchCard swaps a card clip for a new symbol when its time
 * runs out. ChipStack counts a player's chip total from its current text to a final value, plays a
 * win sound, and redraws three chip stacks from a denomination breakdown of the start and final
 * totals. CardTurn picks a start angle for the shortest rotation, and CardRef reaches a live card
 * clip through its name.
 */
using System;
using System.Globalization;
using Peldelix.Titles.Fable2.PubGames.Framework;

namespace Peldelix.Titles.Fable2.PubGames.WizardsTower
{
    /// <summary>
    /// Action that duplicates a card flip, setting the card to whatever value is passed.
    /// </summary>
    public sealed class SwitchCard : Action
    {
        /// <summary>The card to swap</summary>
        public string CardName { get; set; }
        /// <summary>the card's value as of the beginning of the switch</summary>
        public int CardValue { get; set; }
        /// <summary>
        /// Appended to the card symbol to form the clip name given to Cards.Swap; the value "Bonus"
        /// also starts the new clip on a random frame. Init always reassigns it, so the empty
        /// default only holds before the first Init.
        /// </summary>
        public string CardAnimation { get; set; } = string.Empty;

        /// <summary>
        /// Fills the shared pool ahead of time so the factories below can take instances from it.
        /// </summary>
        public static void Preallocate(int size)
        {
            ActionPool<SwitchCard>.Preallocate(size);
        }

        public static SwitchCard Synched(
            IPubClip thingToSwitch,
            string cardName,
            int cardValue,
            string cardAnimation,
            Action synch,
            object group = null)
        {
            SwitchCard action = ActionPool<SwitchCard>.GetFromArray();
            // Synched passes a null duration, where Delayed and Instant pass 0, and attaches the
            // synch action only after Init has run.
            action.Init(thingToSwitch, cardName, cardValue, cardAnimation, null, group);
            action.SynchedAction = synch;
            return Action.Add(action);
        }

        public static SwitchCard Delayed(
            IPubClip thingToSwitch,
            string cardName,
            int cardValue,
            string cardAnimation,
            double delay,
            object group = null)
        {
            SwitchCard action = ActionPool<SwitchCard>.GetFromArray();
            action.Init(thingToSwitch, cardName, cardValue, cardAnimation, 0, group);
            SwitchCard ret = Action.Add(action);
            // Delay is in seconds and is scaled by 1000 like Duration, so a delay of 0.5 starts
            // the action with Time at -500.
            ret.Time = -delay * 1000;
            return ret;
        }

        public static SwitchCard Instant(
            IPubClip thingToSwitch,
            string cardName,
            int cardValue,
            string cardAnimation,
            object group = null)
        {
            SwitchCard action = ActionPool<SwitchCard>.GetFromArray();
            action.Init(thingToSwitch, cardName, cardValue, cardAnimation, 0, group);
            return Action.Add(action);
        }

        public void Init(
            IPubClip thingToSwitch,
            string cardName,
            int cardValue,
            string cardAnimation,
            double? duration,
            object group)
        {
            // Pooled instances keep the values of their previous use, so Init reassigns every
            // field this class owns.
            InitActionData();
            DebugString = nameof(SwitchCard);
            CallbackData = thingToSwitch;
            CardName = cardName;
            CardValue = cardValue;
            CardAnimation = cardAnimation;
            // Seconds become thousandths, so 2 gives 2000; a null duration stays null.
            Duration = duration.HasValue ? duration.Value * 1000 : null;
            Group = group;
        }

        public override bool Run(double ticks, object callbackData, bool groupActive)
        {
            if (!this.IncrementTime(ticks))
            {
                return false;
            }

            // The swap happens only once the action reaches full completion; partial progress just
            // keeps it running.
            if (PercentDone != 1.0)
            {
                return false;
            }

            // Without a clip or a card name there is nothing to swap, so the action reports itself
            // finished.
            if (callbackData is not IPubClip clip || CardName == null)
            {
                return true;
            }

            CardClipData card = Cards.Get(CardName);
            IPubClip newCard = Cards.Swap(clip, CardName, Cards.SymbolFor(CardValue) + CardAnimation);
            // The card's stored value is updated after the swap, and only when a swap was
            // attempted.
            card.CardValue = CardValue;

            if (newCard != null && CardAnimation == "Bonus")
            {
                // A random frame in 1..TotalFrames; a draw of 0.5 on a 10-frame clip gives
                // floor(5)+1 = 6, and a missing Chance always gives frame 1.
                newCard.GotoAndPlay(
                    (int)Math.Floor((WizardsTower.Chance?.NextDouble() ?? 0.0) * newCard.TotalFrames) + 1);
            }

            return true;
        }
    }

    /// <summary>
    /// Rotational shortcut calculator.
    /// </summary>
    /// <remarks>
    /// Adjusts the pre-turn angle to fall within 180 degrees from final angle
    /// to avoid the card rotating the long way around.
    /// </remarks>
    public static class CardTurn
    {
        /// <summary>
        /// Returns startAngle shifted by whole turns so a tween to finalAngle takes the short way.
        /// Start 350, final 10: the offset -340 becomes +20, direction is 1, and 350 drops to -10,
        /// a 20-degree turn. Start 10, final 350: the offset becomes -20 and 10 rises to 370. Equal
        /// angles give direction 0 and the start comes back unchanged.
        /// </summary>
        public static double ShortestArc(double startAngle, double finalAngle)
        {
            int direction = 0;

            // The offset is folded into the -180..180 range by a single add or subtract of 360.
            double angleOffset = finalAngle - startAngle; // counter clockwise +, clockwise -
            if (angleOffset > 180)
            {
                angleOffset -= 360;
            }
            if (angleOffset < -180)
            {
                angleOffset += 360;
            }
            if (angleOffset > 0)
            {
                direction = 1; // counter clockwise
            }
            else if (angleOffset < 0)
            {
                direction = -1; // clockwise
            }

            // Each loop moves startAngle one turn at a time until it sits on the side of
            // finalAngle that matches the chosen direction.
            while (startAngle > finalAngle && direction > 0) // start angle is above the finalAngle
            {
                startAngle -= 360;
            }
            while (startAngle < finalAngle && direction < 0) // start angel is below the finalAngle
            {
                startAngle += 360;
            }

            return startAngle;
        }
    }

    /// <summary>
    /// PubClip wrapper that delegates to a live card MC resolved by name.
    /// </summary>
    public sealed class CardRef : IPubClip
    {
        /// <summary>
        /// Only the name is stored, so each member reaches whichever clip currently has that name
        /// under Cards.CardClips.
        /// </summary>
        private readonly string _name;

        public CardRef(string name)
        {
            _name = name;
        }

        /// <summary>
        /// Looked up afresh on every access; null when the card container or the named child is
        /// absent.
        /// </summary>
        private IPubClip Live => Cards.CardClips?.GetChild(_name);

        /// <summary>
        /// When no live clip exists, getters return neutral defaults (0 position and alpha, 100
        /// scale, frame 1, not visible, empty text) and setters do nothing.
        /// </summary>
        public float X { get => Live?.X ?? 0f; set { if (Live is { } c) c.X = value; } }
        public float Y { get => Live?.Y ?? 0f; set { if (Live is { } c) c.Y = value; } }
        public float Alpha { get => Live?.Alpha ?? 0f; set { if (Live is { } c) c.Alpha = value; } }
        public float XScale { get => Live?.XScale ?? 100f; set { if (Live is { } c) c.XScale = value; } }
        public float YScale { get => Live?.YScale ?? 100f; set { if (Live is { } c) c.YScale = value; } }
        public float Rotation { get => Live?.Rotation ?? 0f; set { if (Live is { } c) c.Rotation = value; } }
        public bool Visible { get => Live?.Visible ?? false; set { if (Live is { } c) c.Visible = value; } }
        public int CurrentFrame => Live?.CurrentFrame ?? 1;
        public int TotalFrames => Live?.TotalFrames ?? 1;
        public string Text { get => Live?.Text ?? string.Empty; set { if (Live is { } c) c.Text = value; } }
        public float Height => Live?.Height ?? 0f;
        public float TextHeight => Live?.TextHeight ?? 0f;
        public string Name => _name;

        public void GotoAndStop(int frame)
            => Live?.GotoAndStop(frame);
        public void GotoAndStop(string label)
            => Live?.GotoAndStop(label);
        public void GotoAndPlay(int frame)
            => Live?.GotoAndPlay(frame);
        public void Play()
            => Live?.Play();
        public void Stop()
            => Live?.Stop();
        public IPubClip GetChild(string name)
            => Live?.GetChild(name);
        public IPubClip AttachMovie(string exportName, string instanceName, int depth)
            => Live?.AttachMovie(exportName, instanceName, depth);
        /// <summary>
        /// With no live clip this returns the wrapper itself rather than null.
        /// </summary>
        public IPubClip CreateEmptyMovieClip(string name, int depth)
            => Live?.CreateEmptyMovieClip(name, depth) ?? this;
        public int GetDepth()
            => Live?.GetDepth() ?? 0;
        public void RemoveMovieClip()
            => Live?.RemoveMovieClip();
        public void SwapDepths(int depth)
            => Live?.SwapDepths(depth);
        public int GetNextHighestDepth()
            => Live?.GetNextHighestDepth() ?? 0;
        public void SetTint(
            float redMultiply,
            float greenMultiply,
            float blueMultiply,
            float redOffset,
            float greenOffset,
            float blueOffset)
            => Live?.SetTint(redMultiply, greenMultiply, blueMultiply, redOffset, greenOffset, blueOffset);
        public void SetTextFormat(PubTextFormat format)
            => Live?.SetTextFormat(format);
    }

    /// <summary>
    /// Chip stack animation. Plays coin sounds and fades the chips in as the stack grows.
    /// </summary>
    public sealed class ChipStack : Action
    {
        /// <summary>
        /// Both the frame each stack drawing is held on and the number of chip slots the redraw
        /// visits.
        /// </summary>
        private const int ChipsPerStack = 20;

        /// <summary>Localizer used to format the chip total text.</summary>
        public static Localizer Loc { get; set; }

        public int Player { get; set; }
        /// <summary>
        /// Null until the first Run, which reads the starting total from the clip's text.
        /// </summary>
        public double? StartChips { get; set; }
        public double FinalChips { get; set; }
        public double BetAmount { get; set; }
        public double PlaySoundPercent { get; set; }
        public bool PlayApplause { get; set; }
        /// <summary>
        /// Chip counts of stacks A, B and C for the starting total, used to decide which chips fade
        /// in and which fade out.
        /// </summary>
        public int OldA { get; set; }
        public int OldB { get; set; }
        public int OldC { get; set; }
        /// <summary>
        /// Denomination bands of the three stacks, set by CalculateChips for the last total it was
        /// given.
        /// </summary>
        public int MaxAChipType { get; set; }
        public int MinBChipType { get; set; }
        public int MaxBChipType { get; set; }
        public int MinCChipType { get; set; }
        /// <summary>
        /// Chips of each denomination in the breakdown from the last CalculateChips call.
        /// </summary>
        public int Num1s { get; set; }
        public int Num5s { get; set; }
        public int Num25s { get; set; }
        public int Num100s { get; set; }
        public int Num500s { get; set; }
        public int Num2000s { get; set; }
        public int Num10000s { get; set; }
        public int Num50000s { get; set; }

        public static void Preallocate(int size)
        {
            ActionPool<ChipStack>.Preallocate(size);
        }

        public static ChipStack Timed(
            IPubClip theChipTotal,
            int player,
            double finalChips,
            double betAmount,
            object group = null)
        {
            ChipStack action = ActionPool<ChipStack>.GetFromArray();
            // Timed runs for 2 seconds (2000 after Init's scaling); NoApplause is the same but
            // keeps the applause silent.
            action.Init(theChipTotal, player, finalChips, 2, betAmount, group);
            return Action.Add(action);
        }

        public static ChipStack NoApplause(
            IPubClip theChipTotal,
            int player,
            double finalChips,
            double betAmount,
            object group = null)
        {
            ChipStack action = ActionPool<ChipStack>.GetFromArray();
            action.Init(theChipTotal, player, finalChips, 2, betAmount, group);
            action.PlayApplause = false;
            return Action.Add(action);
        }

        public static ChipStack Instant(IPubClip theChipTotal, int player, double finalChips, object group = null)
        {
            ChipStack action = ActionPool<ChipStack>.GetFromArray();
            // Instant uses zero duration and a bet of 1 so the sound ratio is the raw chip change.
            action.Init(theChipTotal, player, finalChips, 0, 1, group);
            return Action.Add(action);
        }

        public void Init(
            IPubClip theChipTotal,
            int player,
            double finalChips,
            double? duration,
            double betAmount,
            object group)
        {
            InitActionData();
            DebugString = nameof(ChipStack);
            CallbackData = theChipTotal;
            Duration = duration.HasValue ? duration.Value * 1000 : null;
            Player = player;
            StartChips = null;
            FinalChips = finalChips;
            BetAmount = betAmount;
            // Infinity keeps the win sound off until the first Run picks a real trigger point.
            PlaySoundPercent = double.PositiveInfinity;
            PlayApplause = true;
            Group = group;
        }

        public override bool Run(double ticks, object callbackData, bool groupActive)
        {
            if (!this.IncrementTime(ticks))
            {
                return false;
            }

            if (callbackData is not IPubClip tmpClip)
            {
                return true; // nothing to animate
            }

            IPubClip tmpWin = WizardsTower.Root?.GetChild($"ChipChange{Player}");
            // Setup runs only on the first Run, because StartChips is set here and never cleared
            // until the next Init.
            if (!StartChips.HasValue)
            {
                // Invariant-culture parse of the displayed total; text that does not parse gives
                // NaN.
                StartChips = double.TryParse(tmpClip.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out double parsedChips)
                    ? parsedChips
                    : double.NaN;
                double chipChange = FinalChips - StartChips.Value;
                IPubClip tmpChange = tmpWin?.GetChild("ChipText");
                if (tmpChange != null)
                {
                    tmpChange.Text = string.Empty;
                }

                // Only reached when Init was given a null duration: no change gets 0, any other
                // change 2000, and the progress is recomputed.
                if (!Duration.HasValue)
                {
                    Duration = chipChange == 0 ? 0 : 2000;
                    CalculatePercentDone();
                }

                if (chipChange != 0)
                {
                    // The sound fires at a random point in the first quarter of the run; without
                    // Chance it fires on this first Run.
                    PlaySoundPercent = (WizardsTower.Chance?.NextDouble() ?? 0.0) / 4.0;
                }

                // Order matters: the old stack sizes are taken from the start breakdown, then the
                // final breakdown is left in the fields for SetSingleStack.
                CalculateChips(StartChips.Value);
                OldA = CalculateChipsInStack(1, MaxAChipType);
                OldB = CalculateChipsInStack(MinBChipType, MaxBChipType);
                OldC = CalculateChipsInStack(MinCChipType, 50000);
                CalculateChips(FinalChips);
            }

            if (PercentDone >= PlaySoundPercent)
            {
                // Change relative to bet picks the sound: start 100, final 400, bet 50 gives 6,
                // the big win; 2 to under 6 is medium; any gain below 2 is the small sound; a loss
                // or no change plays nothing.
                double bonusRatio = (FinalChips - StartChips.Value) / BetAmount;
                int panPosition = Player == 0 ? 200 : 1600;
                if (bonusRatio >= 6)
                {
                    if (Player == 0 && PlayApplause)
                    {
                        WizardsTower.Sound?.PlaySound("applause04_large");
                    }
                    WizardsTower.Sound?.PlaySound($"chips04BigWin?x={panPosition}");
                }
                else if (bonusRatio >= 2)
                {
                    if (Player == 0 && PlayApplause)
                    {
                        WizardsTower.Sound?.PlaySound("applause03_medium");
                    }
                    WizardsTower.Sound?.PlaySound($"chips03Medium?x={panPosition}");
                }
                else if (bonusRatio > 0)
                {
                    WizardsTower.Sound?.PlaySound($"chips02Several?x={panPosition}");
                }

                // Back to infinity so the sound plays once per action.
                PlaySoundPercent = double.PositiveInfinity;
            }

            double currentChips = FinalChips;
            // The count runs over the first half and then holds the final value: start 100, final
            // 300 at 25% shows 100 + 0.5 × 200 = 200.
            if (PercentDone < 0.5)
            {
                currentChips = Math.Floor(StartChips.Value + (PercentDone * 2 * (FinalChips - StartChips.Value)));
            }
            tmpClip.Text = Loc?.LocalizeString("txtChipTotal", new System.Collections.Generic.Dictionary<string, string>
            {
                ["CHIPS"] = currentChips.ToString(CultureInfo.InvariantCulture)
            }) ?? currentChips.ToString(CultureInfo.InvariantCulture);

            if (tmpWin != null)
            {
                // The change display stays fully opaque for the first half, then fades linearly to
                // 0 at the end; at 75% its alpha is 50.
                tmpWin.Alpha = (PercentDone < 0.5) ? 100 : (float)(200.0 - (PercentDone * 200.0));
            }

            // New chips fade in over the first half, reaching 100 at the midpoint; at 25% the fade
            // is 50.
            double fade = (PercentDone < 0.5) ? (PercentDone * 200.0) : 100;
            SetSingleStack("A", fade, OldA, 1, MaxAChipType);
            SetSingleStack("B", fade, OldB, MinBChipType, MaxBChipType);
            SetSingleStack("C", fade, OldC, MinCChipType, 50000);
            // Completion is reported only at exactly full progress.
            return PercentDone == 1.0;
        }

        public void SetSingleStack(string stack, double fade, int oldTotal, int smallestType, int largestType)
        {
            IPubClip drawing = WizardsTower.Root?.GetChild($"Stack{Player}{stack}");

            if (drawing == null)
            {
                return;
            }

            // The drawing is kept on frame ChipsPerStack.
            if (drawing.CurrentFrame != ChipsPerStack)
            {
                drawing.GotoAndStop(ChipsPerStack);
            }

            // Only denominations inside this stack's band count toward it.
            int tmp1s = InRange(smallestType, largestType, 1) ? Num1s : 0;
            int tmp5s = InRange(smallestType, largestType, 5) ? Num5s : 0;
            int tmp25s = InRange(smallestType, largestType, 25) ? Num25s : 0;
            int tmp100s = InRange(smallestType, largestType, 100) ? Num100s : 0;
            int tmp500s = InRange(smallestType, largestType, 500) ? Num500s : 0;
            int tmp2000s = InRange(smallestType, largestType, 2000) ? Num2000s : 0;
            int tmp10000s = InRange(smallestType, largestType, 10000) ? Num10000s : 0;
            int tmp50000s = InRange(smallestType, largestType, 50000) ? Num50000s : 0;

            int total = tmp1s + tmp5s + tmp25s + tmp100s + tmp500s + tmp2000s + tmp10000s + tmp50000s;

            // Chips are laid out from the largest denomination at slot 0 down to ones, with frames
            // 1 to 8 for 1, 5, 25, 100, 500, 2000, 10000 and 50000.
            for (int a = 0; a < total; a++)
            {
                IPubClip chip = drawing.GetChild($"chip{a}");
                if (chip != null)
                {
                    // Every chip except the top one uses the frame 8 higher, so three ones show
                    // frames 9, 9, 1.
                    int lastOffset = (a == total - 1) ? 0 : 8;
                    if (a < tmp50000s)
                    {
                        chip.GotoAndStop(8 + lastOffset);
                    }
                    else if (a < tmp50000s + tmp10000s)
                    {
                        chip.GotoAndStop(7 + lastOffset);
                    }
                    else if (a < tmp50000s + tmp10000s + tmp2000s)
                    {
                        chip.GotoAndStop(6 + lastOffset);
                    }
                    else if (a < tmp50000s + tmp10000s + tmp2000s + tmp500s)
                    {
                        chip.GotoAndStop(5 + lastOffset);
                    }
                    else if (a < tmp50000s + tmp10000s + tmp2000s + tmp500s + tmp100s)
                    {
                        chip.GotoAndStop(4 + lastOffset);
                    }
                    else if (a < tmp50000s + tmp10000s + tmp2000s + tmp500s + tmp100s + tmp25s)
                    {
                        chip.GotoAndStop(3 + lastOffset);
                    }
                    else if (a < tmp50000s + tmp10000s + tmp2000s + tmp500s + tmp100s + tmp25s + tmp5s)
                    {
                        chip.GotoAndStop(2 + lastOffset);
                    }
                    else
                    {
                        chip.GotoAndStop(1 + lastOffset);
                    }

                    // Slots past the starting count are new and take the fade-in alpha.
                    if (a >= oldTotal)
                    {
                        chip.Alpha = (float)fade;
                    }
                }
            }

            // Slots above the final count are hidden if they were also empty at the start,
            // otherwise they fade out as 100 minus the fade.
            for (int a = total; a < ChipsPerStack; a++)
            {
                IPubClip chip = drawing.GetChild($"chip{a}");
                if (chip != null)
                {
                    chip.Alpha = (a >= oldTotal) ? 0 : (float)(100 - fade);
                }
            }

            IPubClip shadow = drawing.GetChild("Shadow");
            // The shadow frame equals the stack's chip count.
            shadow?.GotoAndStop(total);
        }

        /// <summary>
        /// Splits a total into chips by greedy conversion through ratios 5, 5, 4, 5, 4, 5 and 5,
        /// keeping extra small chips below set totals, and records which denominations each stack
        /// shows.
        /// </summary>
        public void CalculateChips(double totalchips)
        {
            double tmpTotalChips = totalchips;
            // In every branch the three bands are disjoint and together cover all eight
            // denominations, so each chip lands in exactly one stack; higher thresholds shift all
            // bands upward.
            MaxAChipType = 1;
            MinBChipType = 5;
            MaxBChipType = 5;
            MinCChipType = 25;

            if (totalchips >= 500)
            {
                MaxBChipType = 25;
                MinCChipType = 100;
            }

            if (totalchips >= 3635)
            {
                MaxAChipType = 5;
                MinBChipType = 25;
                MaxBChipType = 100;
                MinCChipType = 500;
            }

            if (totalchips >= 22630)
            {
                MaxAChipType = 25;
                MinBChipType = 100;
                MaxBChipType = 500;
                MinCChipType = 2000;
            }

            if (totalchips >= 112600)
            {
                MaxAChipType = 100;
                MinBChipType = 500;
                MaxBChipType = 2000;
                MinCChipType = 10000;
            }

            if (totalchips >= 562000)
            {
                MaxAChipType = 100;
                MinBChipType = 500;
                MaxBChipType = 10000;
                MinCChipType = 50000;
            }

            // For 37: two ones remain, 5 more ones are kept (7 ones), and the remaining 30 becomes
            // 6 fives, so 7 + 30 = 37.
            Num1s = (int)(tmpTotalChips % 5);
            tmpTotalChips -= tmpTotalChips % 5;
            // Below the listed totals, five of a denomination are held back instead of being
            // converted to the next one up, and between 500 and 3635 a second five ones are kept.
            if (tmpTotalChips >= 5 && totalchips < 22630)
            {
                Num1s += 5;
                tmpTotalChips -= 5;
            }
            if (totalchips >= 500 && totalchips < 3635)
            {
                Num1s += 5;
                tmpTotalChips -= 5;
            }
            tmpTotalChips /= 5;

            Num5s = (int)(tmpTotalChips % 5);
            tmpTotalChips -= tmpTotalChips % 5;
            if (tmpTotalChips >= 5 && totalchips < 22630)
            {
                Num5s += 5;
                tmpTotalChips -= 5;
            }
            tmpTotalChips /= 5;

            Num25s = (int)(tmpTotalChips % 4);
            tmpTotalChips -= tmpTotalChips % 4;
            if (tmpTotalChips >= 4 && totalchips < 112600)
            {
                Num25s += 4;
                tmpTotalChips -= 4;
            }
            tmpTotalChips /= 4;

            Num100s = (int)(tmpTotalChips % 5);
            tmpTotalChips -= tmpTotalChips % 5;
            if (tmpTotalChips >= 5 && totalchips < 112600)
            {
                Num100s += 5;
                tmpTotalChips -= 5;
            }
            tmpTotalChips /= 5;

            Num500s = (int)(tmpTotalChips % 4);
            tmpTotalChips -= tmpTotalChips % 4;
            if (tmpTotalChips >= 4)
            {
                Num500s += 4;
                tmpTotalChips -= 4;
            }
            tmpTotalChips /= 4;

            Num2000s = (int)(tmpTotalChips % 5);
            tmpTotalChips -= tmpTotalChips % 5;
            if (tmpTotalChips >= 5 && totalchips < 562000)
            {
                Num2000s += 5;
                tmpTotalChips -= 5;
            }
            tmpTotalChips /= 5;

            Num10000s = (int)(tmpTotalChips % 5);
            tmpTotalChips -= tmpTotalChips % 5;
            if (tmpTotalChips >= 5 && totalchips < 562000)
            {
                Num10000s += 5;
                tmpTotalChips -= 5;
            }
            tmpTotalChips /= 5;

            // Whatever is left is counted as 50000 chips, shown at most 16.
            Num50000s = (int)tmpTotalChips;
            if (Num50000s > 16)
            {
                Num50000s = 16;
            }
        }

        /// <summary>
        /// Sums the counts of every denomination whose value lies in the given band.
        /// </summary>
        public int CalculateChipsInStack(int smallestType, int largestType)
        {
            int tmpTotal = 0;
            if (InRange(smallestType, largestType, 1))
            {
                tmpTotal += Num1s;
            }
            if (InRange(smallestType, largestType, 5))
            {
                tmpTotal += Num5s;
            }
            if (InRange(smallestType, largestType, 25))
            {
                tmpTotal += Num25s;
            }
            if (InRange(smallestType, largestType, 100))
            {
                tmpTotal += Num100s;
            }
            if (InRange(smallestType, largestType, 500))
            {
                tmpTotal += Num500s;
            }
            if (InRange(smallestType, largestType, 2000))
            {
                tmpTotal += Num2000s;
            }
            if (InRange(smallestType, largestType, 10000))
            {
                tmpTotal += Num10000s;
            }
            if (InRange(smallestType, largestType, 50000))
            {
                tmpTotal += Num50000s;
            }
            return tmpTotal;
        }

        /// <summary>
        /// Both band ends are inclusive.
        /// </summary>
        private static bool InRange(int smallestType, int largestType, int chipType)
        {
            return smallestType <= chipType && largestType >= chipType;
        }
    }
}
