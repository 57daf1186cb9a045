using Environment = System.Environment;
using Peldelix.Core;
using Peldelix.Launcher.Core;
using Xunit;

namespace Peldelix.Tests;

/// <summary>
/// Core: the title's config as the launcher writes it and the runtime reads it back, typed by
/// the caller's fallback, and read again once an edit moves the file's write time.
/// </summary>
[Collection(nameof(Engine_AppRoot))]
public sealed class CorePeldelixConfigTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("peldelix-config-").FullName;
    private readonly string? _previousRoot = Environment.GetEnvironmentVariable(Engine_AppRoot.EnvironmentVariable);

    public CorePeldelixConfigTests()
    {
        Environment.SetEnvironmentVariable(Engine_AppRoot.EnvironmentVariable, _root);
        Engine_AppRoot.Invalidate();
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(Engine_AppRoot.EnvironmentVariable, _previousRoot);
        Engine_AppRoot.Invalidate();
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public void PeldelixConfig_reads_what_the_launcher_wrote_and_rereads_an_edit()
    {
        string path = Engine_Title.Active.ConfigPath;
        Assert.True(RuntimeConfig.WriteValues(path, new Dictionary<string, string>
        {
            ["discord_presence"] = "false",
            ["frame_cap"] = "90",
            ["note"] = "plain words",
        }, out string error), error);

        var values = Engine_PeldelixConfig.Read(out string readPath);

        Assert.Equal(path, readPath);
        Assert.False(Engine_PeldelixConfig.Bool(values, "discord_presence", true));
        Assert.Equal(90, Engine_PeldelixConfig.Int(values, "frame_cap", 60));
        Assert.Equal("plain words", Engine_PeldelixConfig.String(values, "note", "none"));
        // A key the file lacks gives the caller's fallback.
        Assert.Equal(1.5f, Engine_PeldelixConfig.Float(values, "render_scale", 1.5f));

        Assert.True(RuntimeConfig.WriteValues(path, new Dictionary<string, string> { ["frame_cap"] = "ninety" }, out error), error);
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(1));

        values = Engine_PeldelixConfig.Read(out _);

        // A value that does not parse gives the fallback; the dropped keys are gone.
        Assert.Equal(60, Engine_PeldelixConfig.Int(values, "frame_cap", 60));
        Assert.False(values.ContainsKey("note"));
        Assert.True(Engine_PeldelixConfig.Bool(values, "discord_presence", true));
    }
}
