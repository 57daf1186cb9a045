using Godot;
using Environment = System.Environment;
using Peldelix.Core;
using Xunit;

namespace Peldelix.Tests;

/// <summary>
/// Core: the program's folders from PELDELIX_APP_ROOT, the layout EnsureLayout lays down, the
/// active title's choice by key, and the arrival fit coming to rest on a held sample.
/// </summary>
[Collection(nameof(Engine_AppRoot))]
public sealed class CoreTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("peldelix-core-").FullName;
    private readonly string? _previousRoot = Environment.GetEnvironmentVariable(Engine_AppRoot.EnvironmentVariable);

    public CoreTests()
    {
        Environment.SetEnvironmentVariable(Engine_AppRoot.EnvironmentVariable, _root + Path.DirectorySeparatorChar);
        Engine_AppRoot.Invalidate();
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(Engine_AppRoot.EnvironmentVariable, _previousRoot);
        Engine_AppRoot.Invalidate();
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public void AppRoot_takes_every_folder_from_PELDELIX_APP_ROOT()
    {
        Assert.True(Engine_AppRoot.IsTestHost);
        // The trailing separator the variable carried is dropped.
        Assert.Equal(_root, Engine_AppRoot.Path);
        Assert.Equal(Path.Combine(_root, "assets"), Engine_AppRoot.AssetsDirectory);
        Assert.Equal(Path.Combine(_root, "assets", "bin"), Engine_AppRoot.BinDirectory);
        Assert.Equal(Path.Combine(_root, "assets", "saves"), Engine_AppRoot.SavesDirectory);
        // With no profile yet, the saves go to the default profile's folder.
        Assert.Equal(Path.Combine(_root, "assets", "saves", "Player"), Engine_AppRoot.SaveDirectory);
        Assert.Equal(Path.Combine(_root, "logs"), Engine_AppRoot.LogsDirectory);
        Assert.Equal(Path.Combine(_root, "cache"), Engine_AppRoot.CacheDirectory);
        Assert.Equal(Path.Combine(_root, "bundled_mods"), Engine_AppRoot.BundledModsDirectory);
        Assert.Equal(Path.Combine(_root, Engine_Title.Active.ConfigFileName), Engine_AppRoot.ConfigPath);
        // Each title's runtime and data sit in its own folder below them.
        Assert.Equal(Path.Combine(_root, "assets", "bin", "Fable3"), Engine_Title.Fable3.BinDirectory);
        Assert.Equal(Path.Combine(_root, "refiii.toml"), Engine_Title.Fable3.ConfigPath);
    }

    [Fact]
    public void AppRoot_follows_a_new_root_only_after_Invalidate()
    {
        Assert.Equal(_root, Engine_AppRoot.Path);
        string other = Path.Combine(_root, "elsewhere");
        Environment.SetEnvironmentVariable(Engine_AppRoot.EnvironmentVariable, other);
        Assert.Equal(_root, Engine_AppRoot.Path);
        Engine_AppRoot.Invalidate();
        Assert.Equal(other, Engine_AppRoot.Path);
    }

    [Fact]
    public void EnsureLayout_lays_down_the_folders_and_moves_loose_title_items()
    {
        // A layout from before the title folders: Fable 2's game data loose under assets.
        string loose = Path.Combine(_root, "assets", "game");
        Directory.CreateDirectory(loose);
        File.WriteAllText(Path.Combine(loose, "default.xex"), "x");

        Engine_AppRoot.EnsureLayout();

        Assert.True(Directory.Exists(Engine_AppRoot.BinDirectory));
        Assert.True(Directory.Exists(Engine_AppRoot.LogsDirectory));
        Assert.True(Directory.Exists(Engine_AppRoot.CacheDirectory));
        Assert.False(Directory.Exists(loose));
        Assert.True(File.Exists(Path.Combine(_root, "assets", "Fable2", "game", "default.xex")));
    }

    [Fact]
    public void Title_is_chosen_by_its_key_alone()
    {
        // PELDELIX_TITLE carries the key; case is ignored, the folder or name is not a key.
        Assert.Same(Engine_Title.Fable3, Engine_Title.Find("REFIII"));
        Assert.Same(Engine_Title.Fable2, Engine_Title.Find("peldelix"));
        Assert.Null(Engine_Title.Find("Fable3"));
        Assert.Null(Engine_Title.Find(null));
        // With no PELDELIX_TITLE in this process the active title is Fable 2.
        Assert.Null(Environment.GetEnvironmentVariable(Engine_Title.EnvironmentVariable));
        Assert.Same(Engine_Title.Fable2, Engine_Title.Active);
    }

    [Fact]
    public void ArrivalFit_arrives_on_a_held_sample_without_overshoot_and_rests()
    {
        var fit = Engine_ArrivalFit.Rent(new Vector3(10, 0, 0), Quaternion.Identity, 5f,
            Vector3.Zero, Quaternion.Identity, 0f);
        try
        {
            fit.Observe(new Vector3(10, 0, 0), Quaternion.Identity, 5f, replay: true);
            long stops = Engine_ArrivalFit.Stops;
            ulong now = 1_000_000;
            float lastX = 0f;
            for (int frame = 0; frame < 240 && !fit.Resting; frame++, now += 16_667)
            {
                fit.Advance(now, out Vector3 position, out _, out float scalar);
                Assert.True(position.X >= lastX && position.X <= 10f);
                Assert.True(scalar <= 5f);
                lastX = position.X;
            }
            Assert.True(fit.Resting);
            fit.Advance(now, out Vector3 rested, out _, out float restedScalar);
            Assert.Equal(new Vector3(10, 0, 0), rested);
            Assert.Equal(5f, restedScalar);
            Assert.True(Engine_ArrivalFit.Stops > stops);

            // A sample that moves on wakes the fit again.
            fit.Observe(new Vector3(12, 0, 0), Quaternion.Identity, 5f, replay: false);
            Assert.False(fit.Resting);
        }
        finally
        {
            Engine_ArrivalFit.Return(fit);
        }
    }
}

/// <summary>
/// The tests that point PELDELIX_APP_ROOT at a folder of their own: the variable and the resolved
/// root are the whole process's, so these tests run alone.
/// </summary>
[CollectionDefinition(nameof(Engine_AppRoot), DisableParallelization = true)]
public sealed class AppRootCollection;
