/*
 * Supplies game-specific overlay behaviour. It pulses the controller button clips, localizes the
 * quick tip labels and the cash game title, and writes a tournament subtitle giving either the
 * placing or the hands played. The quick tip, cash game and tournament init hooks have empty
 * bodies where nothing changes.
 */
using System.Collections.Generic;
using Peldelix.Titles.Fable2.PubGames.Framework;

namespace Peldelix.Titles.Fable2.PubGames.WizardsTower;

public sealed class WizardsTowerOverlayManager : OverlayManager
{
    private readonly WizardsTower _wizardsTower;

    public WizardsTowerOverlayManager(WizardsTower wizardsTower, IPubClip root)
        : base(wizardsTower, root)
    {
        _wizardsTower = wizardsTower;
    }

    protected override int GetPlays()
    {
        // The play count comes from the first game's hands played, or 0 when there is no game.
        return _wizardsTower.Games.Count > 0 ? _wizardsTower.Games[0].HandsPlayed : 0;
    }

    protected override void PulseBankButton()
    {
        // Each pulse looks up its button clip by name and pulses it only if the clip exists.
        var clip = _wizardsTower.Clip("Ybutton");
        if (clip != null)
        {
            PulseClip(clip, 0.0);
        }
    }

    protected override void PulseStandingsButton()
    {
        var clip = _wizardsTower.Clip("RTbutton");
        if (clip != null)
        {
            PulseClip(clip, 0.0);
        }
    }

    protected override void PulseQuickTipsButton()
    {
        var clip = _wizardsTower.Clip("LTbutton");
        if (clip != null)
        {
            PulseClip(clip, 0.0);
        }
    }

    protected override void InitQuickTips(IPubClip clip)
    {
        // Pairs each child clip name with its localization key. Children absent from the clip are
        // skipped.
        var mappings = new (string Child, string Clip)[]
        {
            ("GateCard", "txtLTGateCard"),
            ("GateCardText", "txtLTGateCardText"),
            ("Pair", "txtLTPair"),
            ("PairText", "txtLTPairText"),
            ("Hero", "txtLTHero"),
            ("HeroText", "txtLTHeroText"),
            ("Offer", "txtLTOffer"),
            ("OfferText", "txtLTOfferText"),
            ("Set", "txtLTSet"),
            ("SetText", "txtLTSetText"),
            ("Jackpot", "txtLTJackpot"),
            ("JackpotText", "txtLTJackpotText"),
        };

        foreach (var (childName, clipName) in mappings)
        {
            var child = clip.GetChild(childName);
            if (child != null)
            {
                Game.Localizer.Localize(child, clipName, null);
            }
        }
    }

    protected override void UpdateQuickTips(IPubClip clip)
    {
    }

    protected override void InitCashGameOverlay(IPubClip clip)
    {
        var title = clip.GetChild("title");
        if (title != null)
        {
            // The key includes the card count; for example, NumberOfCards 5 gives
            // "txtDeckType5Each".
            Game.Localizer.Localize(title, "txtDeckType" + _wizardsTower.NumberOfCards + "Each", null);
        }
    }

    protected override void UpdateCashGameOverlay(IPubClip clip)
    {
    }

    protected override void InitTournamentOverlay(IPubClip clip)
    {
    }

    protected override void UpdateTournamentOverlay(IPubClip clip)
    {
        var subtitle = clip.GetChild("subtitle");
        // Standings are refreshed even when the overlay has no subtitle.
        if (subtitle == null)
        {
            _wizardsTower.UpdateStandings();
            return;
        }

        if (_wizardsTower.TournamentOver)
        {
            var result = Game.PlayerInfo.GetPlayer(0);
            // The placed key with the rank is used only at the final table when player 0 is found.
            // Otherwise the text says the player did not reach the final table.
            Game.Localizer.Localize(subtitle, (_wizardsTower.TournamentFinalTable && result != null) ? "txtTournamentPlaced" + result.Rank : "txtDidNotMakeFinalTable", null);
        }
        else
        {
            string tableKey = _wizardsTower.TournamentFinalTable ? "FinalTable" : "FirstTable";
            int hands = _wizardsTower.VGame?.HandsPlayed ?? 0;
            var parameters = new Dictionary<string, string>
            {
                ["HANDS"] = hands.ToString(),
                ["MAXHANDS"] = Game.TournamentRounds.ToString(),
            };

            // Example: one hand at the first table uses "txtOneHandPlayedFirstTable", with HANDS
            // and MAXHANDS filled in.
            string handsKey = hands == 1 ? "txtOneHandPlayed" : "txtMultipleHandsPlayed";
            Game.Localizer.Localize(subtitle, handsKey + tableKey, parameters);
        }

        _wizardsTower.UpdateStandings();
    }
}
