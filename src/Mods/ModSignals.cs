using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

// Mix-script signals: a bounded, name-keyed event channel from a mod to every
// other script mod, plus a string store for visuals too awkward for a number.
// Pure string work with no game types.
//
// This is a channel BETWEEN scripts, not into the game: whether a signal or a
// stored text moves the player, a spell or an enemy is for the script that
// reads it.
namespace Peldelix.Mods;

public static class ModSignals
{
    // A full name is "<mod>.<name>": only [0-9A-Za-z_-] and dots, not starting
    // with a dot, holding at least one, and at most MaxNameLength long.
    public const int MaxNameLength = 96;

    // Stored text per entry, in UTF-8 bytes, and how many entries the store
    // holds at once (an existing key may always be rewritten).
    public const int MaxTextBytes = 1024;
    public const int MaxTexts = 4096;

    public enum Op { Signal, PublishText }

    // op:"signal" names a signal with its payload; op:"publish_text" stores `text` under `key`.
    public readonly record struct Request(Op Op, string Key, string? Text);

    // Recognise and validate one name/value frame. Null unless it is one of ours
    // and passes the gate; a malformed frame is the CALLER's to consume rather
    // than forward as a game action.
    public static Request? Parse(IEnumerable<KeyValuePair<string, object>> fields)
    {
        // A field that is missing or not a string reads as empty, and a repeated field keeps its
        // last value.
        string op = string.Empty, name = string.Empty, key = string.Empty,
               payload = string.Empty, text = string.Empty;
        foreach (var (name2, value) in fields)
        {
            string v = value as string ?? string.Empty;
            switch (name2)
            {
                case "op": op = v; break;
                case "name": name = v; break;
                case "key": key = v; break;
                case "payload": payload = v; break;
                case "text": text = v; break;
            }
        }

        switch (op)
        {
            case "signal":
                // An empty payload decodes to empty text, so a signal without a payload still
                // passes. A name without a dot, or a payload that is not base64, makes the frame
                // null.
                return ValidName(name) && Unbase(payload) is { } want
                    ? new Request(Op.Signal, name, want) : null;
            case "publish_text":
                return ValidName(key) && Unbase(text) is { } set
                    ? new Request(Op.PublishText, key, set) : null;
            default:
                return null;
        }
    }

    // Whether a frame is addressed to THIS channel at all, valid or not -- the
    // caller drops what is and is not, so a malformed signal can never surface
    // as an action.
    public static bool IsOurs(IEnumerable<KeyValuePair<string, object>> fields)
    {
        // Only the first "op" field decides here, and a non-string op means the frame is not ours.
        foreach (var (name, value) in fields)
            if (name == "op")
                return value is string v && (v == "signal" || v == "publish_text");
        return false;
    }

    public static bool ValidName(string name)
    {
        if (string.IsNullOrEmpty(name) || name.Length > MaxNameLength
            || name[0] == '.' || name.IndexOf('.') < 0)
            return false;

        foreach (char c in name)
        {
            // Explicit ASCII ranges mean letters or digits outside ASCII are refused.
            bool ok = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'z')
                || (c >= 'A' && c <= 'Z') || c == '_' || c == '-' || c == '.';
            if (!ok) return false;
        }
        return true;
    }

    // "<mod>.<name>" -> (mod, name); a bare name is ("", name).
    public static (string Mod, string Name) Split(string scoped)
    {
        int dot = scoped.IndexOf('.');
        // This splits at the first dot only, so "fx.glow.red" gives ("fx", "glow.red").
        return dot > 0 ? (scoped[..dot], scoped[(dot + 1)..]) : (string.Empty, scoped);
    }

    // Text store -------------------------------------------------------------

    private static readonly Dictionary<string, string> _texts =
        new(StringComparer.Ordinal);

    // Returns false when refused: a bad key, an over-long text, or the entry
    // cap reached. `changed` is true only when the stored value moved.
    public static bool SetText(string key, string text, out bool changed)
    {
        changed = false;
        // The limit counts UTF-8 bytes, not chars, so 512 two-byte chars such as "é" already reach
        // 1024. A null text counts as empty and is stored as empty.
        if (!ValidName(key) || Encoding.UTF8.GetByteCount(text ?? string.Empty) > MaxTextBytes)
            return false;

        if (_texts.TryGetValue(key, out var prior)) changed = !string.Equals(prior, text, StringComparison.Ordinal);
        else
        {
            // The cap applies only to new keys, so a full store still accepts rewrites of existing
            // ones.
            if (_texts.Count >= MaxTexts) return false;
            changed = true;
        }
        _texts[key] = text ?? string.Empty;
        return true;
    }

    /// <summary>
    /// A null key looks up "", which ValidName never admits, so it yields null.
    /// </summary>
    public static string? Text(string key) =>
        _texts.TryGetValue(key ?? string.Empty, out var t) ? t : null;

    public static List<string> TextKeys()
    {
        // This returns a sorted copy, so the order never follows insertion and callers cannot
        // alter the store through it.
        var keys = new List<string>(_texts.Keys);
        keys.Sort(StringComparer.Ordinal);
        return keys;
    }

    public static void ClearTexts() => _texts.Clear();

    // Read a key/value change: the key must be a non-empty string, the value a
    // whole number, a double, or a number in text ("nan" included). A malformed
    // value is refused rather than silently becoming zero.
    public static bool TryValueChange(
        IEnumerable<KeyValuePair<string, object>> fields, out string key, out double value)
    {
        key = string.Empty;
        value = double.NaN;
        bool haveKey = false, haveValue = false;
        foreach (var (name, fieldValue) in fields)
        {
            switch (name)
            {
                case "key" when fieldValue is string k && k.Length > 0:
                    key = k; haveKey = true; break;
                // Only long and double match, so any other boxed number type leaves the value
                // unset.
                case "value" when fieldValue is long l: value = l; haveValue = true; break;
                case "value" when fieldValue is double d: value = d; haveValue = true; break;
                case "value" when fieldValue is string s:
                    // A string that fails to parse sets nothing, so an earlier valid "value" field
                    // still counts.
                    if (s.Equals("nan", StringComparison.OrdinalIgnoreCase)
                        || s.Equals("-nan", StringComparison.OrdinalIgnoreCase))
                    { value = double.NaN; haveValue = true; }
                    else if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed))
                    { value = parsed; haveValue = true; }
                    break;
            }
        }
        return haveKey && haveValue;
    }

    // base64 -> UTF-8 text; null when it is not valid base64.
    public static string? Unbase(string text)
    {
        if (text.Length == 0) return string.Empty;
        // Bytes that are not valid UTF-8 become replacement characters rather than failing, so
        // only bad base64 returns null.
        try { return Encoding.UTF8.GetString(Convert.FromBase64String(text)); }
        catch (FormatException) { return null; }
    }
}
