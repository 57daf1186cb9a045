using Godot;
using Environment = System.Environment;
using Peldelix.Core;
using Xunit;

namespace Peldelix.Tests;

/// <summary>
/// Core: the layout EnsureLayout lays down under PELDELIX_APP_ROOT, the
/// active title's choice by key, and the arrival fit drawing on its samples' line and resting on a held one.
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
    public void ArrivalFit_draws_on_the_line_of_the_arrivals_a_tenth_behind_and_rests_on_a_held_sample()
    {
        // Samples one metre, two scalar units and 0.1 rad apart arrive every 100 ms; frames every 20 ms.
        static Quaternion Turned(double angle) => new Quaternion(Vector3.Up, (float)angle);
        var fit = Engine_ArrivalFit.Rent(Vector3.Zero, Turned(0), 0f, Vector3.Zero, Turned(0), 0f);
        try
        {
            const ulong start = 1_000_000;
            ulong now = start;
            for (int step = 1; step <= 8; step++)
            {
                fit.Observe(new Vector3(step, 0, 0), Turned(0.1 * step), 2f * step, replay: false);
                for (int frame = 0; frame < 5; frame++, now += 20_000)
                {
                    fit.Advance(now, out Vector3 position, out Quaternion rotation, out float scalar);
                    if (step < 5) continue;
                    // Once the seed has left the last few, the drawn value is on the samples' line
                    // (x = 1 arrived at start) a tenth of a second before the frame.
                    double tenths = (now - start) / 100_000.0;
                    Assert.Equal(tenths, position.X, 3);
                    Assert.Equal(2.0 * tenths, scalar, 3);
                    Assert.True(rotation.AngleTo(Turned(0.1 * tenths)) < 1e-3f);
                    Assert.False(fit.Resting);
                }
            }

            // The source holds still at 8: its replays arrive, the drawn value arrives on 8 and rests.
            long stops = Engine_ArrivalFit.Stops;
            var held = new Vector3(8, 0, 0);
            for (int step = 0; step < 10 && !fit.Resting; step++)
            {
                fit.Observe(held, Turned(0.8), 16f, replay: true);
                for (int frame = 0; frame < 5 && !fit.Resting; frame++, now += 20_000)
                    fit.Advance(now, out _, out _, out _);
            }
            Assert.True(fit.Resting);
            fit.Advance(now, out Vector3 rested, out Quaternion restedRotation, out float restedScalar);
            Assert.Equal(held, rested);
            Assert.Equal(16f, restedScalar);
            Assert.True(restedRotation.AngleTo(Turned(0.8)) < 1e-3f);
            Assert.True(Engine_ArrivalFit.Stops > stops);
        }
        finally
        {
            Engine_ArrivalFit.Return(fit);
        }
    }

    private sealed class Tagged
    {
        [System.Text.Json.Serialization.JsonPropertyName("hp")] public int Health { get; set; } = 3;
        [System.Text.Json.Serialization.JsonIgnore] public Tagged? Back { get; set; }
    }

    [Fact]
    public void SerializeGraph_honours_the_name_and_ignore_attributes()
    {
        var tagged = new Tagged();
        tagged.Back = tagged;
        Assert.Equal("{\"hp\":3}", Engine_Json.SerializeGraph(tagged, typeof(Tagged)));
    }
}

/// <summary>
/// The tests that point PELDELIX_APP_ROOT at a folder of their own: the variable and the resolved
/// root are the whole process's, so these tests run alone.
/// </summary>
[CollectionDefinition(nameof(Engine_AppRoot), DisableParallelization = true)]
public sealed class AppRootCollection;
