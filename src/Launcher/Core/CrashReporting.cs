using System;
using Godot;

namespace Peldelix.Launcher.Core;

// Routes crashes somewhere durable. The Godot engine and the launcher write
// user://logs/godot.log, but a hard managed fault that happens off the main
// thread can end the process without the engine getting to flush its own
// shutdown handling — and an exported build has no console to stamp it on.
//
// The rule that came out of that: push_error AND printerr together. push_error
// alone is traced only in debug templates; a bare printerr has no severity and
// doesn't reach godot.log. A crash log that can be empty on the machine where
// the crash actually happens isn't a crash log.
public static class CrashReporting
{
    private static bool _installed;

    public static void Install()
    {
        // Install can run only once; a second call would attach both handlers again and log every
        // crash twice.
        if (_installed) return;
        _installed = true;

        // UnhandledException covers background threads, so a fault there is
        // logged before it ends the process.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            // ExceptionObject need not be an Exception, so a non-Exception object is logged
            // through its own ToString. For an Exception, ToString includes the stack trace and
            // inner exceptions.
            var detail = args.ExceptionObject is Exception ex
                ? ex.ToString()
                : $"{args.ExceptionObject}";
            // IsTerminating tells whether the process is about to end right after this handler.
            var line = $"[crash] unhandled managed exception (terminating={args.IsTerminating}): {detail}";
            GD.PushError(line);
            GD.PrintErr(line); // engine severity AND stderr
        };

        // Task exceptions nobody awaited. Logged, then marked observed so they
        // don't tear the process down later.
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            var line = $"[crash] unobserved task exception: {args.Exception}";
            GD.PushError(line);
            GD.PrintErr(line);
            args.SetObserved();
        };
    }
}
