using System.Text;

namespace Peldelix.Launcher.Core;

/// <summary>
/// Pure helpers for launcher progress labels.
/// </summary>
public static class ProgressLabel
{
    /// <summary>
    /// Collapse a raw, possibly multi-line status message into a single-line,
    /// bounded caption. Everything from the first " (" onwards is dropped, runs
    /// of whitespace collapse to one space, and long text is cut with "...".
    /// </summary>
    public static string Normalize(string value, int maxLength = 64)
    {
        // A null value throws. Tabs and line breaks become spaces first, so a " (" split across
        // lines is still found.
        var flattened = new StringBuilder(value.Length);
        foreach (var c in value)
        {
            flattened.Append(c is '\t' or '\n' or '\r' ? ' ' : c);
        }

        var text = flattened.ToString();

        var anchor = text.IndexOf(" (", System.StringComparison.Ordinal);
        if (anchor >= 0)
        {
            // Only the text before the first " (" survives, so "Downloading (3/10)" becomes
            // "Downloading".
            text = text[..anchor];
        }

        var collapsed = new StringBuilder(text.Length);
        var space = false;
        foreach (var c in text)
        {
            if (c == ' ')
            {
                if (!space)
                {
                    collapsed.Append(c);
                }

                space = true;
            }
            else
            {
                collapsed.Append(c);
                space = false;
            }
        }

        // Trim drops the single leading or trailing space the collapse can leave.
        var result = collapsed.ToString().Trim(' ');
        // With maxLength 64, 61 characters plus "..." gives exactly 64. A maxLength of 3 or less
        // skips truncation.
        if (result.Length > maxLength && maxLength > 3)
        {
            result = result[..(maxLength - 3)] + "...";
        }

        return result;
    }

    /// <summary>
    /// The in-button caption of the launcher's progress label: the operation on its own
    /// line, the normalized status underneath. An empty status degrades to the bare
    /// operation.
    /// </summary>
    public static string BuildButtonLabel(string operationLabel, string statusMessage)
    {
        // Operation text is capped at 40 characters, and a blank operation becomes "Working".
        var operation = Normalize(operationLabel, 40);
        if (operation.Length == 0)
        {
            operation = "Working";
        }

        var status = Normalize(statusMessage);
        // An empty status gives one line, such as "Working...".
        return status.Length == 0 ? operation + "..." : operation + "...\n" + status;
    }
}
