/*
 * Supplies Keystone-specific values and text to the shared overlay manager: the play count, chip
 * totals, localized quick-tip odds, titles and tournament progress. The bank, standings and
 * quick-tips pulses are passed straight to the game.
 */
using Peldelix.Titles.Fable2.PubGames.Framework;

namespace Peldelix.Titles.Fable2.PubGames.Keystone;

public sealed class KeystoneOverlayManager(Keystone keystone, IPubClip root) : OverlayManager(keystone, root)
{
    private readonly Keystone _keystone = keystone;

    protected override int GetPlays() => _keystone.TotalRolls;

    public override int GetChipsInPlay() => _keystone.GetChipsInPlay(0);

    /// <summary>
    /// In Bloodstone mode this reports the early exit payment as a negative value, instead of the
    /// chips not locked in.
    /// </summary>
    public override int GetChipsInPlayButNotLockedIn() => _keystone.Bloodstone ? -_keystone.GetEarlyExitPayment() : _keystone.GetChipsNotLockedIn();

    protected override void InitQuickTips(IPubClip clip)
    {
        Localize(clip.GetChild("body"), _keystone.Bloodstone ? "txtOddsInfoBloodstone" : "txtOddsInfo");
        for (int i = 0; i < 8; i++)
        {
            Localize(clip.GetChild("value" + i), "txtOddsChip" + i);
        }

        string key = _keystone.Bloodstone ? "txtPayoutBloodstone" : "txtPayout";
        // Fills one odds label per bet id 0–45, named from KeystoneRules.BetIdToString, e.g.
        // "out3odds". With payout 35 and bet 1, total is 36 and normalized10 is 360; the invariant
        // culture keeps the decimal point fixed.
        for (int id = 0; id <= 45; id++)
        {
            int payout = _keystone.GetPayoutRate(id);
            int bet = _keystone.GetPayoutBet(id);
            Localize(clip.GetChild(KeystoneRules.BetIdToString(id) + "odds"), key, new Dictionary<string, string>
            {
                ["payout"] = payout.ToString(),
                ["bet"] = bet.ToString(),
                ["total"] = (payout + bet).ToString(),
                ["normalized10"] = (((payout + bet) * 10.0) / bet).ToString(System.Globalization.CultureInfo.InvariantCulture),
            });
        }
    }

    protected override void InitCashGameOverlay(IPubClip clip)
    {
        // Bloodstone takes precedence over the jackpot title.
        Localize(clip.GetChild("title"), _keystone.Bloodstone ? "txtCashGameBloodstoneTitle" : _keystone.AllowJackpot ? "txtCashGameJackpotTitle" : "txtCashGameTitle");
    }

    protected override void UpdateTournamentOverlay(IPubClip clip)
    {
        Localize(clip.GetChild("subtitle"), "txtTournamentGamesRolls", new Dictionary<string, string>
        {
            ["game"] = _keystone.CurrentGame.ToString(),
            ["total"] = _keystone.TournamentRounds.ToString(),
            ["roll"] = _keystone.CurrentRoll.ToString(),
        });
    }

    protected override void PulseBankButton() => _keystone.PulseBankButton();

    protected override void PulseStandingsButton() => _keystone.PulseStandingsButton();

    protected override void PulseQuickTipsButton() => _keystone.PulseQuickTipsButton();
}
