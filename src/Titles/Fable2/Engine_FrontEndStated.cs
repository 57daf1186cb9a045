/*
 * Records stat-card textures and dialog openings from native GUI call arguments, stamping each
 * with one shared counter so callers can ask whether every card changed since a known point. Calls
 * with unparseable required arguments are ignored and leave the counter unchanged.
 */
using System.Globalization;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable2;

/// <summary>
/// Keeps the last texture in each stat card, and the last dialog Scaleform opened.
/// </summary>
public sealed class Engine_FrontEndStated
{
    public readonly record struct Card(int Slot, uint Texture, ulong Sequence);

    public readonly record struct Dialog(uint Owner, string Ok, string Body,
        bool AllowCancel, string CancelTag, uint Glyph, ulong Sequence);

    /// <summary>
    /// Keyed by the first argument, so a later call for the same slot replaces the earlier card.
    /// </summary>
    readonly Dictionary<int, Card> _cards = new();
    public ulong Sequence { get; private set; }
    public Dialog? LastDialog { get; private set; }

    public void SaveCard(Engine_UiModel.GuiNativeCall call)
    {
        if (!int.TryParse(call.Argument(0).Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int slot)) return;
        if (!int.TryParse(call.Argument(1).Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int first)) return;
        if (Hex(call.Argument(2).Text) is not { } texture) return;
        // Cards and dialogs share this numbering, starting at 1.
        _cards[slot] = new Card(first, texture, ++Sequence);
    }

    public void OpenDialog(Engine_UiModel.GuiNativeCall call)
    {
        if (Hex(call.Argument(0).Text) is not { } owner) return;

        string ok = call.Argument(1).Text ?? string.Empty;
        string body = call.Argument(2).Text ?? string.Empty;
        // Only the exact text "1" allows cancel.
        bool cancel = call.Argument(3).Text == "1";
        string text = call.Argument(4).Text ?? string.Empty;
        uint glyph = Hex(call.Argument(5).Text) ?? 0;
        LastDialog = new Dialog(owner, ok, body, cancel, text, glyph, ++Sequence);
    }

    /// <summary>Returns a count-card batch when every slot has a newer card than the last one sent.</summary>
    public List<Card>? CardsSince(ulong since, int count)
    {
        List<Card> cards = new(count);
        for (int slot = 0; slot < count; slot++)
        {
            // Example: since 5, count 2, slot 0 at 6, slot 1 at 4 gives null.
            if (!_cards.TryGetValue(slot, out Card card) || card.Sequence <= since) return null;
            cards.Add(card);
        }
        return cards;
    }

    /// <summary>
    /// HexNumber takes bare digits, so "0x" prefixes fail.
    /// </summary>
    static uint? Hex(string? text) => uint.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v) ? v : null;
}
