using Peldelix.Core;
using Peldelix.Game;
using Peldelix.Launcher.Core;
using Xunit;

namespace Peldelix.Tests;

// The game process's renderer settings.
[Collection(nameof(LauncherCoreBuildTests))]
public class LauncherRendererSettingsTests
{
    private static readonly IReadOnlyDictionary<string, string> NoEnvironment = new Dictionary<string, string>();

    private static string TempDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "peldelix-launcher-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    // The game process is started with the renderer settings the title's config asks for: classic
    // lighting turns the depth prepass off, and a forced lighting model beats the config.
    [Fact]
    public void RendererSettingsFollowTheTitlesConfig()
    {
        string path = Path.Combine(TempDir(), Engine_Title.Fable2.ConfigFileName);
        File.WriteAllText(path, "[GPU]\nlighting_model = \"classic\"\n");
        var config = RuntimeConfig.ReadValues(path);

        string classic = GameChildProcess.BuildRendererSettingsContent(config, envOverrides: NoEnvironment);
        Assert.StartsWith("[rendering]\n", classic);
        Assert.Contains("rendering_device/d3d12/max_resource_descriptors="
            + GameChildProcess.MaxD3D12ResourceDescriptors + "\n", classic);
        Assert.Contains("driver/depth_prepass/enable=false\n", classic);

        string forced = GameChildProcess.BuildRendererSettingsContent(config, "modern", NoEnvironment);
        Assert.DoesNotContain("depth_prepass", forced);
    }

    // The descriptor overrides: a per-frame count is capped at the ceiling, a value under the
    // minimum or not a number falls back, and a shadow quality outside 0..5 is left out.
    [Fact]
    public void RendererOverridesAreBounded()
    {
        var low = GameChildProcess.BuildRendererSettingsContent(new Dictionary<string, string>(), envOverrides:
            new Dictionary<string, string>
            {
                ["PELDELIX_D3D12_MAX_RESOURCE_DESCRIPTORS"] = "20000",
                ["PELDELIX_D3D12_MAX_RESOURCE_DESCRIPTORS_PER_FRAME"] = "50000",
                ["PELDELIX_D3D12_SOFT_SHADOW_QUALITY"] = "7",
            });
        Assert.Contains("rendering_device/d3d12/max_resource_descriptors=20000\n", low);
        Assert.Contains("rendering_device/d3d12/max_resource_descriptors_per_frame=20000\n", low);
        Assert.DoesNotContain("soft_shadow_filter_quality", low);

        var wrong = GameChildProcess.BuildRendererSettingsContent(new Dictionary<string, string>(), envOverrides:
            new Dictionary<string, string>
            {
                ["PELDELIX_D3D12_MAX_RESOURCE_DESCRIPTORS"] = "4096",
                ["PELDELIX_D3D12_MAX_RESOURCE_DESCRIPTORS_PER_FRAME"] = "many",
                ["PELDELIX_D3D12_SOFT_SHADOW_QUALITY"] = "3",
            });
        Assert.Contains("rendering_device/d3d12/max_resource_descriptors="
            + GameChildProcess.MaxD3D12ResourceDescriptors + "\n", wrong);
        Assert.Contains("rendering_device/d3d12/max_resource_descriptors_per_frame="
            + GameChildProcess.DefaultD3D12MaxResourceDescriptorsPerFrame + "\n", wrong);
        Assert.Contains("lights_and_shadows/directional_shadow/soft_shadow_filter_quality=3\n", wrong);
    }
}
