using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using Godot;
using Peldelix.Core;

namespace Peldelix.AndroidRuntime;

/// <summary>
/// What the OS recorded about the last exits of this app's process, from ActivityManager's own history.
/// Android reports whether an app process was killed and how, which the in-process handlers could not catch,
/// so the record is read once per launch and written to the logs folder.
/// </summary>
public static class AndroidLastExit
{
    /// <summary>The whole record, newest first.</summary>
    public const string FileName = "last-exit.txt";

    /// <summary>The previous record, kept when a new one is written.</summary>
    public const string PreviousFileName = "last-exit.prev.txt";

    /// <summary>The trace Android kept for the newest exit (see <see cref="HasTrace(int)"/>).</summary>
    public const string TraceFileName = "last-exit-trace.bin";

    /// <summary>The trace kept when its record is overwritten.</summary>
    public const string PreviousTraceFileName = "last-exit-trace.prev.bin";

    /// <summary>How many of the exits the system keeps the record reads.</summary>
    public const int Kept = 3;

    /// <summary>
    /// These are the numbers ReasonName decodes. HasTrace, StatusText and Crashed test against
    /// them.
    /// </summary>
    public const int ReasonExitSelf = 1;
    public const int ReasonSignaled = 2;
    public const int ReasonCrash = 4;
    public const int ReasonCrashNative = 5;
    public const int ReasonAnr = 6;

    private const string KeyPrefix = "key: ";

    /// <summary>
    /// Whether an exit of this cause comes with a trace worth saving - ANR and native death, which never
    /// logged their own cause.
    /// </summary>
    public static bool HasTrace(int reason) => reason is ReasonCrashNative or ReasonAnr;

    /// <summary>
    /// This is 0 until the first RecordOnce call and 1 after it. It stays set even when that call
    /// fails, so a process never reads the record twice.
    /// </summary>
    private static int _read;

    /// <summary>Whether the last exit was a crash (JVM or native) or an ANR rather than a quit or an OS kill.</summary>
    public static bool Crashed { get; private set; }

    /// <summary>The last exit Android reported, as the record stores it.</summary>
    public sealed record Exit(int Reason, int Status, int Importance, long PssKb, long RssKb, long TimestampMs,
        string Description, int Pid, string ProcessName, string Detail);

    /// <summary>
    /// Numbers not listed print as REASON_n, so an unknown cause still shows.
    /// </summary>
    public static string ReasonName(int reason) => reason switch
    {
        0 => "UNKNOWN",
        1 => "EXIT_SELF",
        2 => "SIGNALED",
        3 => "LOW_MEMORY",
        4 => "CRASH",
        5 => "CRASH_NATIVE",
        6 => "ANR",
        7 => "INITIALIZATION_FAILURE",
        8 => "PERMISSION_CHANGE",
        9 => "EXCESSIVE_RESOURCE_USAGE",
        10 => "USER_REQUESTED",
        11 => "USER_STOPPED",
        12 => "DEPENDENCY_DIED",
        13 => "OTHER",
        14 => "FREEZER",
        15 => "PACKAGE_STATE_CHANGE",
        16 => "PACKAGE_UPDATED",
        _ => "REASON_" + reason.ToString(CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// Several values share one name, and any value not listed prints as the bare number.
    /// </summary>
    public static string ImportanceName(int importance) => importance switch
    {
        100 => "FOREGROUND",
        125 => "FOREGROUND_SERVICE",
        130 or 230 => "PERCEPTIBLE",
        150 or 325 => "TOP_SLEEPING",
        170 or 350 => "CANT_SAVE_STATE",
        200 => "VISIBLE",
        300 => "SERVICE",
        400 => "CACHED",
        500 => "EMPTY",
        1000 => "GONE",
        _ => importance.ToString(CultureInfo.InvariantCulture)
    };

    /// <summary>What the system's "status" means: signal number when signaled, exit code when it exited.</summary>
    public static string StatusText(int reason, int status) => reason switch
    {
        ReasonSignaled or ReasonCrashNative => "signal " + status.ToString(CultureInfo.InvariantCulture),
        ReasonExitSelf => "exit " + status.ToString(CultureInfo.InvariantCulture),
        _ => "status " + status.ToString(CultureInfo.InvariantCulture)
    };

    /// <summary>Identifies one recorded exit, so a later launch can tell a new exit from one already written.</summary>
    public static string Key(Exit exit) => exit.Pid.ToString(CultureInfo.InvariantCulture) +
        "@" + exit.TimestampMs.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// The result is always UTC with a literal Z. For example, 0 gives 1970-01-01 00:00:00Z.
    /// </summary>
    public static string FormatTime(long timestampMs) => DateTimeOffset.FromUnixTimeMilliseconds(timestampMs)
        .UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    /// <summary>The one-line form for the console.</summary>
    public static string Summary(Exit exit)
    {
        // Sizes arrive in kB and are floored to whole MB, so 1536 kB prints as 1 MB.
        var text = new StringBuilder("[android] last exit: ").Append(ReasonName(exit.Reason))
            .Append(" (").Append(StatusText(exit.Reason, exit.Status)).Append(") at ")
            .Append(FormatTime(exit.TimestampMs)).Append(", ").Append(exit.ProcessName)
            .Append(" pid ").Append(exit.Pid).Append(", ").Append(ImportanceName(exit.Importance))
            .Append(", pss ").Append(exit.PssKb / 1024).Append(" MB, rss ").Append(exit.RssKb / 1024).Append(" MB");

        if (exit.Description.Length > 0) text.Append(": ").Append(exit.Description);

        return text.ToString();
    }

    /// <summary>The full record - newest first, Android's own wording beside the decoded causes.</summary>
    public static string Format(IReadOnlyList<Exit> exits, string traceNote)
    {
        var text = new StringBuilder();

        // This text has no key line, so Rotate never takes it for a recorded exit.
        if (exits.Count == 0) return "No exit recorded by Android.\n";

        // The key must be exactly the file's first line, because Rotate compares that line alone.
        text.Append(KeyPrefix).Append(Key(exits[0])).Append('\n');

        for (var i = 0; i < exits.Count; i++)
        {
            var info = exits[i];

            text.Append('\n').Append('[').Append(i).Append("] ").Append(i == 0 ? "newest" : "earlier").Append('\n')
                .Append("reason: ").Append(ReasonName(info.Reason)).Append(" (").Append(info.Reason).Append(")\n")
                .Append("status: ").Append(StatusText(info.Reason, info.Status)).Append('\n')
                .Append("importance: ").Append(ImportanceName(info.Importance)).Append(" (").Append(info.Importance).Append(")\n")
                .Append("pss: ").Append(info.PssKb).Append(" kB\n")
                .Append("rss: ").Append(info.RssKb).Append(" kB\n")
                .Append("time: ").Append(FormatTime(info.TimestampMs)).Append(" (").Append(info.TimestampMs).Append(")\n")
                .Append("process: ").Append(info.ProcessName).Append(" pid ").Append(info.Pid).Append('\n')
                .Append("description: ").Append(info.Description).Append('\n')
                .Append("android: ").Append(info.Detail).Append('\n');
        }

        if (traceNote.Length > 0) text.Append('\n').Append("trace: ").Append(traceNote).Append('\n');

        return text.ToString();
    }

    /// <summary>
    /// Makes room for one launch's record: moves the current record and trace to their previous names.
    /// Returns false when the current file already names this exit, so a relaunch keeps the same record.
    /// </summary>
    public static bool Rotate(string logs, string key)
    {
        var file = Path.Combine(logs, FileName);

        if (File.Exists(file))
        {
            using (var reader = new StreamReader(file))
            {
                // When the newest exit is the same one, nothing is moved, so the record and its
                // trace both stay as written.
                if (reader.ReadLine() == KeyPrefix + key) return false;
            }

            // The move overwrites, so only one earlier generation survives.
            File.Move(file, Path.Combine(logs, PreviousFileName), true);
        }

        var traceFile = Path.Combine(logs, TraceFileName);

        // A leftover previous trace is deleted when there is no current one. That way the previous
        // trace always belongs to the previous record, never to an older one.
        if (File.Exists(traceFile))
            File.Move(traceFile, Path.Combine(logs, PreviousTraceFileName), true);
        else if (File.Exists(Path.Combine(logs, PreviousTraceFileName)))
            File.Delete(Path.Combine(logs, PreviousTraceFileName));

        return true;
    }

    /// <summary>
    /// Reads the OS exit record once per process on Android and writes it to the logs folder. The key written
    /// beside it lets a relaunch that finds the same record leave the file as it was.
    /// </summary>
    public static void RecordOnce()
    {
        // Only the first caller proceeds.
        if (Interlocked.Exchange(ref _read, 1) != 0) return;

        try
        {
            if (!Engine_Platform.IsAndroid || OS.GetName() != "Android") return;

            Record(Path.Combine(OS.GetUserDataDir(), "logs"));
        }
        catch (Exception error)
        {
            // Leaving no record is the answer when it cannot be written: boot must not trade a console
            // convenience for a failed launch.
            GD.PushWarning("[android] last exit not read: " + error.Message);
        }
    }

    private static void Record(string logs)
    {
        // Each throw from here on ends up as the warning in RecordOnce, and no record is written.
        if (!Engine.HasSingleton("AndroidRuntime"))
            throw new InvalidOperationException("no AndroidRuntime plugin");

        var runtime = Engine.GetSingleton("AndroidRuntime").Call("getActivity").AsGodotObject();

        if (runtime == null) throw new InvalidOperationException("no activity");

        var package = Text(Java(runtime, "getPackageName"));
        // pid 0 asks for every process of this package, and Kept caps the count. The list is taken
        // as newest first, so index 0 is the exit that keys the record.
        var manager = Java(Java(runtime, "getSystemService", "activity").AsGodotObject()
                ?? throw new InvalidOperationException("no ActivityManager"),
            "getHistoricalProcessExitReasons", package, 0, Kept).AsGodotObject()
            ?? throw new InvalidOperationException("no exit list");

        // Min guards against a list longer than the one asked for.
        var count = Math.Min(Kept, Java(manager, "size").AsInt32());
        var exits = new List<Exit>(count);
        var infos = new List<GodotObject>(count);

        for (var i = 0; i < count; i++)
        {
            var info = Java(manager, "get", i).AsGodotObject();

            // A null entry is skipped in both lists together, so infos[i] always pairs with
            // exits[i].
            if (info == null) continue;

            infos.Add(info);
            exits.Add(new Exit(Java(info, "getReason").AsInt32(),
                Java(info, "getStatus").AsInt32(),
                Java(info, "getImportance").AsInt32(),
                Java(info, "getPss").AsInt64(),
                Java(info, "getRss").AsInt64(),
                Java(info, "getTimestamp").AsInt64(),
                Text(Java(info, "getDescription")),
                Java(info, "getPid").AsInt32(),
                Text(Java(info, "getProcessName")),
                Text(Java(info, "toString"))));
        }

        // This is set before the rotate check, so a relaunch that finds the same crash still
        // reports Crashed.
        Crashed = exits.Count > 0 && exits[0].Reason is ReasonCrash or ReasonCrashNative or ReasonAnr;
        Directory.CreateDirectory(logs);

        if (exits.Count == 0)
        {
            GD.Print("[android] last exit: none recorded by Android");
            return;
        }

        if (!Rotate(logs, Key(exits[0])))
        {
            GD.Print(Summary(exits[0]) + " (recorded before)");
            return;
        }

        var traceNote = "";

        // A failed save becomes the note instead of aborting, and the record is still written.
        if (HasTrace(exits[0].Reason))
        {
            try
            {
                // Rotate has already moved any older trace aside, so this path holds only this
                // exit's trace. When nothing was saved, DescribeCrash finds no file instead of the
                // previous crash's trace.
                traceNote = SaveTrace(infos[0], Path.Combine(logs, TraceFileName));
            }
            catch (Exception error)
            {
                traceNote = "not saved: " + error.Message;
            }
        }

        // A native crash's saved trace is decoded and appended to the record.
        var crash = exits[0].Reason == ReasonCrashNative ? DescribeCrash(Path.Combine(logs, TraceFileName)) : "";

        // The record is written last so it can carry both the trace note and the decoded crash.
        File.WriteAllText(Path.Combine(logs, FileName), Format(exits, traceNote) + (crash.Length > 0 ? "\ncrash:\n" + crash : ""));

        GD.Print(Summary(exits[0]) + (traceNote.Length > 0 ? " [trace " + traceNote + "]" : ""));

        if (crash.Length > 0) GD.Print("[android] last crash:\n" + crash);
    }

    /// <summary>
    /// The decoded tombstone beside the exit record (<see cref="AndroidTombstone.Format"/>) - empty when there
    /// is nothing readable to say, leaving the record to the console summary alone.
    /// </summary>
    public static string DescribeCrash(string tracePath)
    {
        // Only file errors give an empty result; any other exception, including one from decoding,
        // reaches the caller.
        try
        {
            if (!File.Exists(tracePath)) return "";

            var report = AndroidTombstone.Decode(File.ReadAllBytes(tracePath));

            return report != null ? AndroidTombstone.Format(report, 48) : "";
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return "";
        }
    }

    // Android's own copy (android.os.FileUtils.copy) moves the trace stream into the file on the Java side.
    private static string SaveTrace(GodotObject info, string path)
    {
        var source = Java(info, "getTraceInputStream").AsGodotObject();

        // Android may keep no trace even for an ANR or a native exit. That case is reported in the
        // note, not thrown.
        if (source == null) return "none kept by Android";

        GodotObject destination = null;

        try
        {
            destination = Java(JavaClassWrapper.Wrap("java.io.FileOutputStream"), "FileOutputStream", path).AsGodotObject()
                ?? throw new IOException("cannot open " + path);

            var copied = Java(JavaClassWrapper.Wrap("android.os.FileUtils"), "copy", source, destination).AsInt64();

            return $"{TraceFileName}, {copied} bytes";
        }
        finally
        {
            // Both streams close even when the copy throws. destination is null only when it never
            // opened.
            if (destination != null) Java(destination, "close");

            Java(source, "close");
        }
    }

    /// <summary>
    /// Every Java call checks for a pending Java exception and rethrows it as an IOException naming
    /// the method. Callers therefore catch Java failures the same way as file errors.
    /// </summary>
    private static Variant Java(GodotObject target, string method, params Variant[] arguments)
    {
        var value = target.Call(method, arguments);
        var thrown = JavaClassWrapper.GetException();

        if (thrown != null) throw new IOException(method + ": " + Text(thrown.Call("toString")));

        return value;
    }

    /// <summary>
    /// Nil becomes an empty string, so the Length checks on Description never see null.
    /// </summary>
    private static string Text(Variant value) => value.VariantType == Variant.Type.Nil ? "" : value.AsString();
}
