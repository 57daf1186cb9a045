using System.Globalization;

namespace Peldelix.Titles.Fable3;

/// <summary>
/// How the title answers its message boxes and menus: which buttons answer which box, and the
/// front-end action each answer posts. Runs without the engine.
/// </summary>
public static class Fable3BoxAnswers
{
    /// <summary>The options menu's accept, as the pointer walk sends it.</summary>
    public const int OptionsAccept = 74;

    /// <summary>The options menu's back.</summary>
    public const int OptionsBack = 75;

    /// <summary>The options menu's Y choice.</summary>
    public const int OptionsAlternate = 76;

    /// <summary>One frame's newly pressed buttons.</summary>
    public readonly record struct Press(bool A, bool B, bool X, bool Y, bool Up, bool Down, bool Left, bool Right);

    /// <summary>Whether boxes of this kind are answered and closed by the player's input here;
    /// a noninteractive box shows no buttons and is left to the game.</summary>
    public static bool Owns(string kind) => kind is "message" or "modal" or "question" or "quest" or "adjuster";

    /// <summary>The menu box's next highlight, wrapping at either end; 0 when there are no options.</summary>
    public static int MenuStep(int highlight, int count, bool down)
    {
        if (count <= 0) return 0;
        return ((highlight + (down ? 1 : -1)) % count + count) % count;
    }

    /// <summary>The action that picks the menu box's option.</summary>
    public static string MenuPick(int highlight) => "menubox:" + highlight.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// The action that answers an owned box, or null when the press answers nothing. Buttons are
    /// 0 (A: yes, accept) and 1 (B: no, decline); an adjuster's A answers with its value.
    /// </summary>
    public static string? ForBox(string kind, uint address, Press press, int adjusterValue, bool download)
    {
        int? button = kind switch
        {
            "question" or "quest" => press.A ? 0 : press.B ? 1 : null,
            "adjuster" => press.B ? 1 : null,
            // A download box carries a confirm caption, and B declines it.
            "message" or "modal" => press.A ? 0 : press.B && download ? 1 : null,
            _ => null,
        };
        string box = address.ToString("X8", CultureInfo.InvariantCulture);
        if (kind == "adjuster" && press.A)
            return "adjuster:" + box + ":" + adjusterValue.ToString(CultureInfo.InvariantCulture);
        return button is { } answer ? "box:" + box + ":" + answer.ToString(CultureInfo.InvariantCulture) : null;
    }

    /// <summary>The options menu's code for a press: accept, back or the Y choice; null for none.</summary>
    public static int? OptionsAction(Press press) =>
        press.A ? OptionsAccept
        : press.B ? OptionsBack
        : press.Y ? OptionsAlternate
        : null;

    /// <summary>The action that sends a code to the options menu.</summary>
    public static string Options(int action) => "ScreenAction:" + action.ToString(CultureInfo.InvariantCulture);
}
