using System.Linq;
using Peldelix.Mods;
using Xunit;

namespace Peldelix.Tests;

public class ModGuideTests
{
    [Fact]
    public void ParseReadsTheGuideBlocks()
    {
        var doc = ModGuide.Parse("events.md",
            "# Mod events\r\n" +
            "Every hit\nraises one event.\n" +
            "\n" +
            "## Setup\n" +
            "- install the mod\n" +
            "  then enable it\n" +
            "```lua\n" +
            "    Peldelix.on(\"hit\", function(e) end)\n" +
            "```\n" +
            "| event | kind |\n" +
            "|---|---|\n" +
            "| tick | 0 | extra |\n" +
            "---\n" +
            "## Setup\n");

        Assert.Equal("Mod events", doc.Title);
        Assert.Equal(
            new[] { ModGuideBlockKind.Heading, ModGuideBlockKind.Paragraph, ModGuideBlockKind.Heading, ModGuideBlockKind.ListItem,
                ModGuideBlockKind.Code, ModGuideBlockKind.Table, ModGuideBlockKind.Rule, ModGuideBlockKind.Heading },
            doc.Blocks.Select(b => b.Kind));
        Assert.Equal("Every hit raises one event.", doc.Blocks[1].Text);
        Assert.Equal("install the mod then enable it", doc.Blocks[3].Text);
        Assert.Equal("lua", doc.Blocks[4].Language);
        Assert.Equal("    Peldelix.on(\"hit\", function(e) end)", doc.Blocks[4].Text);
        Assert.Equal(new[] { "tick", "0" }, doc.Blocks[5].Rows![1]);
        // A repeated heading gets a numbered anchor so each stays a distinct link target.
        Assert.Equal(new[] { "mod-events", "setup", "setup-1" }, doc.Headings.Select(h => h.Anchor));
    }
}
