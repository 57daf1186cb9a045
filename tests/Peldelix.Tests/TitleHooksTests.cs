using Peldelix.Level;
using Peldelix.Titles.Fable2;
using Xunit;

namespace Peldelix.Tests;

/// <summary>The title hooks the engine consults, on the engine-free logic behind them.</summary>
public sealed class TitleHooksTests
{
    [Fact]
    public void A_placed_record_without_a_model_finds_its_curated_model_by_its_entity_key()
    {
        // The prop build asks CuratedModelForKey with the key of the record's entity name: a
        // runtime serial falls back to its base, a listed serial keeps its own model.
        Assert.Equal(@"Art\Environment\Shared assets\Props\dotXSI\ESA_Workbench\ESA_Workbench.mdl",
            Engine_GdbModelHashlist.LookupEntityKey(Engine_PropModelIndex.EntityKey("ObjectStatic_Workbench_12")));
        Assert.Equal(@"Art\Environment\Regions\Bowerstone\Buildings\dotXSI\BS_Market_MarketStall_Open_V2\BS_Market_MarketStall_Open_V2.mdl",
            Engine_GdbModelHashlist.LookupEntityKey(Engine_PropModelIndex.EntityKey("NewObjectBuilding_BS_OpenStall_V4")));
        Assert.Null(Engine_GdbModelHashlist.LookupEntityKey(Engine_PropModelIndex.EntityKey("ObjectStatic_Unlisted_3")));
    }
}
