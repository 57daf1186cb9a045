/*
 * Runs code generation in-process. Generate checks the library's ABI number, then calls codegen
 * with a manifest path and a progress callback. The callback turns events into log or status text
 * and is where pausing and stopping take effect. The native return code and a UTF-8 error buffer
 * become a GameCodeBuild.Result whose last flag marks a user stop.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Peldelix.Core;

namespace Peldelix.Launcher.Recompile;

/// <summary>
/// Generates a game's runtime code by calling the native code generator library directly.
/// The library reports progress through a callback, so the log stays alive while a binary is lifted.
/// </summary>
internal static class Recompiler {
    private const string Library = "peldelix_recompiler";
    /// <summary>
    /// This must equal the value peldelix_recompiler_v1_abi_version returns, or Generate refuses to
    /// run the library.
    /// </summary>
    private const int AbiVersion = 1;

    // ProgressEvent.Kind, as the SDK defines it.
    private const int EventBinary = 1;
    private const int EventModuleStarted = 2;
    private const int EventPhase = 3;
    private const int EventModuleFinished = 4;
    private const int EventProjectPhase = 5;
    private const int EventProjectPhaseFinished = 6;
    private const int EventLog = 7;

    // peldelix_result
    private const int ResultOk = 0;
    private const int ResultStopped = 2;

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern int peldelix_recompiler_v1_abi_version();

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr peldelix_recompiler_v1_sdk_version();

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern int peldelix_recompiler_v1_codegen(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string manifestPath,
        ProgressFn progress,
        IntPtr user,
        byte[] error,
        UIntPtr errorCapacity);

    // The delegate must outlive the call, otherwise the GC can collect it while native code is
    // still holding its address.
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int ProgressFn(IntPtr user, int eventKind, IntPtr detail, int index, int total);

    /// <summary>
    /// Runs once before the first member is used, so it precedes every native call in this class.
    /// </summary>
    static Recompiler() => Engine_NativeLibraries.Install();

    public static string SdkVersion() {
        // If the call fails or the version cannot be read, an empty string is returned instead of
        // an exception.
        try { return Marshal.PtrToStringUTF8(peldelix_recompiler_v1_sdk_version()) ?? string.Empty; } catch (Exception) { return string.Empty; }
    }

    public static GameCodeBuild.Result Generate(string manifestPath, BuildControl control, Action<string> status, Action<string> log) {
        int abi;
        try { abi = peldelix_recompiler_v1_abi_version(); }
        catch (DllNotFoundException ex) {
            return new GameCodeBuild.Result(false,
                $"The code generator library ({Engine_NativeLibraries.FileNameFor(Library)}) could not be loaded from {GameCodeBuild.BinDirectory}: {ex.Message}", false);
        } catch (EntryPointNotFoundException) {
            // A library without the version export counts as ABI 0, which the check below rejects.
            abi = 0;
        }
        if (abi != AbiVersion) return new GameCodeBuild.Result(false,
            $"The code generator library in {GameCodeBuild.BinDirectory} is a different version from this launcher (ABI {abi}, expected {AbiVersion}). Copy the whole extracted folder, not just part of it.", false);

        string module = string.Empty;
        ProgressFn progress = (_, eventKind, detailPointer, index, total) => {
            // Blocking here holds the native generator inside its callback, so a pause freezes
            // generation until it is resumed. Returning 1 on stop passes the request back to the
            // library.
            control.WaitWhilePaused();
            if (control.IsStopping) return 1;
            string detail = detailPointer != IntPtr.Zero ? Marshal.PtrToStringUTF8(detailPointer) ?? string.Empty : string.Empty;
            switch (eventKind) {
                case EventBinary: log($"binary: {detail}"); break;
                case EventModuleStarted:
                    // The name is remembered for the finished event, which carries elapsed
                    // milliseconds in index but no name. index is zero-based, so index 0 with
                    // total 3 logs "module 1/3".
                    module = detail;
                    log($"module {index + 1}/{total}: {detail}");
                    break;
                case EventPhase: status(detail); break;
                case EventModuleFinished: log($"{module} finished in {index} ms"); break;
                // Project-wide phases belong to no module, so the remembered name is cleared.
                case EventProjectPhase: module = string.Empty; status(detail); break;
                case EventProjectPhaseFinished: break;
                case EventLog: log(detail); break;
            }
            return ResultOk;
        };

        byte[] errorBuffer = new byte[4096];
        int result;
        try {
            result = peldelix_recompiler_v1_codegen(manifestPath, progress, IntPtr.Zero, errorBuffer, (UIntPtr)errorBuffer.Length);
        } catch (Exception ex) {
            return new GameCodeBuild.Result(false, ex.Message, false);
        } finally {
            // Keeps the delegate reachable until the native call has returned, whether it
            // succeeded or threw.
            GC.KeepAlive(progress);
        }
        if (result == ResultOk) return new GameCodeBuild.Result(true, string.Empty, false);
        if (result == ResultStopped) return new GameCodeBuild.Result(false, "stopped", true);
        // The message ends at the first zero byte, so bytes "bad\0..." give length 3 and the text
        // "bad". With no zero byte the whole buffer is decoded, and an empty message is replaced
        // by a generic one.
        int length = Array.IndexOf(errorBuffer, (byte)0);
        string message = Encoding.UTF8.GetString(errorBuffer, 0, length < 0 ? errorBuffer.Length : length);
        return new GameCodeBuild.Result(false, message.Length > 0 ? message : "the generator failed without a message", false);
    }

}
