/*
 * Checks the mod layer on small inputs: the Markdown-like guide parser, the TOML load order with
 * its legacy list, dependency sorting and checking, the event catalogue, the line encoding shared
 * with the Lua runtime, settings rows, and bundling folders into .f2mod packages. The load-order
 * and bundled tests get a fresh temporary folder per test instance and remove it in Dispose, since
 * xUnit builds a new instance for each test. The other classes build their inputs in memory and
 * share no state.
 */
using System.Linq;
using Peldelix.Mods;
using Xunit;

namespace Peldelix.Tests;

public class ModGuideTests
{
    [Fact]
    public void ParseReadsTheGuideBlocks()
    {
        // The input mixes CRLF and LF line ends; the first heading still has to parse cleanly into
        // the title.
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

        // Title is the text of the first heading.
        Assert.Equal("Mod events", doc.Title);
        Assert.Equal(
            new[] { ModGuideBlockKind.Heading, ModGuideBlockKind.Paragraph, ModGuideBlockKind.Heading, ModGuideBlockKind.ListItem,
                ModGuideBlockKind.Code, ModGuideBlockKind.Table, ModGuideBlockKind.Rule, ModGuideBlockKind.Heading },
            doc.Blocks.Select(b => b.Kind));
        // Lines of one paragraph join with a single space.
        Assert.Equal("Every hit raises one event.", doc.Blocks[1].Text);
        // An indented line under a list item continues that item, joined with a space.
        Assert.Equal("install the mod then enable it", doc.Blocks[3].Text);
        Assert.Equal("lua", doc.Blocks[4].Language);
        // Code keeps its leading spaces, unlike paragraph text.
        Assert.Equal("    Peldelix.on(\"hit\", function(e) end)", doc.Blocks[4].Text);
        // Rows[0] is the header and the separator row is not stored, so the tick row is Rows[1];
        // its third cell, beyond the two header columns, is dropped.
        Assert.Equal(new[] { "tick", "0" }, doc.Blocks[5].Rows![1]);
        // A repeated heading gets a numbered anchor so each stays a distinct link target.
        Assert.Equal(new[] { "mod-events", "setup", "setup-1" }, doc.Headings.Select(h => h.Anchor));
    }
}

public sealed class ModLoadOrderTests : IDisposable
{
    /// <summary>
    /// CreateTempSubdirectory gives each test instance its own uniquely named folder.
    /// </summary>
    private readonly string _mods = Directory.CreateTempSubdirectory("peldelix-mods-").FullName;

    public void Dispose() => Directory.Delete(_mods, recursive: true);

    [Fact]
    public void ReadsAndWritesLoadOrderToml()
    {
        // A comment line, two arrays and a pins table; "../escape" names a place outside the mods
        // folder.
        File.WriteAllText(Path.Combine(_mods, ModLoadOrder.Filename),
            "# order\n" +
            "enabled = [\"textures\", \"shares\", \"../escape\"]\n" +
            "order = [\"shares\", \"old-mod\", \"textures\"]\n" +
            "[pins]\n" +
            "\"/Sounds/BGM01.ogg\" = \"textures\"\n");

        var order = ModLoadOrder.Read(_mods);
        // Enabled follows the overall order; an unsafe folder name never enters it.
        Assert.Equal(new[] { "shares", "textures" }, order.Enabled);
        // Order keeps names with no enabled entry, such as old-mod.
        Assert.Equal(new[] { "shares", "old-mod", "textures" }, order.Order);
        // Pin keys lose their leading slash and are lower-cased, so "/Sounds/BGM01.ogg" is found
        // as "sounds/bgm01.ogg".
        Assert.Equal("textures", order.Pins["sounds/bgm01.ogg"]);

        // The registered mod is appended to both Order and Enabled; the unregistered one leaves
        // both.
        order.RegisterMod("new-spells");
        order.UnregisterMod("shares");
        Assert.True(order.Write(_mods, out var error), error);

        var again = ModLoadOrder.Read(_mods);
        Assert.Equal(new[] { "textures", "new-spells" }, again.Enabled);
        Assert.Equal(new[] { "old-mod", "textures", "new-spells" }, again.Order);
        // Pins survive the write and read round trip.
        Assert.Equal("textures", again.Pins["sounds/bgm01.ogg"]);
    }

    [Fact]
    public void LegacyEnabledListIsReadThenMovedAsideOnWrite()
    {
        // The legacy list is one folder name per line, with # comment lines.
        File.WriteAllText(Path.Combine(_mods, ModLoadOrder.LegacyFilename), "# old list\nfirst\nsecond\n");

        var order = ModLoadOrder.Read(_mods);
        Assert.Equal(new[] { "first", "second" }, order.Enabled);
        // Write stores the new file and moves the legacy list to the migrated name, so the next
        // Read gives the same mods without it.
        Assert.True(order.Write(_mods, out _));

        Assert.False(File.Exists(Path.Combine(_mods, ModLoadOrder.LegacyFilename)));
        Assert.True(File.Exists(Path.Combine(_mods, ModLoadOrder.MigratedLegacyFilename)));
        Assert.Equal(new[] { "first", "second" }, ModLoadOrder.Read(_mods).Enabled);
    }
}

public class ModDependenciesTests
{
    /// <summary>
    /// Requirement texts such as "lib &gt;= 1.2" go through ModRequirement.Parse; after entries are
    /// plain names that only constrain order.
    /// </summary>
    private static ModInstall Mod(string name, string version = "", string[]? requires = null, string[]? after = null)
    {
        var meta = new ModMetadata { Version = version };
        foreach (var text in requires ?? []) meta.Requires.Add(ModRequirement.Parse(text)!);
        meta.After.AddRange(after ?? []);
        return new ModInstall { Name = name, Metadata = meta };
    }

    /// <summary>
    /// Builds a load order directly, without the file reader and its name checks.
    /// </summary>
    private static ModLoadOrder Order(string[] enabled, string[] order)
    {
        var result = new ModLoadOrder();
        result.Enabled.AddRange(enabled);
        result.Order.AddRange(order);
        return result;
    }

    [Fact]
    public void SortPutsEveryModAfterWhatItNeeds()
    {
        // lib 1.10 meets ">= 1.2" because the parts compare as numbers, 10 above 2; as text "1.10"
        // would sort before "1.2".
        var installed = new[] { Mod("app", requires: ["lib >= 1.2"]), Mod("lib", "1.10"), Mod("skin", after: ["app"]), Mod("other") };
        var order = Order(["skin", "app", "lib", "other"], ["skin", "app", "lib", "other"]);

        // Sort returns true when it moved anything, and cycle stays empty on success.
        Assert.True(ModDependencies.Sort(order, installed, out var cycle));
        Assert.Equal(string.Empty, cycle);
        // lib moves ahead of app, which requires it, and skin follows app, which it lists under
        // after; other stays last.
        Assert.Equal(new[] { "lib", "app", "skin", "other" }, order.Order);
        // Enabled is reordered to match Order.
        Assert.Equal(new[] { "lib", "app", "skin", "other" }, order.Enabled);
        // Sorted already: nothing moves.
        Assert.False(ModDependencies.Sort(order, installed, out _));
        Assert.Empty(ModDependencies.Check(order, installed));
    }

    [Fact]
    public void CycleLeavesTheOrderAloneAndNamesIt()
    {
        // a must follow b while b requires a, so neither can go first.
        var installed = new[] { Mod("a", after: ["b"]), Mod("b", requires: ["a"]) };
        var order = Order(["a", "b"], ["a", "b"]);

        Assert.False(ModDependencies.Sort(order, installed, out var cycle));
        // The cycle is named as the mods in the loop joined by " -> ".
        Assert.Equal("a -> b", cycle);
        Assert.Equal(new[] { "a", "b" }, order.Order);
    }

    [Fact]
    public void CheckReportsMissingDisabledAndTooOldDependencies()
    {
        var installed = new[]
        {
            Mod("app", requires: ["gone", "off", "lib >= 2.0"]), Mod("off"), Mod("lib", "1.9"),
        };
        // off is installed but not in Enabled, so it counts as disabled; gone is not installed at
        // all.
        var problems = ModDependencies.Check(Order(["app", "lib"], ["app", "lib", "off"]), installed);

        // Problems come in the order the requirements were written.
        Assert.Equal(new[]
        {
            "requires 'gone', which is not installed",
            "requires 'off', which is disabled",
            "requires 'lib' 2.0 or newer; 1.9 is installed",
        }, problems.Select(p => p.Message));
        // Each problem names the mod holding the requirement.
        Assert.All(problems, p => Assert.Equal("app", p.Mod));
    }
}

public class ModApiCatalogueTests
{
    [Fact]
    public void EventsAreNumberedByKindAndCarryTheirVerdictFields()
    {
        // Find takes either spelling; the kinds are the ones the host's records carry.
        Assert.Same(ModApi.Find("hit"), ModApi.Find("Hit"));
        // Both snake_case and PascalCase spellings resolve, as level_unloading and LevelLoaded
        // show.
        Assert.Equal(ModEventKind.Tick, ModApi.Find("tick")!.Kind);
        Assert.Equal(ModEventKind.HeroAssigned, ModApi.Find("hero_ready")!.Kind);
        Assert.Equal(ModEventKind.SaveLoaded, ModApi.Find("save_loaded")!.Kind);
        Assert.Equal(ModEventKind.Loaded, ModApi.Find("LevelLoaded")!.Kind);
        Assert.Equal(ModEventKind.Unloading, ModApi.Find("level_unloading")!.Kind);
        // Each event's Kind equals its index in Events, and the count must fit within
        // ModEventMask.Capacity.
        Assert.All(ModApi.Events.Select((e, i) => (e, i)), p => Assert.Equal(p.i, p.e.Kind));
        Assert.True(ModApi.Events.Count <= ModEventMask.Capacity);
        Assert.Null(ModApi.Find("no_such_event"));

        var hit = ModApi.Find("hit")!;
        // WritableFields pairs an event kind with a field name: hit's damage is listed, its victim
        // is not.
        Assert.Contains((hit.Kind, "damage"), ModApi.WritableFields);
        Assert.DoesNotContain(ModApi.WritableFields, w => w.Field == "victim");
        // The template opens a handler for the event and lists its fields as tab-indented Lua
        // comments; the tick template has no return true line at all.
        var lua = ModApi.LuaTemplate(hit);
        Assert.StartsWith("Peldelix.on(\"hit\", function(e)\n", lua);
        Assert.Contains("\t-- e.damage: ", lua);
        Assert.Contains("\t-- return true  -- drops the hit entirely", lua);
        Assert.DoesNotContain("return true", ModApi.LuaTemplate(ModApi.Find("tick")!));
    }
}

public class ModLuaLaneTests
{
    [Fact]
    public void AsksAndAnswersReadInTheLuaRuntimesEncoding()
    {
        // Peldelix._encode: 'n' number, 'b1'/'b0' bool, 's' string with \\ and \n escaped, '-' nil.
        var ask = ModLuaLane.ParseAsk("7\nset_setting\nsmy.mod\\\\key\\nx\nn0.25\nb1\n-\nsmy_mod");
        Assert.NotNull(ask);
        Assert.Equal(7, ask!.Id);
        Assert.Equal("set_setting", ask.What);
        Assert.Equal(new object?[] { "my.mod\\key\nx", 0.25, true, null }, ask.Args);
        Assert.Equal("my_mod", ask.Mod);
        // A non-numeric id gives null.
        Assert.Null(ModLuaLane.ParseAsk("x\nset_setting\n-\n-\n-\n-\n-"));
        // Too few lines for the argument slots and the mod name give null.
        Assert.Null(ModLuaLane.ParseAsk("7\nset_setting\n-"));

        // An answer is the id, the ok flag, then value slots; the number 2 survives while the nil
        // slots after it do not appear in Values.
        var answer = ModLuaLane.ParseAnswer("3\nb1\nn2\n-\n-\n-\n-");
        Assert.Equal(new object?[] { 2.0 }, answer!.Values);
        Assert.True(answer.Ok);
        // A false ok with only nil slots gives an empty Values, not null.
        Assert.Empty(ModLuaLane.ParseAnswer("4\nb0\n-\n-\n-\n-\n-")!.Values);

        // ReplyChunk writes each key as ["key"] = value in the dictionary's order, escapes quotes
        // and newlines in strings, writes a long as a bare integer and a list as a Lua array,
        // every item followed by a comma.
        Assert.Equal("Peldelix._host_reply(7, {[\"a\\\"b\"] = 1, [\"list\"] = {true, \"x\\ny\", }, })",
            ModLuaLane.ReplyChunk(7, new SortedDictionary<string, object?> { ["a\"b"] = 1L, ["list"] = new List<object?> { true, "x\ny" } }));
        // Each tuple becomes a table of key, value and flag, and the final argument is written
        // after the list.
        Assert.Equal("Peldelix._host_values({{\"k\", 1.5, false}, {\"t\", \"v\", true}}, true)",
            ModLuaLane.ValuesChunk(new List<(string, object, bool)> { ("k", 1.5, false), ("t", "v", true) }, true));
    }
}

public class ModSettingsUiTests
{
    [Fact]
    public void AStoredChoiceNoLongerOfferedFallsBackWhenTheDefaultIsQuotedAndOffersNothing()
    {
        // The default "\"mid\"" is quoted and matches neither option.
        var row = new ModSettingsUi.Row("m", "k", "K", ModSettingsUi.Kind.Choice, 0, 1, 1, "",
            new[] { new ModSettingsUi.Option(0, "Low", "low"), new ModSettingsUi.Option(1, "High", "high") },
            "\"mid\"");

        // "gone" is not offered and the default gives no match either, so the first option, index
        // 0, is chosen.
        Assert.Equal(0, row.IndexOfStored("gone"));
    }

    [Fact]
    public void SliderCaptionsShowTheDecimalsTheStepNeeds()
    {
        var quarter = new ModSettingsUi.Row("m", "k", "K", ModSettingsUi.Kind.Slider, 0, 10, 0.25f, "");
        var fine = new ModSettingsUi.Row("m", "k", "K", ModSettingsUi.Kind.Slider, 0, 0.01f, 0.001f, "");

        // Step 0.25 needs two decimals and step 0.001 three, so three steps above 0 read as 0.75
        // and 0.003.
        Assert.Equal("0.75", quarter.Caption(3));
        Assert.Equal("0.003", fine.Caption(3));
    }
}

public sealed class ModBundledTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("peldelix-bundled-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public void FolderModBecomesAPackageOnceAndIsLeftAloneAfterAnEdit()
    {
        // bundled_mods holds the source folders; mods receives the packages.
        var source = Path.Combine(_root, "bundled_mods");
        var mods = Path.Combine(_root, "mods");
        var tree = Directory.CreateDirectory(Path.Combine(source, "spells-plus")).FullName;
        // mod.toml supplies the package's metadata rather than an entry.
        File.WriteAllText(Path.Combine(tree, "mod.toml"), "title = \"Spells Plus\"\nversion = \"1.2\"\nrequires = [\"core >= 1.0\"]\n");
        // README.md is left out of the package.
        File.WriteAllText(Path.Combine(tree, "README.md"), "not shipped");
        Directory.CreateDirectory(Path.Combine(tree, "mod"));
        File.WriteAllText(Path.Combine(tree, "mod", "init.lua"), "Peldelix.log('hi')\n");
        // A folder without mod.toml is not a mod.
        Directory.CreateDirectory(Path.Combine(source, "not-a-mod"));

        var lines = ModBundled.Install(source, mods, ".f2mod");
        // The count covers packaged files only, here mod/init.lua.
        Assert.Equal(new[] { "spells-plus: installed (1 file(s)) — enable it in the Mods panel" }, lines);
        var package = Path.Combine(mods, "spells-plus.f2mod");
        Assert.True(F2ModPackage.TryOpen(package, out var opened, out var error), error);
        using (opened)
        {
            // Entry paths are relative to the mod folder with forward slashes.
            Assert.Equal(new[] { "mod/init.lua" }, opened!.Entries.Select(e => e.Path));
            Assert.Equal("Peldelix.log('hi')\n", System.Text.Encoding.UTF8.GetString(opened.ReadEntryBytes(opened.Entries[0])));
            Assert.Equal("Spells Plus", opened.Metadata.Title);
            Assert.Equal("core >= 1.0", opened.Metadata.Requires.Single().ToString());
        }
        // The discovered install's name matches the package file name without its extension.
        var install = ModWorkspace.DiscoverModInstalls(mods, ".f2mod").Single();
        Assert.Equal(("spells-plus", "1.2"), (install.Name, install.Metadata.Version));

        // With neither side changed, a second run reports current and writes nothing new.
        Assert.Equal(new[] { "spells-plus: current" }, ModBundled.Install(source, mods, ".f2mod"));
        // Once the player changed the package, a newer bundled version does not overwrite it.
        File.AppendAllText(package, "x");
        File.WriteAllText(Path.Combine(tree, "mod", "init.lua"), "Peldelix.log('v2')\n");
        // Both the package and the source changed, yet the package stays as the player left it.
        Assert.Equal(new[] { "spells-plus: edited since it was installed — left alone" }, ModBundled.Install(source, mods, ".f2mod"));
    }

    [Fact]
    public void BrokenPackagesAreRefused()
    {
        var bad = Path.Combine(_root, "bad.f2mod");
        // 64 zero bytes reach the magic check; 8 bytes do not, and give the truncation message
        // instead.
        File.WriteAllBytes(bad, new byte[64]);
        Assert.False(F2ModPackage.TryOpen(bad, out _, out var error));
        Assert.StartsWith("Invalid magic", error);
        File.WriteAllBytes(bad, new byte[8]);
        Assert.False(F2ModPackage.TryOpen(bad, out _, out error));
        Assert.Equal("Package file is truncated.", error);
        // Discovery skips the package that fails to open rather than listing it or throwing.
        Assert.Empty(ModWorkspace.DiscoverModInstalls(_root, ".f2mod"));
    }

    [Fact]
    public void FailedSyncLeavesThePackageReadable()
    {
        var package = Path.Combine(_root, "kept.f2mod");
        // The package starts with one entry, a.txt.
        Assert.True(F2ModPackage.Create(package, new ModMetadata { Title = "Kept", Version = "1.0" },
            new[] { ("a.txt", new byte[] { 1, 2, 3 }) }, out var error), error);
        // The second update has no data, so the sync throws after writing the first one.
        Assert.False(F2ModPackage.IncrementalSync(package, new[] { ("b.txt", Enumerable.Repeat((byte)0xFF, 64).ToArray()), ("c.txt", (byte[])null!) }));
        // After the failed sync the package still opens and a.txt keeps its bytes.
        Assert.True(F2ModPackage.TryOpen(package, out var opened, out error), error);
        using (opened)
        {
            Assert.Equal(new byte[] { 1, 2, 3 }, opened!.ReadEntryBytes(opened.Entries.Single(e => e.Path == "a.txt")));
        }
    }
}
