/*
 * Holds a guide's file name and blocks, building the heading outline and title once at
 * construction; Links lazily scans block and table-cell text for inline links and resolves each
 * one against the file name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Peldelix.Mods;
public sealed class ModGuideDocument
{
    public ModGuideDocument(string fileName, IReadOnlyList<ModGuideBlock> blocks)
    {
        FileName = fileName;
        Blocks = blocks;
        // Headings keep block order, so the first level-1 heading becomes the title.
        Headings = blocks.Where(b => b.Kind == ModGuideBlockKind.Heading)
            .Select(b => new ModGuideHeading(b.Level, b.Text, b.Anchor)).ToList();
        // Example: with no level-1 heading, "setup.md" gives the title "setup".
        Title = Headings.FirstOrDefault(h => h.Level == 1)?.Text ?? Path.GetFileNameWithoutExtension(fileName);
    }
    public string FileName { get; }
    public string Title { get; }
    public IReadOnlyList<ModGuideBlock> Blocks { get; }
    public IReadOnlyList<ModGuideHeading> Headings { get; }
    public IEnumerable<ModGuideLink> Links()
    {
        foreach (ModGuideBlock block in Blocks)
        {
            // Code and rule blocks add no text, and table cells are scanned row by row.
            IEnumerable<string> texts = block.Kind switch
            {
                ModGuideBlockKind.Code or ModGuideBlockKind.Rule => Array.Empty<string>(),
                ModGuideBlockKind.Table => block.Rows.SelectMany(r => r),
                _ => new[] { block.Text }
            };
            foreach (string text in texts)
            {
                foreach ((string label, string target) in ModGuide.InlineLinks(text))
                {
                    yield return ModGuide.ResolveLink(FileName, label, target);
                }
            }
        }
    }
}
public sealed record ModGuideRendered(string BbCode, IReadOnlyDictionary<string, int> AnchorParagraphs);
