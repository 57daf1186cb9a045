/*
 * Builds and animates a slot-style board. It attaches the board clip chosen by board type and
 * skin, and creates AnimatingSwitch reels plus a BonusSwitch. It starts each reel's spin with a
 * randomly drawn, growing duration and a closing sound for token matches, crowns, coins or bonus
 * bones. It then steps through the winning chains. NewSpin sets _chainIndex to -1 and marks the
 * first payout sequence. PlayNextWinAnimation then highlights all chains together on its first
 * call, shows one chain with payout text on each later call, and after the last chain wraps to 0
 * and clears the first-sequence flag.
 */
using System.Collections.Generic;
using Peldelix.Titles.Fable2.PubGames.Framework;

namespace Peldelix.Titles.Fable2.PubGames.MageDice;

public sealed class AnimatingGameBoard : GameBoard
{
    /// <summary>
    /// These codes are compared with Variant.Types, which maps a reel value to its symbol type.
    /// </summary>
    private const int BoneType = 5;
    private const int CrownType = 6;
    private const int BCoinType = 7;
    private const int TokMatchType = 8;

    private readonly IPubClip _boardMC;
    private readonly List<double> _spinTimes;
    private readonly double _spinTimeExtension1;
    private readonly double _spinTimeExtension2;
    private readonly MageDiceWinVars _winVars;
    private readonly Localizer _localizer;

    /// <summary>
    /// -1 means no win animation has run since the last NewSpin.
    /// </summary>
    private int _chainIndex;
    private bool _firstPayoutSequence;

    public AnimatingGameBoard(
        GameVariant v,
        int skinIndex,
        List<double> spinTimes,
        double spinTimeExtension1,
        double spinTimeExtension2,
        MageDiceWinVars winVars,
        IPubClip root,
        IPubRandom random,
        Audio audio,
        Localizer localizer)
        : base(v, random, audio)
    {
        _localizer = localizer;

        // An existing "board" clip is replaced at its own depth; otherwise the new board goes on
        // top.
        var existing = root.GetChild("board");
        int depth = existing?.GetDepth() ?? root.GetNextHighestDepth();
        existing?.RemoveMovieClip();

        // The clip name joins the board type and skin index. If the attach yields null, an empty
        // clip is used so later GetChild lookups still have a parent.
        _boardMC = root.AttachMovie($"{BoardType}switch{skinIndex}", "board", depth)
            ?? root.CreateEmptyMovieClip("board", depth);

        _winVars = winVars;
        _chainIndex = -1;
        _firstPayoutSequence = false;
        _spinTimes = spinTimes;
        _spinTimeExtension1 = spinTimeExtension1;
        _spinTimeExtension2 = spinTimeExtension2;

        if (BoardType == 3)
        {
            HideBonusReel();
        }

        HideWinAnims();
        InitGlint();
    }

    public IPubClip GetBoardClip() => _boardMC;

    /// <summary>
    /// True only while chains exist and until PlayNextWinAnimation has run past the last chain.
    /// </summary>
    public bool FirstPayoutSequence => Chains.Count > 0 && _firstPayoutSequence;

    public BonusSwitch? GetBonusSwitch() => BonusSwitch as BonusSwitch;

    public override Switch GetSwitch(int i) => Switches[i];

    private AnimatingSwitch Animating(int i) => (AnimatingSwitch)Switches[i];

    protected override Switch BuildSwitch(int id, int reeltype, int value)
    {
        return new AnimatingSwitch(Variant, id, reeltype, value, _boardMC, Audio, Random);
    }

    protected override Switch BuildBonusSwitch(int id, int reeltype, int value)
    {
        return new BonusSwitch(Variant, id, reeltype, value, _boardMC, Audio, Random);
    }

    private void HideBonusReel()
    {
        PulseAndHide("bonusShutter", alphaOnly: true);
        PulseAndHide("reel3", alphaOnly: true);
        PulseAndHide("circle3", alphaOnly: false);
        PulseAndHide("circle3x", alphaOnly: false);
    }

    /// <summary>
    /// Resets the clip to frame 1, then hides it by alpha or by visibility. A missing clip is
    /// skipped.
    /// </summary>
    private void PulseAndHide(string name, bool alphaOnly)
    {
        var clip = _boardMC.GetChild(name);
        if (clip == null) return;
        clip.GotoAndStop(1);
        if (alphaOnly)
        {
            clip.Alpha = 0;
        }
        else
        {
            clip.Visible = false;
        }
    }

    /// <summary>
    /// Hides one line clip per reel pair with a lower id first. For BoardType 3 these are line01,
    /// line02 and line12.
    /// </summary>
    private void HideWinAnims()
    {
        for (int a = 0; a < BoardType; a++)
        {
            for (int b = a + 1; b < BoardType; b++)
            {
                var clip = _boardMC.GetChild($"line{a}{b}");
                if (clip != null)
                {
                    clip.GotoAndStop(1);
                    clip.Visible = false;
                }
            }
        }
    }

    public override void NewSpin()
    {
        base.NewSpin();
        _chainIndex = -1;
        _firstPayoutSequence = true;
    }

    /// <summary>
    /// Each reel's spin length is the running total of Band draws, so later reels spin longer and
    /// stop one after another.
    /// </summary>
    public void AnimateSpin()
    {
        // Counts, per reel value, how many matching tokens have landed so far, and so picks the
        // numbered matching sound.
        int[] tokenUsed = new int[Variant.ReelImages.Count];
        int bonusUsed = 0;
        int freeSpinUsed = 0;

        PlaySound.Once(Audio, "M_flitSpinGyro", "SwitchAnim");

        double startDelay = 0.0;
        for (int i = 0; i < Variant.GameType; i++)
        {
            int first = i * 2;
            startDelay += Band(first);
            string? endSound = null;

            int type = Variant.Types[GetSwitch(i).Value];
            int value = GetSwitch(i).Value;

            // On six-reel games, reels 3 to 5 count only when linked to certain earlier reels.
            // Reels 0 to 2 and every reel of other games always count.
            if (type == TokMatchType)
            {
                if (Variant.GameType == 6)
                {
                    switch (i)
                    {
                        // Reel 3 adds to the count only when it matches reel 1. If it doesn't and
                        // the value is unseen, the count is set to 1 with no sound.
                        case 3:
                            if (GetSwitch(1).Value == value)
                            {
                                tokenUsed[value]++;
                                if (Variant.TokenPays(value, tokenUsed[value]) != 0)
                                {
                                    endSound = "M_genericMatching" + tokenUsed[value];
                                }
                            }
                            else if (tokenUsed[value] == 0)
                            {
                                tokenUsed[value] = 1;
                            }
                            break;
                        // Example: reels 2, 3 and 4 hold v and reel 1 does not. Reel 2 makes the
                        // count 1, reel 3 leaves it at 1, and reel 4 raises it to 2 and then 3
                        // through the extra step.
                        case 4:
                            if (GetSwitch(1).Value == value || GetSwitch(2).Value == value || GetSwitch(3).Value == value)
                            {
                                tokenUsed[value]++;
                                if ((GetSwitch(1).Value != value) && (GetSwitch(2).Value == value) && (GetSwitch(3).Value == value))
                                {
                                    tokenUsed[value]++;
                                }
                                if (Variant.TokenPays(value, tokenUsed[value]) != 0)
                                {
                                    endSound = "M_genericMatching" + tokenUsed[value];
                                }
                            }
                            else if (tokenUsed[value] == 0)
                            {
                                tokenUsed[value] = 1;
                            }
                            break;
                        // Reel 5 counts only when reel 2 or reel 4 holds the same value, and never
                        // sets the count to 1.
                        case 5:
                            if (GetSwitch(2).Value == value || GetSwitch(4).Value == value)
                            {
                                tokenUsed[value]++;
                                if (Variant.TokenPays(value, tokenUsed[value]) != 0)
                                {
                                    endSound = "M_genericMatching" + tokenUsed[value];
                                }
                            }
                            break;
                        default:
                            tokenUsed[value]++;
                            if (Variant.TokenPays(value, tokenUsed[value]) != 0)
                            {
                                endSound = "M_genericMatching" + tokenUsed[value];
                            }
                            break;
                    }
                }
                else
                {
                    tokenUsed[value]++;
                    if (Variant.TokenPays(value, tokenUsed[value]) != 0)
                    {
                        endSound = "M_genericMatching" + tokenUsed[value];
                    }
                }
            }
            else if (type == CrownType)
            {
                // Each crown raises the multiplier sound's number, whatever reel it lands on.
                bonusUsed++;
                endSound = "M_bonusCrownMultiplier" + bonusUsed;
            }
            else if (type == BCoinType)
            {
                if (Variant.GameType == 6)
                {
                    switch (i)
                    {
                        case 3:
                            // Reel 3 continues the coin count when reel 1 or 2 is a coin, and
                            // otherwise restarts it at 1. Reel 4 does the same with reels 1 to 3.
                            freeSpinUsed = IsFreeSpin(1) || IsFreeSpin(2) ? freeSpinUsed + 1 : 1;
                            endSound = "M_bonusCoinFreeSpin" + freeSpinUsed;
                            break;
                        case 4:
                            freeSpinUsed = (IsFreeSpin(1) || IsFreeSpin(2) || IsFreeSpin(3)) ? freeSpinUsed + 1 : 1;
                            endSound = "M_bonusCoinFreeSpin" + freeSpinUsed;
                            break;
                        case 5:
                            if (IsFreeSpin(2) || IsFreeSpin(4))
                            {
                                freeSpinUsed++;
                                endSound = "M_bonusCoinFreeSpin" + freeSpinUsed;
                            }
                            break;
                        default:
                            freeSpinUsed++;
                            endSound = "M_bonusCoinFreeSpin" + freeSpinUsed;
                            break;
                    }
                }
                else
                {
                    freeSpinUsed++;
                    // A single coin that lands on the last reel counts but plays no sound. For
                    // example, on three reels with a coin only on reel 2, the count is 1 at i ==
                    // 2.
                    if (!(i == Variant.GameType - 1 && freeSpinUsed == 1))
                    {
                        endSound = "M_bonusCoinFreeSpin" + freeSpinUsed;
                    }
                }
            }
            else if (Variant.HasBonusReel)
            {
                // Bones on the leading reels play escalating sounds. Each extension lengthens this
                // reel and, because startDelay accumulates, every later reel too.
                if (i == 0 && type == BoneType)
                {
                    endSound = "M_bonusMatching1";
                }
                if (i == 1 && IsBonusReel(0))
                {
                    startDelay += _spinTimeExtension1;
                    if (type == BoneType)
                    {
                        endSound = "M_bonusMatching2";
                    }
                }
                else if (i == 2 && IsBonusReel(1) && IsBonusReel(0))
                {
                    startDelay += _spinTimeExtension2;
                    if (type == BoneType)
                    {
                        endSound = "M_bonusMatching3";
                    }
                }
            }

            // The accumulated startDelay is passed as the reel's spin duration in seconds.
            Animating(i).SpinReel(startDelay, endSound);
        }

        bool IsFreeSpin(int reel) => Variant.Types[GetSwitch(reel).Value] == BCoinType;
        bool IsBonusReel(int reel) => Variant.Types[GetSwitch(reel).Value] == BoneType;
    }

    /// <summary>
    /// Draws a value between _spinTimes[pair] and _spinTimes[pair + 1]. For example, [1.0, 1.5,
    /// 0.3, 0.5] gives reel 0 a draw from 1.0 to 1.5 and reel 1 a further 0.3 to 0.5. Pairs beyond
    /// the list add 0.
    /// </summary>
    private double Band(int pair)
    {
        if (pair + 1 >= _spinTimes.Count)
        {
            return 0.0;
        }

        return _spinTimes[pair] + Random.NextDouble() * (_spinTimes[pair + 1] - _spinTimes[pair]);
    }

    public void AnimateBonusSpin()
    {
        GetBonusSwitch()?.Show();
        PlaySound.Once(Audio, "M_bonusFourthSwitchReveal");
        // Speed-up is switched off, so the reveal runs at normal pace.
        MageDice.SpeedAnimation = false;

        string? endSound = null;
        var bonusSwitch = GetBonusSwitch();
        if (bonusSwitch != null && Variant.Types[bonusSwitch.Value] == BoneType)
        {
            endSound = "W_bonusSetxLots";
        }
        PlaySound.Once(Audio, "M_flitSpinStart4thReel", "SwitchAnim");
        // Unlike AnimateSpin, the duration here is the first extension plus one fresh draw from
        // the first band, with no stacking.
        GetBonusSwitch()?.SpinReel(_spinTimeExtension1 + Band(0), endSound);
    }

    public void AnimateBonus2Spin()
    {
        MageDice.SpeedAnimation = false;
        PlaySound.Once(Audio, "M_flitSpinGyro", "SwitchAnim");
        GetBonusSwitch()?.SpinReel(_spinTimeExtension1 + Band(0), null);
        // Every reel gets its own draw from the first band, so all reels finish at about the same
        // time rather than in sequence.
        for (int i = 0; i < Variant.GameType; i++)
        {
            Animating(i).SpinReel(_spinTimeExtension1 + Band(0), null);
        }
    }

    public void PlayNextWinAnimation()
    {
        if (_chainIndex < 0)
        {
            // With two or more chains, the loop highlights each chain at once without payout text.
            // The last pass runs one past the end, so AnimateChain only plays the glow sound. With
            // fewer than two chains, this first call shows nothing.
            if (Chains.Count > 1)
            {
                while (_chainIndex < Chains.Count)
                {
                    _chainIndex++;
                    AnimateChain(false);
                }
            }
            _chainIndex = 0;
            return;
        }

        // After the last chain, the index wraps to 0 and the first sequence ends. Later calls
        // cycle through the chains again.
        if (_chainIndex >= Chains.Count)
        {
            _chainIndex = 0;
            _firstPayoutSequence = false;
            return;
        }

        AnimateChain(true);
        _chainIndex++;
    }

    private void AnimateChain(bool showFloaty)
    {
        if (_chainIndex >= Chains.Count)
        {
            PlaySound.Once(Audio, "SB_highlightGlow");
            return;
        }

        var chain = Chains[_chainIndex];
        int level = 0;
        // Level chooses which circle clip each switch plays: more than 5 switches gives 2, 4 or 5
        // switches or any bonus level gives 1, and otherwise 0.
        if (chain.Count > 5)
        {
            level = 2;
        }
        else if (chain.Count > 3 || BonusLevel > 0)
        {
            level = 1;
        }

        for (int i = 0; i < chain.Count; i++)
        {
            if (chain[i] is AnimatingSwitch animSwitch)
            {
                animSwitch.PlayWinAnimation(level);
            }

            for (int j = i + 1; j < chain.Count; j++)
            {
                // Line clips are looked up for each switch pair in chain order, such as IDs 0 then
                // 2 giving "line02". Pairs with no matching clip are skipped.
                var lineClip = _boardMC.GetChild($"line{chain[i].ID}{chain[j].ID}");
                if (lineClip != null)
                {
                    AnimateWin.Timed(lineClip, 1.0, "Payout");
                }
            }
        }

        if (showFloaty)
        {
            int payout = Payouts[_chainIndex];
            int payoutType = PayoutTypes[_chainIndex];
            // The payout type picks the text wording: a multiplier for crowns, free spins for
            // coins, and a plain value otherwise.
            string lockey = payoutType == CrownType
                ? "txtFloatyTextMultiplier"
                : payoutType == BCoinType
                    ? "txtFloatyTextFreeSpin"
                    : "txtFloatyTextValue";

            FloatyText.Timed(_boardMC, lockey, new Dictionary<string, string>
            {
                ["value"] = payout.ToString()
            }, _winVars, 1.0, "Payout", _localizer);
        }

        PlaySound.Once(Audio, "SB_highlightGlow");
    }

    private void InitGlint()
    {
        var glint = _boardMC.GetChild("ambient")?.GetChild("glint");
        // The glint is parked on its last frame so it stays idle until AnimateGlint plays it.
        glint?.GotoAndStop(glint.TotalFrames);
    }

    public void AnimateGlint()
    {
        var glint = _boardMC.GetChild("ambient")?.GetChild("glint");
        if (glint != null)
        {
            // Plays the glint from start to end at 60 frames per second.
            Animate.StartToEnd(glint, glint.TotalFrames / 60.0, "glint");
        }
    }
}
