using System;
using System.Text;

namespace Peldelix.Level;

/// <summary>
/// Reads the terrain albedo (.ehf) references out of an engine level file.
/// </summary>
public static class Engine_EngineLevel
{
    /// <summary>A printable run shorter than this is dictionary noise.</summary>
    private const int MinimumRunLength = 5;

    /// <summary>
    /// Distinct .ehf references in file order, each once.
    /// </summary>
    public static System.Collections.Generic.List<string> ReadEhfReferences(byte[] engineLevel)
    {
        var result = new System.Collections.Generic.List<string>();
        var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        if (engineLevel == null || engineLevel.Length == 0)
        {
            return result;
        }

        const string wanted = ".ehf";
        // The loop runs one step past the end, where offset == Length counts as non-printable.
        // This flushes a run that reaches the end of the buffer.
        var runStart = -1;    // -1 while between runs
        for (var offset = 0; offset <= engineLevel.Length; offset++)
        {
            // Only ASCII 0x20–0x7E counts as printable; any other byte ends a run.
            var printable = offset < engineLevel.Length
                && engineLevel[offset] >= 0x20 && engineLevel[offset] < 0x7f;
            if (printable)
            {
                if (runStart < 0)
                {
                    runStart = offset;
                }
                continue;
            }
            if (runStart >= 0)
            {
                var length = offset - runStart;
                // With a minimum of 5, the bare ".ehf" (4 characters) is skipped, and at least one
                // character must precede it.
                if (length >= MinimumRunLength)
                {
                    var run = Encoding.ASCII.GetString(engineLevel, runStart, length);
                    // Duplicates are matched ignoring case, so the first spelling seen is kept, in
                    // its file position.
                    if (run.EndsWith(wanted, StringComparison.OrdinalIgnoreCase) && seen.Add(run))
                    {
                        result.Add(run);
                    }
                }
                runStart = -1;
            }
        }
        return result;
    }

    /// <summary>Final path component of a backslashed game reference.</summary>
    public static string LeafOf(string reference)
    {
        // For example, "a\b\c.ehf" gives "c.ehf". A reference with no separator is returned whole.
        var slash = reference.Replace('\\', '/');
        var index = slash.LastIndexOf('/');
        return index < 0 ? slash : slash[(index + 1)..];
    }
}
