/*
 * Decides per-level render rules and prop model substitutions for one title. Fable2LevelRules
 * reads a level's path, name, group and scenario to decide whether open ocean shows past the
 * terrain and whether a fixed weather preset overrides the level. Fable2Props overrides engine
 * title hooks: it can swap a clocktower platform for the canonical clocktower base, hang the cog
 * and hand parts on that base, flag Bowerstone shell models, and veto substitutes matched to the
 * wrong building, sign, door or stall. SubstituteModel only swaps when its levelPlacesBase flag is
 * false, the same condition PlacesSubstitutedBase computes over a level's placements.
 */
using Peldelix.Gdb;
using Peldelix.Level;
using System;
using System.Collections.Generic;

namespace Peldelix.Titles.Fable2;

public static class Fable2LevelRules {
    /// <summary>Whether a level's render shows open ocean beyond its
    /// terrain.</summary>
    public static bool AllowsVistaOcean(LevelEntry level) {
        // Null becomes empty, and the path is lowercased with backslashes turned to slashes so the
        // tests below match either separator; for example "Albion\Caves\X.lev" becomes
        // "albion/caves/x.lev".
        string file = (level.LevelPath ?? string.Empty).ToLowerInvariant()
            .Replace('\\', '/');
        // A null name or group becomes empty, so every Contains test on it simply fails.
        string name = (level.Name ?? string.Empty).ToLowerInvariant();
        string group = (level.Group ?? string.Empty).ToLowerInvariant();

        // The open world only. Cave, tomb and demon door levels never
        // reveal the sea beyond their walls.
        string region = file.StartsWith("albion/") ? file["albion/".Length..] : file;
        // Stripping a leading "albion/" lets "albion/caves/..." and "caves/..." both hit the
        // prefix test. Paths containing westcliffexterior or bloodstone_assault escape this
        // exclusion and go on to the checks below.
        if ((region.StartsWith("caves/") || region.StartsWith("tombs/")
            || region.StartsWith("demondoors/") || file.Contains("/caves/")
            || file.Contains("/tombs/") || file.Contains("/demondoors/"))
            && !file.Contains("westcliffexterior")
            && !file.Contains("bloodstone_assault")) return false;
        // Enclosed towns, valleys and dream areas have no open water.
        if (file.Contains("bwsmarket") || file.Contains("bwsslums")
            || file.Contains("bwscemetary") || file.Contains("bowerstone")
            || file.Contains("cemetery") || file.Contains("fairfax")
            || file.Contains("brightwood") || file.Contains("bowerlake")
            || file.Contains("oakfield") || file.Contains("crucible")
            || file.Contains("dreamworld") || file.Contains("chamberofseasons")
            || file.Contains("shrine") || file.Contains("dlc2")
            || name.Contains("bwsmarket") || name.Contains("bwsslums")
            || name.Contains("bowerstone") || name.Contains("fairfax")
            || name.Contains("brightwood") || name.Contains("bowerlake")
            || group.Contains("bwsmarket") || group.Contains("bwsslums")
            || group.Contains("fairfax")) return false;

        // Only paths or names naming one of these coastal places return true, and any level not
        // listed gets no ocean. The exclusions above run first, so a path containing both
        // "bowerstone" and "spire" returns false. Both "bloodstone" and "bloodtsone" are matched
        // as written.
        return file.Contains("bloodstone") || file.Contains("bloodtsone")
            || file.Contains("reaver beach") || file.Contains("ravenscar")
            || file.Contains("spire") || file.Contains("mysteryisland")
            || file.Contains("dunecrest")
            || file.Contains("westcliff")
            || file.Contains("wraithmarsh")
            || file.Contains("rookridge")
            || name.Contains("bloodstone") || name.Contains("bloodtsone")
            || name.Contains("reaver beach") || name.Contains("ravenscar")
            || name.Contains("spire") || name.Contains("westcliff")
            || name.Contains("wraithmarsh");
    }

    /// <summary>
    /// The first matching rule wins, and name rules come before the group rule, so a
    /// demondoors-group level named dunecrestnew gets rain. Null means no title override applies.
    /// </summary>
    public static DynamicWeatherRule? WeatherRule(LevelEntry level) {
        string name = level.Name.ToLowerInvariant();
        string group = level.Group.ToLowerInvariant();
        string scenario = level.Scenario.ToLowerInvariant();

        // Slums snow applies only with an empty scenario or "defaultscenario". Any other scenario
        // falls through to the later checks, and ends in null unless the group is demondoors.
        if (name == "bwsslums"
            && (scenario.Length == 0 || scenario == "defaultscenario"))
            return DynamicWeatherRule.Fixed(DynamicWeatherPreset.Snow, "childhood old town");
        // The castle's snow belongs to the intro scenario alone.
        if (name == "fairfaxcastlegardens" && scenario == "ff_chapter1")
            return DynamicWeatherRule.Fixed(DynamicWeatherPreset.Snow, "childhood castle");
        // This is an exact name match, so a level named just "dunecrest" does not get rain.
        if (name == "dunecrestnew")
            return DynamicWeatherRule.Fixed(DynamicWeatherPreset.Rain, "rookridge");
        // The island's weather follows the scenario's season; any other
        // scenario keeps the level's theme.
        if (name == "mysteryisland") return scenario switch {
            "winter" => DynamicWeatherRule.Fixed(DynamicWeatherPreset.Snow, "knothole winter"),
            "summer" => DynamicWeatherRule.Fixed(DynamicWeatherPreset.Clear, "knothole summer"),
            _ => DynamicWeatherRule.Theme with { Reason = "knothole theme" }
        };
        // Demon door realms stay partly cloudy.
        if (group == "demondoors")
            return DynamicWeatherRule.Fixed(DynamicWeatherPreset.PartlyCloudy, "demon door realm");
        return null;
    }
}

/// <summary>
/// Title hooks for clocktower substitution, Bowerstone shell models and substitute vetoes.
/// </summary>
public sealed class Fable2Props : Engine_TitleProps {
    // Clocktower: the cog, hour and minute parts that accompany the
    // clocktower base model.
    public static readonly string[] ClocktowerPartPaths = {
        @"Art\Environment\Regions\Bowerstone\Structures\dotXSI\BS_Market_ClockTower_Cogs\BS_Market_ClockTower_Cogs.mdl",
        @"Art\Environment\Regions\Bowerstone\Structures\dotXSI\BS_Market_ClockTower_HourHand\BS_Market_ClockTower_HourHand.mdl",
        @"Art\Environment\Regions\Bowerstone\Structures\dotXSI\BS_Market_ClockTower_MinuteHand\BS_Market_ClockTower_MinuteHand.mdl"
    };
    /// <summary>
    /// Compared with placement.ParentHash in SubstituteModel, as one of two ways a placement is
    /// recognised as part of the clocktower.
    /// </summary>
    public const uint ClocktowerParentHash = 0xD55304DBu;
    public const string ClocktowerBasePath =
        @"Art\Environment\Regions\Bowerstone\Structures\dotXSI\BS_Market_ClockTower\BS_Market_ClockTower.mdl";

    public override bool PlacesSubstitutedBase(IReadOnlyList<GdbPlacement> placements) {
        // The base path is hashed once, then each placement is matched on its single hash or its
        // hash list. An empty placement list returns false.
        var basePath = Engine_PropModelIndex.PathHash(ClocktowerBasePath);
        foreach (var placement in placements)
            if (placement.ModelPathHash == basePath || placement.ModelPathHashes.Contains(basePath))
                return true;
        return false;
    }

    public override string?
        SubstituteModel(GdbPlacement placement, string entityName,
            string modelPath, bool levelPlacesBase, out string? companion) {
        // The out value must be set on every path; null means no model rides along.
        companion = null;
        // When the level does not place the clocktower base itself, the
        // clocktower's platform is backed with the canonical base.
        if ((placement.ParentHash == ClocktowerParentHash
             || Engine_PropModelIndex.EntityKey(entityName).Contains("clocktower"))
            && !levelPlacesBase
            && Engine_LevelProps.NormalisePath(modelPath).Contains(
                @"bs_market_platform/bs_market_platform.mdl")
            && Engine_PropModelIndex.ResolveByPath(ClocktowerBasePath) is { } basePath) {
            // The platform's own path goes out as the companion, so it can still be drawn
            // alongside the base. If ResolveByPath finds no base, the whole condition fails and
            // null is returned, so no substitute is given.
            companion = modelPath;           // the platform rides along
            return basePath;
        }
        return null;
    }

    public override IReadOnlyList<string>
        CompanionParts(string modelPath, out string? tag) {
        // The tag is set to "clocktower" even when the returned list is empty.
        tag = "clocktower";
        // Only a normalised path containing the clocktower base file gets the three parts. The
        // test uses forward slashes and lowercase.
        return Engine_LevelProps.NormalisePath(modelPath)
                    .Contains(@"bs_market_clocktower/bs_market_clocktower.mdl")
            ? ClocktowerPartPaths
            : Array.Empty<string>();
    }

    /// <summary>
    /// string.Contains is ordinal and case-sensitive, so p has to be lowercase to match.
    /// "bs_market_clocktower" also matches the lowercased cog and hand part paths.
    /// </summary>
    public override bool IsUniqueShellModel(string p) =>
        p.Contains(@"bs_market_gatehouse") ||
        p.Contains(@"bs_market_clocktower") ||
        p.Contains(@"bs_market_platform") ||
        p.Contains(@"bs_market_largeshop") ||
        p.Contains(@"bs_market_smallshop") ||
        p.Contains(@"bs_market_generalshop") ||
        p.Contains(@"bs_market_tavern") ||
        p.Contains(@"bs_market_tarotstall") ||
        p.Contains(@"bs_townhouse");

    /// <summary>Bowerstone shells placed without a hash, returned as
    /// canonical export paths.</summary>
    public const string TavernExterior =
        @"art/environment/regions/bowerstone/buildings/dotxsi/bs_market_tavern/bs_market_tavern/exterior.mdl";
    public const string GeneralShopExterior =
        @"art/environment/regions/bowerstone/buildings/dotxsi/bs_market_generalshop/bs_market_generalshop/exterior.mdl";

    /// <summary>
    /// Only exact keys match, so "generalstore2" yields null, while "generalstore" and
    /// "generalstore1" both give the general shop exterior.
    /// </summary>
    public override string? NoHashShellModel(string entityKey)=>entityKey switch {
        "bsmarkettavern"=>TavernExterior,
        "generalstore" or "generalstore1"=>GeneralShopExterior,
        _=>null
    };

    /// The tarot stall's folder parents its shell parts.
    public override bool IsShellParent(string normalisedPath) =>
        normalisedPath.Contains(@"bs_market_tarotstall/");

    /// One model serves several differently placed structures.
    public override bool IsMultiInstanceModel(string normalisedPath) =>
        normalisedPath.Contains(@"bs_townhouse_basic_snow_v2");

    /// Slums street houses and townhouses augment their placed shell.
    public override bool AugmentsPlacedShell(
        LevelEntry level, string entityKey
    ) => level.LevelPath.Contains("bwsslums",
            StringComparison.OrdinalIgnoreCase)
        && (entityKey.Contains("slumstreethouse")
            || entityKey.Contains("townhouse"));

    // Vetoes a substitute whose model belongs to a different building,
    // sign, door or stall than the entity it was matched to.
    public override bool RejectSubstitute(string entityName, string modelPath) {
        // key is the engine's entity key, name is the compacted entity name, nm is the compacted
        // model file name and pl is the compacted whole model path. The veto tests below compare
        // against these.
        string key = Engine_PropModelIndex.EntityKey(entityName);
        string name = Engine_LevelProps.CompactText(entityName);
        string nm = Engine_LevelProps.CompactText(Engine_LevelProps.NameOf(modelPath));
        string pl = Engine_LevelProps.CompactText(modelPath.Replace('\\', '/'));
        // Sign and door flags count from either the key or the name. They exempt sign and door
        // entities from the sign and door vetoes.
        bool isSign = key.Contains("sign", StringComparison.Ordinal) || name.Contains("sign", StringComparison.Ordinal);
        bool isDoor = key.Contains("door", StringComparison.Ordinal) || name.Contains("door", StringComparison.Ordinal);
        // General stores are recognised by the key or by either building name, each bare or
        // numbered.
        bool isGeneral = Engine_LevelProps.KeyIsOrNumbered(key, "generalstore")
                      || Engine_LevelProps.KeyIsOrNumbered(name, "objectbuildinggeneralstore")
                      || Engine_LevelProps.KeyIsOrNumbered(name, "newobjectbuildinggeneralstore");
        // General shop exterior and interior models are kept for general store entities only. For
        // example, a tavern entity matched to ".../bs_market_generalshop/exterior.mdl" is
        // rejected.
        if (pl.Contains("bsmarketgeneralshop")
            && (pl.Contains("exterior") || pl.Contains("interior"))
            && !isGeneral)
            return true;
        // A general store that is not itself a sign cannot take the general store sign model.
        if (isGeneral && !isSign && nm.Contains("signgeneralstore"))
            return true;
        bool isTavern = key.Contains("bsmarkettavern", StringComparison.Ordinal)
            || key.Contains("markettavern", StringComparison.Ordinal)
            || name.Contains("objectbuildingbsmarkettavern", StringComparison.Ordinal)
            || name.Contains("newobjectbuildingbsmarkettavern", StringComparison.Ordinal);
        // Any model whose path names the market tavern is rejected unless the entity is a tavern.
        if (pl.Contains("bsmarkettavern", StringComparison.Ordinal) && !isTavern)
            return true;
        // A tavern entity that is not a sign cannot take either tavern sign model.
        if (isTavern && !isSign
            && (nm.Contains("botavernsign", StringComparison.Ordinal)
                || nm.Contains("tavernsign", StringComparison.Ordinal)))
            return true;
        bool isStall = key.Contains("tarotstall", StringComparison.Ordinal)
            || name.Contains("tarotstall", StringComparison.Ordinal);
        // A tarot stall that is not a door cannot take the stall's door model.
        if (isStall && !isDoor
            && nm.Contains("tarotstalldoors", StringComparison.Ordinal))
            return true;
        bool isOpenStall = Engine_LevelProps.KeyIsOrVariant(key, "bsopenstall")
            || Engine_LevelProps.KeyIsOrVariant(key, "bsmarketopenstall")
            || Engine_LevelProps.KeyIsOrVariant(key, "bsmarketstall")
            || name.Contains("objectbuildingbsopenstall", StringComparison.Ordinal)
            || name.Contains("objectbuildingbsmarketstall", StringComparison.Ordinal)
            || name.Contains("newobjectbuildingbsmarketstall", StringComparison.Ordinal);
        // Open-stall models are kept for open-stall entities only. Model names containing
        // esashopmarketstall pass this check.
        if ((nm.Contains("bsmarketmarketstall", StringComparison.Ordinal)
             || nm.Contains("bsmarketopenstall", StringComparison.Ordinal)
             || nm.Contains("bsopenstall", StringComparison.Ordinal))
            && !nm.Contains("esashopmarketstall", StringComparison.Ordinal)
            && !isOpenStall)
            return true;
        // Shop, tavern and stall entities never take a townhouse model.
        if ((isGeneral || isTavern || isOpenStall || isStall)
            && (nm.Contains("bstownhouse", StringComparison.Ordinal)
                || nm.Contains("townhouse", StringComparison.Ordinal)))
            return true;
        // No veto matched, so the substitute stands.
        return false;
    }
}
