using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Peldelix.Mods;

/// <summary>
/// The modding guide, read from <c>docs/modding/*.md</c> and shown in-game.
///
/// The guide is one folder of small markdown pages rather than a single file, so a page can
/// link to another, across files and to a heading within one (<c>[ModRequest](ModRequest.md#anchors)</c>).
/// <c>README.md</c> is the entrance; everything else is a page linked from the guide.
///
/// <see cref="ToBbCode"/> is exact rather than cosmetic: the viewer is a <c>RichTextLabel</c>,
/// which shows markdown's own characters verbatim, so only what is translated here is actually rendered.
/// </summary>
public static class ModGuide
{
    /// <summary>Where the guide is read from.</summary>
    public const string ProjectFolder = "docs/modding";

    /// <summary>The same folder read through Godot, which reaches it in an export.</summary>
    public const string ResFolder = "res://docs/modding";

    /// <summary>The entrance page, read first and found by name (its links also order the rest).</summary>
    public const string IndexFile = "README.md";

    /// <summary>
    /// Prefixes a link's own text to carry where it goes, since a click reports only the text:
    /// a link to a page is <c>guide:CodeofFaith.md#the-refined-init-symbol</c>.
    /// </summary>
    public const string MetaScheme = "guide:";

    private const string CodeColour = "#e3c27a";

    private const string CodeBlockBackground = "#161c27";
    private const string HeadingColour = "#8fd0ff";
    private const string LinkColour = "#7fc4ff";

    /// <summary>
    /// The pages under <paramref name="folder"/>, in the order the guide presents them:
    /// what the README links, in the order it links them, then any others alphabetically.
    /// </summary>
    public static IReadOnlyList<string> Files(string folder)
    {
        // A missing folder gives no pages, which Problems reports as having no README.
        if (!Directory.Exists(folder))
        {
            return [];
        }

        HashSet<string> pages =
        [
            .. Directory.GetFiles(folder, "*.md").Select(Path.GetFileName).Where(n => n is not null).Select(n => n!),
        ];
        List<string> order = [];

        // Without a README the whole guide is in alphabetical order.
        if (pages.Contains(IndexFile))
        {
            order.Add(IndexFile);
            ModGuideDocument index = Parse(IndexFile, File.ReadAllText(Path.Combine(folder, IndexFile)));

            // The named README sections come first, then every README link in page order. A page
            // already placed is not added again, and web links and names with no file in the
            // folder are passed over.
            foreach (ModGuideLink link in LinksUnder(index, IndexSections).Concat(index.Links()))
            {
                if (!link.External && pages.Contains(link.File) && !order.Contains(link.File))
                {
                    order.Add(link.File);
                }
            }
        }

        // A HashSet has no order of its own, so the remaining pages are sorted ordinally to give
        // the same order on every machine and culture.
        order.AddRange(pages.Where(n => !order.Contains(n)).OrderBy(n => n, StringComparer.Ordinal));
        return order;
    }

    /// <summary>
    /// Every link below the named level-2 sections of a document — what <see cref="Files"/>
    /// uses to take the guide's order from its README rather than from the folder listing.
    /// </summary>
    private static IEnumerable<ModGuideLink> LinksUnder(ModGuideDocument doc, IReadOnlyCollection<string> sections)
    {
        bool inside = false;

        foreach (ModGuideBlock block in doc.Blocks)
        {
            // A level-1 or level-2 heading ends the current section; deeper headings stay inside
            // it, so their links still count toward the order.
            if (block.Kind == ModGuideBlockKind.Heading && block.Level <= 2)
            {
                inside = block.Level == 2 && sections.Contains(block.Text);
                continue;
            }

            if (!inside)
            {
                continue;
            }

            // Every table cell is searched, but code blocks and rules give nothing, so a link
            // quoted in a sample never orders the pages.
            IEnumerable<string> text = block.Kind switch
            {
                ModGuideBlockKind.Table => block.Rows.SelectMany(r => r),
                ModGuideBlockKind.Code or ModGuideBlockKind.Rule => [],
                _ => [block.Text],
            };

            foreach (string line in text)
            {
                foreach ((string label, string target) in InlineLinks(line))
                {
                    yield return ResolveLink(doc.FileName, label, target);
                }
            }
        }
    }

    /// <summary>Reads and parses one page of the guide.</summary>
    public static ModGuideDocument Load(string folder, string fileName)
    {
        // File.ReadAllText throws if the page is not in the folder.
        return Parse(fileName, File.ReadAllText(Path.Combine(folder, fileName)));
    }

    /// <summary>
    /// What is wrong with the guide, read straight from the files:
    /// a page that is empty, a page with no title, a link that goes nowhere, a heading that is not there.
    /// A page nothing links to is a problem too, since it would be text the modder can never reach.
    /// Empty when the guide is fine.
    /// </summary>
    public static IReadOnlyList<string> Problems(string folder)
    {
        List<string> problems = [];
        IReadOnlyList<string> files = Files(folder);

        // Files puts the README first whenever it exists. Without one, no other check runs.
        if (!files.Contains(IndexFile))
        {
            problems.Add($"{folder}: no {IndexFile}");
            return problems;
        }

        Dictionary<string, ModGuideDocument> pages = files.ToDictionary(f => f, f => Load(folder, f), StringComparer.Ordinal);

        foreach (ModGuideDocument page in pages.Values)
        {
            // An empty page is reported once, and its title and links are not checked.
            if (page.Blocks.Count == 0)
            {
                problems.Add($"{page.FileName}: empty");
                continue;
            }

            if (!page.Headings.Any(h => h.Level == 1))
            {
                problems.Add($"{page.FileName}: no title (a '# ' heading)");
            }

            foreach (ModGuideLink link in page.Links())
            {
                if (link.External)
                {
                    continue;
                }

                if (!pages.TryGetValue(link.File, out ModGuideDocument? target))
                {
                    problems.Add($"{page.FileName}: [{link.Text}]({link.Target}) names {link.File}, which is not in the guide");
                }
                else if (link.Anchor.Length != 0 && target.Headings.All(h => h.Anchor != link.Anchor))
                {
                    problems.Add($"{page.FileName}: [{link.Text}]({link.Target}) names #{link.Anchor}, which {link.File} has no heading for");
                }
            }
        }

        foreach (string file in files.Where(f => f != IndexFile))
        {
            // A page's links to itself do not count as a way in.
            bool referenced = pages.Values.Any(d => d.FileName != file && d.Links().Any(l => !l.External && l.File == file));
            if (!referenced)
            {
                problems.Add($"{file}: no other guide file links to it");
            }
        }

        return problems;
    }

    /// <summary>
    /// Reads markdown as its blocks.
    ///
    /// This is a reader for a guide written by hand, not a general one: it covers what the guide
    /// uses — headings, lists, tables, rules, paragraphs, fenced code and the inline marks of
    /// <see cref="Inline"/> — and is careful about Peldelix's own script, where <c>$"…"</c> and
    /// <c>@"…"</c> are part of the language being documented rather than syntax in the way.
    /// A table that is not well formed comes out as paragraphs of <c>|</c>-separated cells,
    /// so a mistake in the page is visible rather than hidden.
    /// </summary>
    public static ModGuideDocument Parse(string fileName, string markdown)
    {
        // "\r\n" is replaced before a lone '\r', so a Windows line ending becomes one break rather
        // than two.
        string[] lines = markdown.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        List<ModGuideBlock> blocks = [];
        Dictionary<string, int> anchors = new(StringComparer.Ordinal);
        List<string> paragraph = [];

        void FlushParagraph()
        {
            if (paragraph.Count != 0)
            {
                // Lines of one paragraph are joined with spaces, so a paragraph wrapped in the
                // source becomes one line of text.
                blocks.Add(new(ModGuideBlockKind.Paragraph, string.Join(" ", paragraph)));
                paragraph.Clear();
            }
        }

        int i = 0;

        while (i < lines.Length)
        {
            string line = lines[i];
            string trimmed = line.Trim();

            if (trimmed.Length == 0)
            {
                FlushParagraph();
                i++;
                continue;
            }

            // Fenced code keeps its text exactly, indentation included: it is what runs, and
            // re-indenting a sample changes nothing else on the page.
            if (trimmed.StartsWith("```", StringComparison.Ordinal))
            {
                FlushParagraph();

                int indent = line.Length - line.TrimStart().Length;
                string language = trimmed[3..].Trim();
                List<string> code = [];

                i++;

                // A fence that is never closed takes the rest of the file as code.
                while (i < lines.Length && !lines[i].Trim().StartsWith("```", StringComparison.Ordinal))
                {
                    // Remove the fence's own indentation, but never past a line's own indent.
                    string raw = lines[i];
                    // Only spaces are stripped. A fence indented 4 with a line indented 2 loses
                    // those 2 and no more.
                    int strip = Math.Min(indent, raw.Length - raw.TrimStart(' ').Length);
                    code.Add(raw[strip..]);
                    i++;
                }

                // Steps over the closing fence; for an unclosed fence this only moves past the
                // end.
                i++;
                blocks.Add(new(ModGuideBlockKind.Code, string.Join("\n", code), Language: language));
                continue;
            }

            int? level = HeadingLevel(trimmed);

            // A heading has to start in the first column; an indented "# x" is read as text.
            if (level is { } headingLevel && line.StartsWith('#'))
            {
                FlushParagraph();

                // Closing hashes are dropped, so "## Setup ##" is titled "Setup".
                string text = trimmed[headingLevel..].Trim().TrimEnd('#').Trim();
                string anchor = Anchor(text);

                // Repeated headings get numbered anchors. The first "Setup" is "setup", the second
                // "setup-1" and the third "setup-2", so every heading on a page has a distinct
                // target.
                if (anchors.TryGetValue(anchor, out int seen))
                {
                    anchors[anchor] = seen + 1;
                    anchor += "-" + (seen + 1).ToString(CultureInfo.InvariantCulture);
                }
                else
                {
                    anchors[anchor] = 0;
                }

                blocks.Add(new(ModGuideBlockKind.Heading, text, headingLevel, anchor));
                i++;
                continue;
            }

            // A table needs a '|' row directly followed by a separator row; the index then steps
            // over both.
            if (trimmed.StartsWith('|') && i + 1 < lines.Length && IsTableSeparator(lines[i + 1]))
            {
                FlushParagraph();

                List<IReadOnlyList<string>> rows = [SplitRow(trimmed)];
                i += 2;

                while (i < lines.Length && lines[i].Trim().StartsWith('|'))
                {
                    rows.Add(SplitRow(lines[i].Trim()));
                    i++;
                }

                // The header sets the width: longer rows are cut and shorter ones padded with
                // empty cells, so every row can be indexed by column.
                int columns = rows[0].Count;
                blocks.Add(new(ModGuideBlockKind.Table, string.Empty, Rows: rows.Select(r => (IReadOnlyList<string>)Pad(r, columns)).ToList()));
                continue;
            }

            if (trimmed == "---" || trimmed == "***" || trimmed == "___")
            {
                FlushParagraph();
                blocks.Add(new(ModGuideBlockKind.Rule, string.Empty));
                i++;
                continue;
            }

            if (ListMarker(line) is { Marker: { } } item)
            {
                FlushParagraph();

                StringBuilder text = new(line[item.ContentStart..].Trim());
                int indent = line.Length - line.TrimStart().Length;
                i++;

                // A list item may run onto the following lines at a deeper indent.
                while (i < lines.Length)
                {
                    string continuation = lines[i];
                    string trimmedContinuation = continuation.Trim();
                    int continuationIndent = continuation.Length - continuation.TrimStart().Length;
                    // A continuation ends at a blank line, a line no deeper than the item, another
                    // marker, a fence or a table row.
                    if (trimmedContinuation.Length == 0
                        || continuationIndent <= indent
                        || ListMarker(continuation) is not null
                        || trimmedContinuation.StartsWith("```", StringComparison.Ordinal)
                        || trimmedContinuation.StartsWith('|'))
                    {
                        break;
                    }

                    text.Append(' ').Append(trimmedContinuation);
                    i++;
                }

                blocks.Add(new(ModGuideBlockKind.ListItem, text.ToString(), item.Level, Marker: item.Marker));
                continue;
            }

            paragraph.Add(trimmed);
            i++;
        }

        FlushParagraph();
        return new(fileName, blocks);
    }

    /// <summary>
    /// A heading's link target: lower-cased, spaces as hyphens, letters, digits, '-' and '_' kept.
    /// Other punctuation goes rather than being escaped, because a link is followed verbatim and
    /// <c>#how-modding-works-with-peldelix</c> has to match exactly however the heading reads.
    /// </summary>
    public static string Anchor(string heading)
    {
        // char.IsLetterOrDigit keeps accented and other non-ASCII letters. "How modding works
        // (with Peldelix)" becomes "how-modding-works-with-peldelix", and two spaces in a row give
        // two hyphens.
        StringBuilder anchor = new(heading.Length);
        string trimmed = heading.Trim().ToLowerInvariant();

        for (int i = 0; i < trimmed.Length; i++)
        {
            char character = trimmed[i];

            if (char.IsLetterOrDigit(character) || character is '-' or '_')
            {
                anchor.Append(character);
            }
            else if (character == ' ')
            {
                anchor.Append('-');
            }
        }

        return anchor.ToString();
    }

    private static int? HeadingLevel(string trimmed)
    {
        int level = 0;

        while (level < trimmed.Length && trimmed[level] == '#')
        {
            level++;
        }

        // Between one and six hashes followed by a space. "#x", a lone "#" and seven hashes are
        // not headings.
        return level is >= 1 and <= 6 && level < trimmed.Length && trimmed[level] == ' ' ? level : null;
    }

    /// <summary>
    /// <c>- item</c> and <c>1. item</c>. The level is the indent in steps rather than in the raw count.
    /// Peldelix's own <c>-something</c> with no space after the dash is not a list, since CommonMark
    /// agrees: a marker is a dash (or digit) followed by a space.
    /// </summary>
    private static (int Level, string? Marker, int ContentStart)? ListMarker(string line)
    {
        int indent = line.Length - line.TrimStart().Length;
        string rest = line[indent..];

        if (rest.Length >= 2 && (rest[0] == '-' || rest[0] == '*') && rest[1] == ' ')
        {
            // Dash and star items nest in steps of two spaces and numbered ones in steps of three,
            // so an indent of 4 is bullet level 2 and an indent of 3 is numbered level 1.
            return (indent / 2, "•", indent + 2);
        }

        int digits = 0;
        while (digits < rest.Length && char.IsDigit(rest[digits]))
        {
            digits++;
        }

        // At most three digits, and the number is kept as written, so "12. x" shows "12.".
        if (digits > 0 && digits < 4 && digits + 1 < rest.Length && rest[digits] == '.' && rest[digits + 1] == ' ')
        {
            return (indent / 3, rest[..(digits + 1)], indent + digits + 2);
        }

        return null;
    }

    private static bool IsTableSeparator(string line)
    {
        string trimmed = line.Trim();
        return trimmed.StartsWith('|') && trimmed.Contains('-') && trimmed.All(c => c is ' ' or '-' or ':' or '|');
    }

    /// <summary>A table row's cells. An escaped <c>\|</c> stays inside its cell rather than splitting it.</summary>
    internal static List<string> SplitRow(string row)
    {
        string text = row.Trim();

        if (text.StartsWith('|'))
        {
            text = text[1..];
        }

        // A row ending in "\|" ends in an escaped pipe, which is kept as cell text.
        if (text.EndsWith('|') && !text.EndsWith("\\|", StringComparison.Ordinal))
        {
            text = text[..^1];
        }

        List<string> cells = [];
        StringBuilder cell = new();
        bool code = false;

        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];

            if (c == '\\' && i + 1 < text.Length && text[i + 1] == '|')
            {
                cell.Append('|');
                i++;
            }
            else if (c == '`')
            {
                // A backtick that is never closed leaves every later '|' in the same cell.
                code = !code;
                cell.Append(c);
            }
            else if (c == '|' && !code)
            {
                // A '|' inside a code span stays part of its cell, so a page may quote
                // an expression with alternatives and still be drawn as a table.
                cells.Add(cell.ToString().Trim());
                cell.Clear();
            }
            else
            {
                cell.Append(c);
            }
        }

        cells.Add(cell.ToString().Trim());
        return cells;
    }

    private static List<string> Pad(IReadOnlyList<string> row, int columns)
    {
        List<string> padded = [.. row.Take(columns)];
        while (padded.Count < columns)
        {
            padded.Add(string.Empty);
        }

        return padded;
    }

    /// <summary>
    /// Finds the <c>[label](target)</c> spans in a line of text, each once, and reports only those.
    /// Code spans are skipped. A <c>[</c> that never closes, or that is followed by something other
    /// than <c>(</c>, is left alone rather than guessed at — Peldelix's own script uses <c>[</c>,
    /// <c>@"</c> and <c>$"</c> throughout.
    /// </summary>
    public static IEnumerable<(string Label, string Target)> InlineLinks(string text)
    {
        int i = 0;

        while (i < text.Length)
        {
            if (text[i] == '`')
            {
                int end = text.IndexOf('`', i + 1);
                // A backtick with no partner ends the search, so no links after it in the line are
                // reported.
                i = end < 0 ? text.Length : end + 1;
                continue;
            }

            // On a match the scan resumes after the whole link, so a link written inside a label
            // is not reported separately.
            if (text[i] == '[' && TryLink(text, i, out string label, out string target, out int next))
            {
                yield return (label, target);
                i = next;
                continue;
            }

            i++;
        }
    }

    /// <summary>
    /// What a link target is, once it has been read: another page by name, with an optional
    /// heading inside it, or a web address (which is followed as it was written).
    /// </summary>
    public static ModGuideLink ResolveLink(string fromFile, string label, string target)
    {
        if (target.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || target.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return new(label, target, string.Empty, string.Empty, true);
        }

        // Only the first '#' splits, so "Page.md#a#b" has the anchor "a#b".
        int hash = target.IndexOf('#');
        string file = hash < 0 ? target : target[..hash];
        string anchor = hash < 0 ? string.Empty : target[(hash + 1)..];

        // A page may name another with or without './', so both spellings resolve to the same file.
        if (file.StartsWith("./", StringComparison.Ordinal))
        {
            file = file[2..];
        }

        // A bare "#setup" points to a heading in the page it is written on.
        return new(label, target, file.Length == 0 ? fromFile : file, anchor, false);
    }

    /// <summary>The in-game form of an internal link, kept separate so the viewer and its test agree on it.</summary>
    public static string LinkMeta(string file, string anchor)
    {
        // LinkMeta("ModRequest.md", "anchors") gives "guide:ModRequest.md#anchors", and
        // TryParseLinkMeta reads it back into the same two parts.
        return MetaScheme + file + (anchor.Length == 0 ? string.Empty : "#" + anchor);
    }

    public static bool TryParseLinkMeta(string meta, out string file, out string anchor)
    {
        file = anchor = string.Empty;

        if (!meta.StartsWith(MetaScheme, StringComparison.Ordinal))
        {
            return false;
        }

        string rest = meta[MetaScheme.Length..];
        int hash = rest.IndexOf('#');
        file = hash < 0 ? rest : rest[..hash];
        anchor = hash < 0 ? string.Empty : rest[(hash + 1)..];
        // A meta with no file name, such as "guide:#x", is not taken as a guide link.
        return file.Length != 0;
    }

    private static bool TryLink(string text, int open, out string label, out string target, out int end)
    {
        label = target = string.Empty;
        end = open;

        // Brackets are counted, so "[a [b] c](x)" has the label "a [b] c".
        int depth = 0;
        int close = -1;

        for (int i = open; i < text.Length; i++)
        {
            if (text[i] == '[')
            {
                depth++;
            }
            else if (text[i] == ']' && --depth == 0)
            {
                close = i;
                break;
            }
        }

        if (close < 0 || close + 1 >= text.Length || text[close + 1] != '(')
        {
            return false;
        }

        // The target ends at the first ')', with no nesting of parentheses.
        int paren = text.IndexOf(')', close + 2);

        if (paren < 0)
        {
            return false;
        }

        string candidate = text[(close + 2)..paren].Trim();

        // A target with a space in it is taken to be prose in parentheses rather than an address.
        if (candidate.Length == 0 || candidate.Contains(' '))
        {
            return false;
        }

        label = text[(open + 1)..close];
        target = candidate;
        end = paren + 1;
        return true;
    }

    /// <summary>
    /// Renders a page as the <c>RichTextLabel</c> markup that shows it, together with the line
    /// each heading starts on, so a link to a heading can scroll there.
    /// </summary>
    public static ModGuideRendered ToBbCode(ModGuideDocument doc)
    {
        StringBuilder sb = new();
        Dictionary<string, int> anchors = new(StringComparer.Ordinal);
        int newlines = 0;

        void Line(string text)
        {
            sb.Append(text).Append('\n');
            newlines += 1 + text.Count(i => i == '\n');
        }

        ModGuideBlockKind? previous = null;

        foreach (ModGuideBlock block in doc.Blocks)
        {
            // Consecutive list items stay as one list; anything else gets the blank line between it.
            if (previous is not null && !(previous == ModGuideBlockKind.ListItem && block.Kind == ModGuideBlockKind.ListItem))
            {
                Line(string.Empty);
            }

            switch (block.Kind)
            {
                case ModGuideBlockKind.Heading:
                    // Recorded before the heading is written, so the value is the line the heading
                    // starts on rather than the one after it.
                    anchors[block.Anchor] = newlines;
                    // Four sizes: the title, the sections, and two smaller levels below them.
                    int size = block.Level switch { 1 => 24, 2 => 20, 3 => 17, _ => 15 };
                    Line($"[font_size={size}][color={HeadingColour}][b]{Inline(block.Text, doc.FileName)}[/b][/color][/font_size]");
                    break;

                case ModGuideBlockKind.Paragraph:
                    Line(Inline(block.Text, doc.FileName));
                    break;

                case ModGuideBlockKind.ListItem:
                    // One [indent] per nesting level, plus one so a top-level item is indented too.
                    string indents = string.Concat(Enumerable.Repeat("[indent]", block.Level + 1));
                    string closes = string.Concat(Enumerable.Repeat("[/indent]", block.Level + 1));
                    Line($"{indents}{block.Marker} {Inline(block.Text, doc.FileName)}{closes}");
                    break;

                case ModGuideBlockKind.Code:
                    // 'code' rather than just a background, so a script reads as what it is
                    // rather than as prose in a box.
                    Line($"[indent][bgcolor={CodeBlockBackground}][code]{Escape(block.Text)}[/code][/bgcolor][/indent]");
                    break;

                case ModGuideBlockKind.Table:
                    Line(Table(block.Rows, doc.FileName));
                    break;

                case ModGuideBlockKind.Rule:
                    Line("[color=#3a4a60]────────────────────────────────[/color]");
                    break;
            }

            previous = block.Kind;
        }

        return new(sb.ToString(), anchors);
    }

    /// <summary>
    /// A table, drawn as the viewer's table rather than a row of dashes.
    ///
    /// <c>[cell expand=n]</c> gives a column width in proportion to the average length of its
    /// cells, which lets the first column of a key-and-meaning table be narrow without the second
    /// being cramped. The length is measured on the source text, less its backticks and stars.
    /// </summary>
    private static string Table(IReadOnlyList<IReadOnlyList<string>> rows, string fileName)
    {
        int columns = rows[0].Count;
        StringBuilder table = new();
        table.Append("[table=").Append(columns.ToString(CultureInfo.InvariantCulture)).Append(']');

        for (int column = 0; column < columns; column++)
        {
            // The weight is held between 1 and 8, so no column is starved or takes the whole width.
            int weight = Math.Clamp((int)Math.Round(rows.Average(r => VisibleLength(r[column])) / 12.0), 1, 8);
            table.Append("[cell expand=").Append(weight.ToString(CultureInfo.InvariantCulture))
                .Append(" bg=#22304a border=#2c3a52 padding=6,3,6,3][b]")
                .Append(OneLine(Inline(rows[0][column], fileName)))
                .Append("[/b][/cell]");
        }

        for (int row = 1; row < rows.Count; row++)
        {
            // Body rows alternate between two backgrounds so each row can be followed across.
            string background = row % 2 == 1 ? "#121822" : "#171f2c";

            for (int column = 0; column < columns; column++)
            {
                table.Append("[cell bg=").Append(background).Append(" border=#2c3a52 padding=6,3,6,3]")
                    .Append(OneLine(Inline(rows[row][column], fileName)))
                    .Append("[/cell]");
            }
        }

        table.Append("[/table]");
        return table.ToString();
    }

    /// <summary>A cell holds one line, so any line break in its text becomes a space.</summary>
    private static string OneLine(string text)
    {
        return text.Replace('\n', ' ');
    }

    /// <summary>The length of a span's source text without its backticks and stars.</summary>
    private static int VisibleLength(string markdown)
    {
        // Link brackets and targets are counted too, so a column of links weighs more than its
        // visible text.
        return markdown.Count(c => c is not ('`' or '*'));
    }

    /// <summary>
    /// One line of text with its inline marks translated: backslash escapes, code spans, links,
    /// bold and italic. Anything else is shown as written, with '[' escaped for the viewer.
    /// </summary>
    public static string Inline(string text, string fileName)
    {
        StringBuilder sb = new(text.Length + 16);
        int i = 0;

        while (i < text.Length)
        {
            char c = text[i];

            // A backslash shows the next character as itself instead of letting it mean anything.
            if (c == '\\' && i + 1 < text.Length && "\\`*_[]()#|".IndexOf(text[i + 1]) >= 0)
            {
                sb.Append(Escape(text[i + 1].ToString()));
                i += 2;
                continue;
            }

            if (c == '`')
            {
                int end = text.IndexOf('`', i + 1);

                // A backtick with no partner falls through and is shown as a literal backtick.
                if (end > i)
                {
                    sb.Append("[color=").Append(CodeColour).Append("][code]").Append(Escape(text[(i + 1)..end])).Append("[/code][/color]");
                    i = end + 1;
                    continue;
                }
            }

            if (c == '[' && TryLink(text, i, out string label, out string target, out int linkEnd))
            {
                // Internal: carried as a guide link to another page or heading. External: the address as written.
                ModGuideLink resolved = ResolveLink(fileName, label, target);
                string meta = resolved.External ? resolved.Target : LinkMeta(resolved.File, resolved.Anchor);
                // A ']' in the address would close the url tag early, so it is written as %5D.
                sb.Append("[url=").Append(meta.Replace("]", "%5D"))
                    .Append("][color=").Append(LinkColour).Append(']')
                    .Append(Inline(label, fileName))
                    .Append("[/color][/url]");
                i = linkEnd;
                continue;
            }

            // '**x**' before '*x*', so a double star is not read as two single ones; a star with
            // no closing pair falls through to a literal star.
            if (c == '*' && i + 1 < text.Length && text[i + 1] == '*')
            {
                int boldEnd = text.IndexOf("**", i + 2, StringComparison.Ordinal);

                // "****" has nothing between its pairs and falls through to literal stars.
                if (boldEnd > i + 2)
                {
                    sb.Append("[b]").Append(Inline(text[(i + 2)..boldEnd], fileName)).Append("[/b]");
                    i = boldEnd + 2;
                    continue;
                }
            }

            // A '*' adjacent to a space (a mathematical expression pasted in) isn't taken as
            // emphasis, so it stays as the literal star it was.
            if (c == '*' && i + 1 < text.Length && text[i + 1] != ' ')
            {
                int end = text.IndexOf('*', i + 1);

                // A closing star preceded by a space does not close emphasis, so "a * b" stays as
                // written.
                if (end > i + 1 && text[end - 1] != ' ')
                {
                    sb.Append("[i]").Append(Inline(text[(i + 1)..end], fileName)).Append("[/i]");
                    i = end + 1;
                    continue;
                }
            }

            // '[' is the only character the viewer would read as markup, so it alone is escaped
            // here.
            sb.Append(c == '[' ? "[lb]" : c.ToString());
            i++;
        }

        return sb.ToString();
    }

    /// <summary>Escapes the viewer's own markup before content is placed inside it.</summary>
    public static string Escape(string text)
    {
        return text.Replace("[", "[lb]");
    }

    /// <summary>
    /// The README sections whose links give the guide its order first, before the README's other links.
    /// </summary>
    private static readonly string[] IndexSections = ["Concepts", "References"];
}

public sealed record ModGuideCard(string Title, float R, float G, float B, string Body);
