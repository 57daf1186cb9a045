using System;
using System.Collections.Generic;
using System.IO;
using Godot;
using Peldelix.Core;
using Peldelix.Host;

namespace Peldelix.Game
{
    /// <summary>
    /// The Tracy profiler on a device (a child process or Android), turned on by the <c>tracy</c> config switch, with
    /// <c>tracy_advanced</c> for a finer partition. Traced allocations and locks are handed to the profiler, and an
    /// unhandled exception saves the live capture under <see cref="CapturesDirectory"/>.
    /// </summary>
    public static class GameTracy
    {
        /// <summary>True once the client is attached and recording. False on every other platform, and when the library is missing.</summary>
        public static bool Enabled { get; private set; }

        /// <summary>Whether <c>tracy_advanced</c> is on: a finer, heavier partition than the default one.</summary>
        public static bool Advanced { get; private set; }

        /// <summary>
        /// Set only when `tracy` is on for a device but startup failed. It is never cleared.
        /// </summary>
        public static bool Unavailable { get; private set; }

        /// <summary>Where captures are saved: captures under the user data directory.</summary>
        public static string CapturesDirectory => ProjectSettings.GlobalizePath("user://captures");

        public static void Start(IReadOnlyDictionary<string, string> config)
        {
            // Every other platform returns here, so Enabled stays false.
            bool device = GameChildProcess.IsChild || Engine_Platform.IsAndroid;
            // The Enabled check makes a second call after a successful start do nothing. A failed
            // start leaves Enabled false, so a later call tries again.
            if (Enabled || !device || !Engine_PeldelixConfig.Bool(config, "tracy", false)) return;

            Enabled = HostBridge.TraceStartup();
            // Advanced can only be true while the profiler is recording.
            Advanced = Enabled && Engine_PeldelixConfig.Bool(config, "tracy_advanced", false);
            if (!Enabled)
            {
                Unavailable = true;
                GD.PrintErr("[tracy] `tracy` is on but the profiler did not start: its library is missing");
                return;
            }

            // The directory exists before the host is pointed at it and before any crash capture
            // is saved.
            Directory.CreateDirectory(CapturesDirectory);
            HostTracy.SetCrashDirectory(CapturesDirectory);
            // Registered once, because a successful start blocks every later call.
            AppDomain.CurrentDomain.UnhandledException += (_, _) => SaveCrashCapture();
            // Traced memory and locks go to the profiler only after a successful start.
            Engine_TracedMemory.Sink = new MemorySink();
            Engine_TracedLock.Hooks = new LockHooks();
        }

        /// <summary>
        /// Named by local time to the second, so two captures with one prefix in the same second
        /// get the same path.
        /// </summary>
        public static string NewCapturePath(string prefix) =>
            Path.Combine(CapturesDirectory, $"{prefix}-{DateTime.Now:yyyyMMdd-HHmmss}.tracy");

        /// <summary>
        /// A crash stops a live capture and saves it, so the run still leaves one on disk.
        /// </summary>
        static void SaveCrashCapture()
        {
            // Only a live capture is saved; with no live capture the crash leaves nothing new.
            if (HostTracy.GetStatus().Capture != HostTracy.CaptureState.Live) return;
            // The capture is stopped before it is saved.
            HostTracy.Stop();
            string path = NewCapturePath("crash");
            GD.PrintErr(HostTracy.Save(path)
                ? "[tracy] the live capture was saved for the crash: " + path
                : "[tracy] the live capture could not be saved for the crash");
        }

        sealed class MemorySink : Engine_TracedMemory.ISink
        {
            public void Alloc(string pool, ulong id, ulong size) => HostTracy.Alloc(pool, id, size);
            public void Free(string pool, ulong id) => HostTracy.Free(pool, id);
        }

        sealed class LockHooks : Engine_TracedLock.IHooks
        {
            public ulong Announce(string name) => HostTracy.LockAnnounce(name);
            public bool Before(ulong lockHandle) => HostTracy.LockBefore(lockHandle);
            public void After(ulong lockHandle) => HostTracy.LockAfter(lockHandle);
            public void AfterUnlock(ulong lockHandle) => HostTracy.LockAfterUnlock(lockHandle);
        }
    }
}
