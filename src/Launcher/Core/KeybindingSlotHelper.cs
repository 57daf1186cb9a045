using System;
using System.Collections.Generic;
using System.Linq;

namespace Peldelix.Launcher.Core;

/// <summary>
/// Pure string logic for the keybinding settings UI — parsing comma-separated token lists,
/// writing a single slot back into that list, and turning a token into the text shown on a
/// slot's button. No Godot types.
///
/// <para><b>Slots</b> are the tokens of one binding's value. <c>none</c> is never a value a slot
/// can hold; clearing a slot removes that token from the list instead.</para>
/// </summary>
public static class KeybindingSlotHelper
{
    /// <summary>
    /// Splits a raw settings value into its slot tokens. Blank falls back to
    /// <paramref name="defaultValue"/>, <c>"none"</c> (any case) means no slots at all.
    /// </summary>
    /// <param name="isModBinding">
    /// Mod bindings hold no default of their own, so a blank value yields zero slots instead of
    /// falling back to <paramref name="defaultValue"/>.
    /// </param>
    public static List<string> ParseTokens(string? rawValue, string? defaultValue, bool isModBinding)
    {
        // Outer quotes are stripped after the whitespace, so a stored "E,Q" with quotes parses the
        // same as E,Q.
        string trimmed = (rawValue ?? string.Empty).Trim().Trim('"');

        // This is checked before the blank fallback, so an explicit none gives zero slots even
        // when a default exists.
        if (string.Equals(trimmed, "none", StringComparison.OrdinalIgnoreCase))
            return new List<string>();

        if (trimmed.Length == 0)
        {
            if (isModBinding)
                return new List<string>();
            trimmed = defaultValue ?? string.Empty;
        }

        // Inner none tokens and empty pieces are dropped too: "E,,none,Q" gives [E, Q].
        return trimmed
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(t => !string.Equals(t, "none", StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    /// <summary>
    /// Writes <paramref name="newToken"/> into slot <paramref name="slotIndex"/> of the list
    /// <paramref name="currentRaw"/> parses to, and returns the new full value. An empty
    /// <paramref name="newToken"/> removes that slot instead (no-op past the end). Binding a token
    /// that already lives in a <em>different</em> slot moves it rather than duplicating it.
    /// </summary>
    public static string UpdateSlot(string? currentRaw, string? defaultValue, bool isModBinding, int slotIndex, string newToken)
    {
        List<string> tokens = ParseTokens(currentRaw, defaultValue, isModBinding);
        string trimmed = (newToken ?? string.Empty).Trim();

        if (trimmed.Length == 0)
        {
            if (slotIndex >= 0 && slotIndex < tokens.Count)
                tokens.RemoveAt(slotIndex);
        }
        else
        {
            // A negative index writes slot 0. An index at or past the end appends, and
            // clampedIndex then points at the new last slot so the sweep below spares it.
            int clampedIndex = Math.Max(0, slotIndex);
            if (clampedIndex < tokens.Count)
            {
                tokens[clampedIndex] = trimmed;
            }
            else
            {
                tokens.Add(trimmed);
                clampedIndex = tokens.Count - 1;
            }

            // Walking backwards keeps the unvisited indices valid after RemoveAt. Removing an
            // earlier duplicate shifts the kept slot down by one: [E,Q,R] with slot 2 set to E
            // gives [Q,E].
            for (int i = tokens.Count - 1; i >= 0; i--)
            {
                if (i == clampedIndex)
                    continue;
                if (string.Equals(tokens[i], trimmed, StringComparison.OrdinalIgnoreCase))
                {
                    tokens.RemoveAt(i);
                    if (i < clampedIndex)
                        clampedIndex--;
                }
            }
        }

        // An empty list is stored as "none", not blank, because a blank value would fall back to
        // the default on the next parse.
        return tokens.Count == 0 ? "none" : string.Join(",", tokens);
    }

    /// <summary>
    /// Human-readable label for a token as it appears on a slot's button: mouse buttons get
    /// their conventional names, some keys read in short form, and anything else falls through
    /// unchanged. An empty/"none" token renders as an em dash.
    /// </summary>
    public static string FormatToken(string? token)
    {
        if (string.IsNullOrWhiteSpace(token) || string.Equals(token, "none", StringComparison.OrdinalIgnoreCase))
            return "—";

        string clean = token.Trim();
        return clean switch
        {
            "MouseLeft" or "Mouse1" => "Left Click",
            "Mouse2" or "MouseRight" => "Right Click",
            "Mouse3" or "MouseMiddle" => "Mid Click",
            "Mouse4" => "Mouse 4",
            "Mouse5" => "Mouse 5",
            "PageUp" or "Pageup" => "PgUp",
            "PageDown" or "Pagedown" => "PgDn",
            "BracketLeft" or "Bracketleft" => "[",
            "BracketRight" or "Bracketright" => "]",
            "BackSpace" or "Backspace" => "Backspace",
            "Escape" => "Esc",
            _ => clean,
        };
    }

    /// <summary>
    /// Extracts a mod's declared default key/button from its description, in the
    /// <c>&quot;…keeps the mod's own (E) …&quot;</c> form, or <see langword="null"/> if the
    /// description has no such marker.
    /// </summary>
    public static string? ExtractModDefaultHint(string description)
    {
        const string marker = "keeps the mod's own (";
        int start = description.IndexOf(marker, StringComparison.Ordinal);
        if (start < 0)
            return null;
        start += marker.Length;
        int end = description.IndexOf(')', start);
        // end <= start covers both a missing ')' (-1) and an empty "()"; each gives null.
        return end <= start ? null : description[start..end];
    }
}
