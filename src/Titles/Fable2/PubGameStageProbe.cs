using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Godot;
using Peldelix.Bnk;
using Peldelix.Core;
using Peldelix.Titles.Fable2.PubGames;

namespace Peldelix.Titles.Fable2;

/// <summary>
/// Builds the replaced SWF's stage and reads back what is on it.
///
/// <para>
/// The build is handed to <see cref="SwfSceneUi.Load"/> as one call:
/// </para>
///
/// <code>
/// godot --headless --path Main -d -s res://src/Titles/Fable2/tools/PubGameStageProbe.cs
/// </code>
///
/// <para>
/// It is headless: no window and no scene loaded. It mounts the .bnk, builds each
/// game's stage, reports it and exits with 0 (all pass) or 1.
/// </para>
///
/// <para>
/// What it checks:
/// </para>
/// <list type="bullet">
/// <item><description>
/// The stage builds, has a size and a frame rate, and its tree has more than
/// the root in it.
/// </description></item>
/// <item><description>
/// Every clip the game is expected to draw is on the stage.
/// </description></item>
/// <item><description>
/// The clips the game attaches at run time are listed, along with any of them
/// the stage already holds.
/// </description></item>
/// </list>
/// </summary>
public partial class PubGameStageProbe : SceneTree
{
    /// <summary>
    /// For every game, the clips that should be on the stage once it is built,
    /// and the clips the game attaches only at run time.
    /// </summary>
    private static readonly Dictionary<string, (string[] Authored, string[] Attached)> Addressed = new()
    {
        ["Keystone"] = (
            new[]
            {
                "betStats", "fade", "hilights", "notice", "numbersAbove", "overs",
                "player0chips1", "player0chips2", "playerNames", "safeArea",
                "spaceStats", "stones", "tableText", "ticks", "tourneyStats",
            },
            new[] { "arrows", "chips", "shadows", "tutorialHilights" }),
        ["Magedice"] = (
            new[]
            {
                "betStats", "board", "bonusMultiplier", "callbackText", "debugMenu",
                "debugText", "freeSpins", "player0name", "playerChips", "Stack0A",
                "Stack0B", "Stack0C", "tourneyStats", "winAmount",
            },
            new[] { "fadeAll", "Shadow0A", "Shadow0B", "Shadow0C" }),
        ["Wizardstower"] = (
            new[]
            {
                "AButtonText", "BButtonText", "BetInfo", "BlackMask", "Candle",
                "foregroundclip", "Land", "Launch", "LSbutton", "LSButtonText",
                "LTbutton", "Name0", "OfferAnimating", "OfferInfo", "RTbutton",
                "SafeArea", "Status0", "Status1", "Ybutton", "YButtonText",
            },
            new[] { "HandsClip", "Markers", "TextAnimation", "TotalBoxes" }),
    };

    /// <summary>The number of checks that have run.</summary>
    private int _checks;

    /// <summary>The number of checks that have failed.</summary>
    private int _failures;

    /// <inheritdoc/>
    public override void _Initialize()
    {
        // Picks the game data whose pub games root resolves to a non-empty path; an empty result
        // means no candidate held them.
        var data = Engine_GameData.ResolveWhere(candidate =>
            PubGamesCatalog.ResolveRoot(candidate).Length > 0);

        // No check has run yet, so Finish would see zero failures and exit 0; quitting with 1 here
        // keeps a missing install a failure.
        if (data.Length == 0)
        {
            GD.Print("[stage] PUB GAMES NOT FOUND — nothing to build.");
            Quit(1);
            return;
        }

        var root = PubGamesCatalog.ResolveRoot(data);
        GD.Print("[stage] pub games at " + root);

        // Mounting and loader setup happen once, before the loop, so every game's build runs
        // against the same mounted root.
        BnkFileSystem.Mount(root);
        Engine_SwfAssets.EnsureLoaders();

        // One game's failure never stops the next; every game in the dictionary is built and
        // reported.
        foreach (var (game, (authored, attached)) in Addressed)
        {
            Stage(game, authored, attached);
        }

        Finish();
    }

    /// <summary>
    /// Builds one game's stage and reports what its replaced swf put on it.
    /// </summary>
    ///
    /// <param name="game">The game directory name.</param>
    ///
    /// <param name="authored">
    /// The clips that should be on the stage once it is built.
    /// </param>
    ///
    /// <param name="attached">
    /// The clips that are on it only once the game has built and attached them.
    /// </param>
    private void Stage(string game, string[] authored, string[] attached)
    {
        GD.Print("\n" + game);

        var watch = Stopwatch.StartNew();
        SwfSceneUi? ui;
        // A throwing load is recorded as a failed check and returns, so the remaining games still
        // build and report.
        try { ui = SwfSceneUi.Load(game); }
        catch (Exception error)
        {
            Check($"{game}: the stage built", false, error.Message);
            return;
        }
        // The time covers Load alone; reading Elapsed here keeps the checks below out of it.
        double milliseconds = watch.Elapsed.TotalMilliseconds;

        if (ui == null)
        {
            Check($"{game}: the stage built", false, "SwfSceneUi.Load returned null");
            return;
        }
        Check($"{game}: the stage built", true, $"{milliseconds:0} ms, {ui.ScenePath}");

        // Both edges must exceed 1, so a 0x0 or a 1-wide stage fails.
        Check($"{game}: it has a stage size", ui.StageSize.X > 1 && ui.StageSize.Y > 1,
            $"{ui.StageSize.X:0}x{ui.StageSize.Y:0} at {ui.FrameRate:0.##} fps");

        // Count includes the root, so 1 means an empty tree and the check needs at least one
        // child.
        int drawn = Count(ui.Node);
        Check($"{game}: it has a tree", drawn > 1, $"{drawn} node(s)");

        var missing = new List<string>();
        foreach (string clip in authored)
        {
            if (ui.Root.GetChild(clip) == null)
            {
                missing.Add(clip);
            }
        }
        Check($"{game}: every authored clip is on the stage", missing.Count == 0,
            missing.Count == 0
                ? $"all {authored.Length}"
                : "absent: " + string.Join(" ", missing));

        // Attached clips found on the stage are only printed, never counted as failures.
        var present = new List<string>();
        foreach (string clip in attached)
        {
            if (ui.Root.GetChild(clip) != null)
            {
                present.Add(clip);
            }
        }
        GD.Print($"         {attached.Length} clip(s) the game attaches at run time"
            + (present.Count == 0 ? " — none on the stage, as expected"
                : " — but the stage already holds: " + string.Join(" ", present)));

        // QueueFree defers the free to the tree's next deletion pass rather than freeing now.
        ui.Node.QueueFree();
    }

    /// <summary>Counts every node under <paramref name="node"/>, itself included.</summary>
    private static int Count(Node node)
    {
        int total = 1;
        foreach (Node child in node.GetChildren())
        {
            total += Count(child);
        }
        return total;
    }

    /// <summary>
    /// Records one check, and reports it.
    /// </summary>
    ///
    /// <param name="what">What was checked.</param>
    ///
    /// <param name="ok">Whether it held.</param>
    ///
    /// <param name="detail">Anything worth printing beside the verdict.</param>
    private void Check(string what, bool ok, string detail)
    {
        _checks++;
        if (!ok) { _failures++; }

        // An empty detail prints no brackets: "  [ok  ] x" rather than "  [ok  ] x  []".
        string suffix = detail.Length == 0 ? string.Empty : "  [" + detail + "]";
        GD.Print($"  [{(ok ? "ok  " : "FAIL")}] {what}{suffix}");
    }

    /// <summary>
    /// Reports the verdict, and quits with a status that says how it went.
    /// </summary>
    private void Finish()
    {
        GD.Print(_failures == 0
            ? $"\n[stage] PUB GAME STAGES OK — {_checks} check(s)"
            : $"\n[stage] PUB GAME STAGES FAILED — {_failures} of {_checks} check(s)");
        // A single failed check is enough to make the exit status 1.
        Quit(_failures == 0 ? 0 : 1);
    }
}
