using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Core;
using Peldelix.Lighting;
using Environment = System.Environment;

namespace Peldelix.AndroidRuntime;

/// The choice for giving lamps and torches their soft shadows where they meet the ground.
/// Baking them up front takes hours and about 2.5 GB; building them as each area is entered costs
/// stutter each time; Off leaves the lights without them.
public static class AndroidBakedShadows
{
    /// <summary>
    /// Stored values are "true", "while_playing" and "false", so a plain boolean setting still
    /// reads as Before playing or Off.
    /// </summary>
    public const string Key = "android_baked_shadows";

    public const string BeforePlayingValue = "true";
    public const string WhilePlayingValue = "while_playing";
    public const string OffValue = "false";

    /// <summary>
    /// Pairs of stored value and label, as "value|label", separated by commas.
    /// </summary>
    public const string Options = $"{BeforePlayingValue}|Before playing,{WhilePlayingValue}|While playing,{OffValue}|Off";

    /// What baking the whole game is known to need.
    public const long StorageNeeded = 2_500_000_000;

    /// How many texels of a wall's strip the phone traces in one frame.
    public const int PhoneAoStripTexels = 16_384;

    /// The most lights a phone turns into whole-level shadow batches.
    public const long PhoneShadowBatchLights = 2;

    /// How many texels one column range of the phone's trace covers.
    public const int PhoneAoTraceTexels = 4_096;

    /// <summary>
    /// A config without the key counts as Off.
    /// </summary>
    public static Mode Chosen(IReadOnlyDictionary<string, string> values)
        => values.TryGetValue(Key, out var raw) ? Parse(raw) : Mode.Off;

    public static Mode Parse(string? raw)
    {
        // Null reads as empty, and surrounding whitespace and quotes are dropped. "1" also means
        // Before playing, and anything unrecognised is Off.
        var trimmed = (raw ?? string.Empty).Trim().Trim('"');
        if (trimmed.Equals(BeforePlayingValue, StringComparison.OrdinalIgnoreCase) || trimmed == "1")
            return Mode.BeforePlaying;
        if (trimmed.Equals(WhilePlayingValue, StringComparison.OrdinalIgnoreCase))
            return Mode.WhilePlaying;
        return Mode.Off;
    }

    /// What the choice means, shown when it is selected.
    public static string Note(Mode mode) => mode switch
    {
        Mode.BeforePlaying => "Play bakes every area before the game starts. It can take hours the first time and needs about 2.5 GB of space. You can cancel and carry on next time.",
        Mode.WhilePlaying => "Each area bakes the first time you enter it, with up to a minute of stutter. The soft shadow where objects meet the ground is left out.",
        _ => "No baked shadows from lamps and torches: no baking and no space used.",
    };

    public static bool BakesBeforePlaying(IReadOnlyDictionary<string, string> values)
        => Chosen(values) == Mode.BeforePlaying;

    /// Whether level lighting should pass over baked maps: on the phone, when the choice is Off.
    public static bool LevelsIgnoreBakes
        => Engine_Platform.IsAndroid && Chosen(Engine_PeldelixConfig.Read(out _)) == Mode.Off;

    /// Whether finishing an area should put the files it baked for the one before it away.
    public static bool KeepsOneBake => Engine_Platform.IsAndroid;

    /// Drop the bake triangles an area left behind and collect, on the phone.
    public static void AfterArea()
    {
        if (!Engine_Platform.IsAndroid)
            return;
        // Clear the triangles first so the collection right after can reclaim them.
        Engine_LevelShadowMaps.ClearBakeTriangles();
        GC.Collect();
    }

    /// Whether the in-game AO bake runs: not on the phone.
    public static bool InGameBakesAo => !Engine_Platform.IsAndroid;

    /// Whether the in-game AO bake shares the local rendering device: not on the phone.
    public static bool SharesLocalBakeDevice => !Engine_Platform.IsAndroid;

    /// Give back what the in-game AO bake leaves behind on the phone, compacting the
    /// large object heap as well.
    public static void AfterInGameBake()
    {
        if (!Engine_Platform.IsAndroid)
            return;
        Stage("in-game bake done");
        // CompactOnce resets after the next blocking full collection, so it is set again before
        // each collect. Aggressive mode must be blocking and compacting, or the call throws.
        System.Runtime.GCSettings.LargeObjectHeapCompactionMode
            = System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
        GC.Collect(2, GCCollectionMode.Aggressive, blocking: true, compacting: true);
        Stage("memory returned");
    }

    /// How many rows of the wall's strip are traceable in one frame.
    public static int AoStripRows(int width, int desktopRows)
        => Engine_Platform.IsAndroid
            ? Math.Clamp(PhoneAoStripTexels / Math.Max(1, width), 1, desktopRows)
            : desktopRows;

    /// How wide the column range is: on the phone a whole number of eight-column groups.
    public static int AoTraceColumns(int width, int rows)
        => Engine_Platform.IsAndroid ? PhoneAoTraceColumns(width, rows) : width;

    /// The lightmap's whole trace, taken one column range at a time with the
    /// filter after it. Comes back false when the device was lost in between.
    public static bool TraceAoInPieces(RenderingDevice rd, Rid tracePipeline, Rid traceSet, byte[] tracePush, int columns, int width, int traceGroupsY, Rid filterPipeline, Rid filterSet, byte[] filterPush, int filterGroupsX, int filterGroupsY)
    {
        // The last column range may be narrower than the others.
        for (var start = 0; start < width; start += columns)
        {
            // Checked before every piece so a lost device stops the loop without dispatching
            // again.
            if (Engine_RdHealth.IsDeviceLost)
                return false;
            // Rounds up to whole groups of eight columns. With columns 4096 and width 5000, the
            // first piece takes 512 groups and the second, 904 columns wide, takes 113.
            var pieceGroupsX = (Math.Min(columns, width - start) + 7) / 8;
            // Cloned so the caller's push buffer stays unchanged. Bytes 60 to 63 carry this
            // piece's start column.
            var piece = (byte[])tracePush.Clone();
            BitConverter.TryWriteBytes(piece.AsSpan(60), start);
            var traceList = rd.ComputeListBegin();
            rd.ComputeListBindComputePipeline(traceList, tracePipeline);
            rd.ComputeListBindUniformSet(traceList, traceSet, 0);
            rd.ComputeListSetPushConstant(traceList, piece, (uint)piece.Length);
            rd.ComputeListDispatch(traceList, (uint)pieceGroupsX, (uint)traceGroupsY, 1);
            rd.ComputeListEnd();
            // Submit and Sync on every piece, so each range finishes on the GPU before the next
            // begins.
            rd.Submit();
            rd.Sync();
        }
        if (Engine_RdHealth.IsDeviceLost)
            return false;
        // The filter reads the whole trace, so it is dispatched only after every piece has synced.
        var filterList = rd.ComputeListBegin();
        rd.ComputeListBindComputePipeline(filterList, filterPipeline);
        rd.ComputeListBindUniformSet(filterList, filterSet, 0);
        rd.ComputeListSetPushConstant(filterList, filterPush, (uint)filterPush.Length);
        rd.ComputeListDispatch(filterList, (uint)filterGroupsX, (uint)filterGroupsY, 1);
        rd.ComputeListEnd();
        rd.Submit();
        // True means the filter was submitted. It is not waited on here.
        return true;
    }

    /// The widest column range the phone traces in one pass, a multiple of eight
    /// between eight and the width.
    public static int PhoneAoTraceColumns(int width, int rows)
        => Math.Clamp(PhoneAoTraceTexels / Math.Max(1, rows) / 8 * 8,
            8, Math.Max(8, width));

    /// The most lights a phone turns into whole-level shadow batches (see
    /// Engine_LevelShadowMaps.Build).
    public static long ShadowBatchLights(long desktopLights)
        => Engine_Platform.IsAndroid ? Math.Min(desktopLights, 2) : desktopLights;

    /// Compacts the heap between bake steps on the phone. It blocks while it runs.
    public static void BetweenSteps()
    {
        if (!Engine_Platform.IsAndroid)
            return;
        // The flag must be set before each collect for the same reason as in AfterInGameBake.
        // Forced mode compacts without the aggressive decommit.
        System.Runtime.GCSettings.LargeObjectHeapCompactionMode = System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
        GC.Collect(2, GCCollectionMode.Forced, blocking: true, compacting: true);
    }

    /// Where the bake's memory goes, device logs only.
    public static void Stage(string step, long count = -1)
    {
        if (!Engine_Platform.IsAndroid)
            return;
        var gc = GC.GetGCMemoryInfo();
        // Shifting right by 20 gives whole megabytes: 3,221,225,472 bytes logs as 3072 MB.
        long heapMb = gc.HeapSizeBytes >> 20, committedMb = gc.TotalCommittedBytes >> 20;
        long processMb = Environment.WorkingSet >> 20;
        // The count is only shown when it is not negative, so the default of -1 leaves it out.
        GD.Print($"[bake-memory] {step}{(count >= 0 ? $" ({count:N0})" : "")}: managed heap {heapMb} MB, committed {committedMb} MB, process {processMb} MB");
    }

    /// <summary>
    /// Bakes only for the Fable2 title instance, when baking is wanted and not yet settled.
    /// </summary>
    public static bool ShouldBake(bool wanted, Engine_Title title, bool settled) => wanted && !settled && ReferenceEquals(title, Engine_Title.Fable2);

    /// <summary>
    /// Shows "Checking" while the total is unknown, or while nothing has been built and every area
    /// done so far was already up to date.
    /// </summary>
    public static string Line(Engine_LevelShadowPrebuild.Progress progress) =>
        progress.Total == 0 || (progress.Built == 0 && progress.Done == progress.UpToDate)
            ? "Checking baked lamp shadows..."
            : $"Baking lamp shadows: {progress.Done:N0} of {progress.Total:N0} areas. " +
              "This can take a long time. You can cancel from the File menu and carry on next time.";

    public static string Stopped(Engine_LevelShadowPrebuild.Progress progress) =>
        $"Baking stopped at {progress.Done:N0} of {progress.Total:N0} areas. " +
        "Press Play to start without the rest, or reopen the launcher to carry on baking.";

    public enum Mode
    {
        /// <summary>
        /// Off is zero, so default(Mode) is Off.
        /// </summary>
        Off = 0,
        WhilePlaying = 1,
        BeforePlaying = 2,
    }
}
