/*
 * Turns the host's crime-screen record into the text of three pages, keyed by node path. All three
 * keys are always present and empty while the record is unknown. Page 1 shows the formatted fine
 * and the charge, page 2 the charge alone, and page 3 the charge with either the service text or
 * the broken-parole line.
 */
using System.Collections.Generic;
using System.Globalization;
using Peldelix.Text;
using Peldelix.Host;

namespace Peldelix.Titles.Fable2;

public static class Engine_UiCrimePage
{
    private const string Page1Text = "Page1.Contents.Text";
    private const string Page2Text = "Page2.Contents.Text";
    private const string Page3Text = "Page3.Contents.Text";
    private const string FineAmountTag = "GUI_SCREEN_CRIME_FINE_AMOUNT";
    private const string BrokenParoleTag = "TEXT_AI_CRIME_THREE_STRIKES_BROKEN_PAROLE";

    public static IReadOnlyDictionary<string, string> Values(HostBridge.CrimeScreen crime, Engine_BabelDatabase strings)
    {
        var values = new Dictionary<string, string>(3)
        {
            [Page1Text] = string.Empty,
            [Page2Text] = string.Empty,
            [Page3Text] = string.Empty,
        };
        if (!crime.Known)
        {
            return values;
        }

        string fineCaption = Babel(strings, FineAmountTag);
        string fineAmount = crime.Fine.ToString(CultureInfo.InvariantCulture);
        values[Page1Text] = Format(fineCaption, fineAmount) + "\n\n" + crime.Charge;
        values[Page2Text] = crime.Charge;

        // When the crime cannot be served, the localised broken-parole line replaces the service
        // text.
        string state = crime.CanServe ? crime.Service : Babel(strings, BrokenParoleTag);
        values[Page3Text] = crime.Charge + "\n" + state;
        return values;
    }

    /// <summary>
    /// With caption "Fine: %d" and Fine 150 this gives "Fine: 150", a caption without %d gets "
    /// 150" appended, and an empty caption gives "150".
    /// </summary>
    private static string Format(string caption, string amount)
    {
        if (caption.Length == 0)
        {
            return amount;
        }

        return caption.Contains("%d", System.StringComparison.Ordinal)
            ? caption.Replace("%d", amount, System.StringComparison.Ordinal)
            : caption + " " + amount;
    }

    private static string Babel(Engine_BabelDatabase strings, string tag)
    {
        // A missing tag yields an empty string, so Format then shows only the bare amount.
        return strings is not null && strings.TryGetString(tag, out string text)
            ? text
            : string.Empty;
    }
}
