namespace Peldelix.Titles.Fable2;

using System;
using System.Globalization;
using Peldelix.Ui;
using Peldelix.Text;

/// <summary>
/// Confirms and applies an ability refund.
/// </summary>
public static class Fable2ModAbilityRefund
{
    /// <summary>
    /// Tells the player when the ability cannot be discarded; otherwise asks first, and on confirmation
    /// refunds it and reports what was lost.
    /// </summary>
    public static void AskRefund(Engine_UiModAbilities.Ability ability, int player = 0)
    {
        // An ability that cannot be refunded is ignored without any message.
        if (!ability.Refunds) return;
        int reader = Engine_UiModAbilities.Reader(player);
        var book = Engine_UiInventorySource.Strings;
        // A missing tag gives an empty message. %1 becomes the localised name, or Name when the
        // tag is absent. %2 becomes the refund amount, or 0 when there is none.
        string Message(string tag) =>
        (book is not null && book.TryGetString(tag, out var found) ? found : string.Empty)
            .Replace("%1", book is not null && book.TryGetString(ability.NameTag, out var named) ? named : ability.Name, StringComparison.Ordinal)
            .Replace("%2", Engine_UiModAbilities.RefundAmount(ability, reader).GetValueOrDefault().ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);
        // The level and the result text are fixed before asking, so the message reflects the level
        // at the time of asking.
        int level = Engine_UiModAbilities.Level(ability, reader);
        if (level <= 0)
        {
            Engine_UiHostBoxes.Tell(Message("GUI_SCREEN_ABILITY_CANNOT_DISCARD_ABILITY"));
            return;
        }
        // At level one all knowledge of the ability goes; above it only some.
        string result = Message(level == 1
            ? "GUI_SCREEN_ABILITY_DISCARD_ALL_KNOWLEDGE_OF_ABILITY"
            : "GUI_SCREEN_ABILITY_DISCARD_SOME_KNOWLEDGE_OF_ABILITY");
        Engine_UiHostBoxes.Ask(Message("GUI_SCREEN_ABILITIES_DISCARD_CONFIRM"), () =>
        {
            // The refund runs only on confirmation, with the reader captured when the question was
            // asked.
            Engine_UiModAbilities.Refund(ability, reader);
            Engine_UiHostBoxes.Tell(result);
        });
    }
}
