namespace Peldelix.Titles.Fable2;

public static class Engine_UiGamerCard
{
    // The offer a card makes, from what it says of the other player and what the host
    // allows.
    public enum Offer
    {
        Unknown,    // nothing is known of the card
        Partner,    // they are playing here already
        Join,       // they are hosting somewhere we could go
        Invite,     // the host allows inviting and they are not already here
        Nothing,    // neither is available
    }

    /// <summary>
    /// Partner is checked before Hosting, so a partner who is also hosting is never offered a join.
    /// </summary>
    public static Offer Decide(Peldelix.Host.NetBridge.GamerCard card, bool canInvite)
    {
        if (!card.Known) return Offer.Unknown;
        if (card.Partner) return Offer.Partner;
        if (card.Hosting) return Offer.Join;
        return canInvite ? Offer.Invite : Offer.Nothing;
    }

    /// <summary>
    /// These are exactly the offers for which Accept returns a label.
    /// </summary>
    public static bool Asks(Offer offer) => offer is Offer.Join or Offer.Invite;

    // The prompt the card's dialog shows; it names the other player by tag.
    public static string Text(Offer offer, string name) =>
        offer switch
        {
            Offer.Join => $"Join {name}'s game?\n\nJoining leaves this one, and anything you have not saved is lost.",
            Offer.Invite => $"{name} is not hosting a game. Invite them to join yours?",
            Offer.Partner => $"{name} is already playing in your game.",
            Offer.Nothing => $"{name} is not hosting a game you can join right now.",
            _ => "That player cannot be reached right now.",
        };

    // What the launcher's own prompt is accepted with; offers that ask nothing have none.
    public static string Accept(Offer offer) => offer switch
    {
        Offer.Join => "Join Game",
        Offer.Invite => "Invite to Game",
        _ => null,
    };

    /// <summary>
    /// Offers other than Join and Invite ignore sent and get the invite failure text.
    /// </summary>
    public static string Outcome(Offer offer, string name, bool sent) => offer switch
    {
        Offer.Join when sent => $"Joining {name}'s game. It loads when the host answers.",
        Offer.Join => $"{name} is not hosting a game you can join right now.",
        Offer.Invite when sent => $"Invitation sent to {name}.",
        Offer.Invite => $"{name} could not be invited right now.",
        _ => $"{name} could not be invited right now.",
    };
}
