using System.Linq;
using Peldelix.Launcher.Core;
using Xunit;

namespace Peldelix.Tests;

public class LauncherCoreNamesTests
{
    // The settings panel finds a row's place by its cvar name: the split-screen layout sits beside
    // the split-screen switch, not among the network tuning rows.
    [Fact]
    public void SplitScreenOrientationSitsBesideTheSplitScreenSwitch()
    {
        var orientation = RuntimeCVarsGodot.Definitions.Single(definition => definition.Name == "coop_split_screen_orientation");

        var place = DesktopSettingMetadata.Classify(orientation);

        Assert.Equal(("Co-op & Online Multiplayer", SettingTier.Essential), (place.Section, place.Tier));
    }
}
