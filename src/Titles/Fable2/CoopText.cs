using System;
using System.Collections.Generic;
using System.IO;
using Godot;
using Peldelix.Bnk;
using Peldelix.Core;
using Peldelix.Gdb;
using Peldelix.Text;

namespace Peldelix.Titles.Fable2;

/// <summary>
/// What the henchman is CALLED, to the co-op hero.
///
/// The English text books are relabelled so that he reads as the partner: "Your
/// partner", "Player Two", or "Player One's"/"Player Two's" where both heroes are named.
/// The patched book is cached by its source bytes and mounted as a virtual file over
/// the original.
/// </summary>
public static class CoopText
{
    // The strings that name the henchman.
    private static readonly uint[] HenchmanKeys =
    {
        0x012C32D2,
        0x01B3DF74,
        0x09F27452,
        0x1323B7EE,
        0x5721371F,
        0x58B38C94,
        0x60A912F4,
        0x68031991,
        0xB73BD844,
        0xB84D10E4,
        0xBA9F68A8,
        0xCF01CC0B,
        0xCF964874,
        0xE0ACE00D,
        0xE531CCCB,
        0xED052E2D,
        0xED071A30,
        0xEFEC3838,
        0xF4716ADB,
        0xFEAE6758,
    };

    /// <summary>
    /// Goes into the cache key with the source bytes; raising it keeps books cached earlier from
    /// matching.
    /// </summary>
    private const int CacheFormat = 1;

    public static void Attach(BnkFileSystem mounted)
    {
        var replaced = 0;
        foreach (var dir in new List<string>(mounted.EnumerateDirectories("language")))
        {
            // Only the English books are relabelled; the other locales are left
            // byte-verbatim.
            if (!dir.StartsWith("en", StringComparison.OrdinalIgnoreCase)) continue;

            var key = "language/" + dir + "/text/book.babel";
            if (!mounted.TryGetFile(key, out var file)) continue;

            // A book that fails to read or patch keeps its original, and the other English
            // directories still go on.
            try
            {
                var data = file.ReadAllBytes();
                // The result is a pure function of the source bytes and this logic:
                // the source is the patch's only input; HenchmanKeys and the Relabel
                // rules are the logic version.
                var cacheKey = Engine_KeyedFileCache.Key(CacheFormat, typeof(CoopText), [data]);
                var dest = Path.Combine(Engine_Title.Fable2.CacheDirectory, "coop-text", dir + ".bin");
                // A hit counts as one replacement whatever its row count, which is enough to
                // trigger the text-bank invalidation below.
                if (Engine_KeyedFileCache.TryRead(dest, cacheKey, out var hit))
                {
                    mounted.AddVirtualFile(key, "<peldelix-coop:" + key + ">", hit.Length, () => hit, sourceMod: "Peldelix");
                    replaced++;
                    continue;
                }

                var entries = Engine_BabelDatabase.Parse(data);

                var rows = new List<BabelOverlayRow>();
                foreach (var k in HenchmanKeys)
                {
                    if (!entries.TryGetString(k, out var text)) continue;
                    var fresh = Relabel(text);
                    // Keys whose text Relabel leaves unchanged add no row.
                    if (fresh == text) continue;
                    rows.Add(new BabelOverlayRow { Key = $"0x{k:X8}", Value = fresh, Mod = "Peldelix" });
                }

                var result = BabelOverlay.Apply(data, rows);
                foreach (var e in result.Errors) GD.PushWarning("[coop] henchman wording: " + key + ": " + e);
                // With nothing applied the original stays mounted and nothing is cached, so the
                // book is parsed again next time.
                if (result.Applied == 0) continue;

                var bytes = result.Bytes;
                Engine_KeyedFileCache.Write(dest, cacheKey, bytes);
                mounted.AddVirtualFile(key, "<peldelix-coop:" + key + ">", bytes.Length, () => bytes, sourceMod: "Peldelix");
                replaced += result.Applied;
            }

            catch (Exception ex)
            {
                GD.PushWarning($"[coop] henchman wording: '{key}' could not be read: {ex.Message}");
            }
        }

        // The text banks are invalidated so that nothing keeps the old words.
        if (replaced > 0) Engine_BnkTextBankLoader.Invalidate();
    }

    /// <summary>
    /// The wording a co-op hero reads. A line naming the Henchman's reads as Player
    /// One's and Player Two's; then whole phrases first, then the bare word, so nothing
    /// is double-relabelled.
    /// </summary>
    public static string Relabel(string text)
    {
        // "enchman" catches both Henchman and henchman; text without it comes back unchanged.
        if (text.IndexOf("enchman", StringComparison.Ordinal) < 0) return text;

        // Example: "the Hero's sword and the Henchman's" becomes "the Player One's sword and the
        // Player Two's", and the phrase rules below then find nothing left.
        if (text.Contains("Henchman's", StringComparison.Ordinal))
            text = text.Replace("Hero's ", "Player One's ", StringComparison.Ordinal)
                .Replace("Henchman's", "Player Two's", StringComparison.Ordinal);

        // Longer phrases run before the bare words, so "Ask the Henchman" becomes "Ask your
        // partner" rather than "Ask the Player Two".
        return text.Replace("Co-op Henchman", "Co-op Partner", StringComparison.Ordinal)
            .Replace("Hero's Henchman", "Hero's partner", StringComparison.Ordinal)
            .Replace("The Henchman", "Your partner", StringComparison.Ordinal)
            .Replace("the Henchman", "your partner", StringComparison.Ordinal)
            .Replace("your Henchman", "your partner", StringComparison.Ordinal)
            .Replace("your henchman", "your partner", StringComparison.Ordinal)
            .Replace("the henchman", "your partner", StringComparison.Ordinal)
            .Replace("Henchman", "Player Two", StringComparison.Ordinal)
            .Replace("henchman", "partner", StringComparison.Ordinal);
    }
}
