using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Environment = System.Environment;

namespace Peldelix.Core
{
    /// <summary>
    /// In-application RenderDoc control. When the process was launched with ENABLE_VULKAN_RENDERDOC_CAPTURE=1,
    /// <see cref="Install"/> loads RenderDoc's in-app API (renderdoc.dll on Windows, librenderdoc.so on
    /// Linux), binds RENDERDOC_GetAPI at API version 1.6.0 and exposes the capture calls: trigger, capture
    /// list and capturing state. Capture options are fixed: no callstacks, no API validation, debug output muted.
    /// <see cref="Arm"/> runs in the launcher before the game process starts: it finds a RenderDoc install and
    /// puts the arm variables into the game's environment, registering the Vulkan layer manifest on Linux.
    /// </summary>
    public static class Engine_RenderDoc
    {
        /// <summary>The environment variable the Vulkan layer reads; the launcher arms from it.</summary>
        public const string EnableVariable = "ENABLE_VULKAN_RENDERDOC_CAPTURE";
        /// <summary>Set by the launcher to the installed RenderDoc's library path.</summary>
        public const string LibraryVariable = "PELDELIX_RENDERDOC_LIB";
        /// <summary>The loaded library's version, for the launcher log; empty when not armed.</summary>
        public static string Version { get; private set; } = string.Empty;
        /// <summary>Where captures are written (the capture-file path template's directory); empty when not armed.</summary>
        public static string CaptureDirectory { get; private set; } = string.Empty;
        /// <summary>Root of the RenderDoc install the launcher pointed at; empty when not known.</summary>
        public static string InstallRoot { get; private set; } = string.Empty;
        /// <summary>True once the in-app API is loaded: trigger/numCaptures/getCapture/capturing are then usable.</summary>
        public static bool Armed => _trigger != null;

        /// <summary>
        /// Each delegate mirrors the signature of one API slot; Bind wraps the slot's pointer with
        /// no type check, so a delegate must match its slot exactly.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int GetApiDelegate(int version, out nint api);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void GetApiVersionDelegate(out int major, out int minor, out int patch);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int SetCaptureOptionU32Delegate(int option, uint value);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void SetCaptureFilePathTemplateDelegate([MarshalAs(UnmanagedType.LPStr)] string template);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate uint GetNumCapturesDelegate();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate uint GetCaptureDelegate(uint index, nint filename, nint pathLength, nint timestamp);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void TriggerCaptureDelegate();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate uint IsFrameCapturingDelegate();

        // RENDERDOC_API_1_6_0 (renderdoc_app.h): a struct of function pointers, the entry for slot n at
        // n * pointer size. Only the slots named here are read.
        private const int ApiVersion160 = 10600;
        private const int SlotGetApiVersion = 0, SlotSetCaptureOptionU32 = 1, SlotSetCaptureFilePathTemplate = 11,
            SlotGetNumCaptures = 13, SlotGetCapture = 14, SlotTriggerCapture = 15, SlotIsFrameCapturing = 20;
        private const int OptionApiValidation = 2, OptionCaptureCallstacks = 3, OptionDebugOutputMute = 11;
        /// <summary>
        /// These stay null until Install reaches its final binds; every public call checks for null
        /// and reports "not armed" instead of calling through.
        /// </summary>
        private static TriggerCaptureDelegate _trigger;
        private static IsFrameCapturingDelegate _isCapturing;
        private static GetNumCapturesDelegate _numCaptures;
        private static GetCaptureDelegate _getCapture;

        [StructLayout(LayoutKind.Auto)]
        private struct RenderDocApi { public nint api; }

        /// <summary>
        /// Load the injected RenderDoc library (if any) and bind RENDERDOC_GetAPI. Returns true only when the
        /// in-app API is live; <paramref name="note"/> says what was found and what was not, so the
        /// launcher log explains the result either way.
        /// </summary>
        public static bool Install(string captureDirectory, out string note)
        {
            note = string.Empty;
            // Only the exact value "1" arms; unset, empty or any other value returns false with an
            // empty note.
            if (Environment.GetEnvironmentVariable(EnableVariable) != "1")
            {
                return false; // launched without capture support — nothing to arm, nothing to report
            }
            // Prefer the library already mapped into the process under its usual name; otherwise load the
            // one the launcher pointed at.
            RenderDocApi api = default;
            string fromLauncher = Environment.GetEnvironmentVariable(LibraryVariable);
            IntPtr lib = IntPtr.Zero;
            // A bare-name load succeeds when the library is already mapped, so the in-process copy
            // wins over the launcher's path; TryLoad leaves lib at zero on failure.
            NativeLibrary.TryLoad(OperatingSystem.IsWindows() ? "renderdoc.dll" : "librenderdoc.so", out lib);
            if (!string.IsNullOrEmpty(fromLauncher))
            {
                if (lib == IntPtr.Zero)
                {
                    NativeLibrary.TryLoad(fromLauncher, out lib);
                }
                // The install root is taken as two directories above the library (the library's own
                // directory on Windows).
                string libDir = Path.GetDirectoryName(fromLauncher);
                // InstallRoot is recorded even when the launcher's library could not be loaded.
                InstallRoot = libDir == null ? string.Empty
                    : OperatingSystem.IsWindows() ? libDir : Path.GetDirectoryName(libDir) ?? string.Empty;
            }
            if (lib == IntPtr.Zero)
            {
                note = "armed by the launcher, but the RenderDoc library is not in the process — "
                    + "the Vulkan layer did not attach (is the manifest registered and the library path right?)";
                return false;
            }
            if (!NativeLibrary.TryGetExport(lib, "RENDERDOC_GetAPI", out var export))
            {
                note = "the loaded RenderDoc library has no RENDERDOC_GetAPI";
                return false;
            }
            var getApi = Marshal.GetDelegateForFunctionPointer<GetApiDelegate>(export);
            // GetAPI returns 1 on success; a zero table pointer is refused as well, since every
            // Bind reads through it.
            if (getApi(ApiVersion160, out api.api) != 1 || api.api == IntPtr.Zero)
            {
                note = "RENDERDOC_GetAPI refused API version 1.6.0";
                return false;
            }
            Bind<GetApiVersionDelegate>(SlotGetApiVersion, ref api).Invoke(out var major, out var minor, out var patch);
            Version = $"{major}.{minor}.{patch}";

            // The directory is created before the template is set, so the first capture has
            // somewhere to land; an exception here propagates out of Install.
            Directory.CreateDirectory(captureDirectory);
            CaptureDirectory = captureDirectory;
            // Capture files are written under captureDirectory with the prefix "peldelix".
            Bind<SetCaptureFilePathTemplateDelegate>(SlotSetCaptureFilePathTemplate, ref api).Invoke(Path.Combine(captureDirectory, "peldelix"));
            // Options are set before the trigger is bound, so no capture can be requested with
            // default options.
            var setOption = Bind<SetCaptureOptionU32Delegate>(SlotSetCaptureOptionU32, ref api);
            setOption(OptionCaptureCallstacks, 0);
            setOption(OptionApiValidation, 0);
            setOption(OptionDebugOutputMute, 1);
            _trigger = Bind<TriggerCaptureDelegate>(SlotTriggerCapture, ref api);
            _isCapturing = Bind<IsFrameCapturingDelegate>(SlotIsFrameCapturing, ref api);
            _numCaptures = Bind<GetNumCapturesDelegate>(SlotGetNumCaptures, ref api);
            _getCapture = Bind<GetCaptureDelegate>(SlotGetCapture, ref api);
            note = $"armed — RenderDoc {Version}, captures land in {captureDirectory} "
                + "(F12, or the debug channel's `capture` op)";
            return true;
        }

        /// <summary>Capture the next frame; false when not armed.</summary>
        public static bool TriggerCapture()
        {
            if (_trigger == null)
            {
                return false;
            }
            _trigger();
            return true;
        }

        /// <summary>Whether RenderDoc is capturing a frame right now; false when not armed.</summary>
        public static bool IsCapturing => _isCapturing != null && _isCapturing() != 0;

        /// <summary>This process's captures, oldest first: (full path, unix timestamp).</summary>
        public static List<(string Path, ulong Timestamp)> Captures()
        {
            var result = new List<(string, ulong)>();
            if (_numCaptures == null || _getCapture == null)
            {
                return result;
            }
            var count = _numCaptures();
            // One length buffer and one timestamp buffer are reused for every index. Each capture
            // is fetched twice: first with a zero filename to learn the path length, then into a
            // buffer of that size.
            var lenBuf = Marshal.AllocHGlobal(sizeof(int));
            var timeBuf = Marshal.AllocHGlobal(sizeof(ulong));
            try
            {
                for (uint i = 0; i < count; i++)
                {
                    // An index that GetCapture rejects is skipped, so the result can hold fewer
                    // entries than count.
                    if (_getCapture(i, nint.Zero, lenBuf, timeBuf) == 0)
                    {
                        continue;
                    }
                    // One byte over the reported length leaves room for the terminator that
                    // PtrToStringAnsi stops at.
                    var buf = Marshal.AllocHGlobal(Marshal.ReadInt32(lenBuf) + 1);
                    try
                    {
                        if (_getCapture(i, buf, lenBuf, timeBuf) != 0)
                        {
                            var path = Marshal.PtrToStringAnsi(buf);
                            // Empty paths are dropped rather than reported as captures.
                            if (!string.IsNullOrEmpty(path))
                            {
                                result.Add((path, (ulong)Marshal.ReadInt64(timeBuf)));
                            }
                        }
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(buf);
                    }
                }
            }
            finally
            {
                Marshal.FreeHGlobal(lenBuf);
                Marshal.FreeHGlobal(timeBuf);
            }
            return result;
        }

        /// <summary>
        /// Resolve and arm RenderDoc per the launcher config before the game process is started. When
        /// armed, sets ENABLE_VULKAN_RENDERDOC_CAPTURE=1 and PELDELIX_RENDERDOC_LIB in <paramref name="environment"/>
        /// (the game process's explicit env). Returns true when armed; <paramref name="note"/> names the
        /// RenderDoc install used or why none was found, for the launcher log.
        /// </summary>
        public static bool Arm(IReadOnlyDictionary<string, string> config, IDictionary<string, string> environment,
            out string note)
        {
            note = string.Empty;
            // Arming is off unless the config sets renderdoc; the environment is then left
            // untouched and the note stays empty.
            if (!Engine_PeldelixConfig.Bool(config, "renderdoc", false))
            {
                return false;
            }
            var configured = Engine_PeldelixConfig.String(config, "renderdoc_path", string.Empty);
            // Without a configured path, a copy already registered system-wide as a Vulkan layer is used as-is.
            var registered = configured.Length == 0 ? RegisteredInstall() : null;
            if (registered != null)
            {
                // The existing registration is relied on, so no manifest is written on this path.
                environment[EnableVariable] = "1";
                environment[LibraryVariable] = LibraryOf(registered);
                note = "RenderDoc armed from " + registered + " (already registered system-wide)";
                return true;
            }
            var root = FindInstall(configured);
            if (root == null)
            {
                note = "renderdoc = true but no RenderDoc install was found: set renderdoc_path to the "
                    + "unpacked renderdoc_1.x directory (https://renderdoc.org/builds), or put renderdoccmd "
                    + "on PATH, or unpack one under ~/.local/share/peldelix/renderdoc/";
                return false;
            }
            var library = LibraryOf(root);
            // On Linux the Vulkan layer is found through an implicit-layer manifest; register one that
            // points at this install.
            if (OperatingSystem.IsLinux())
            {
                // A failed registration aborts arming: the environment gets no variables and the
                // game starts without capture.
                var manifest = RegisterLayer(root, library, out var registerNote);
                if (manifest == null)
                {
                    note = registerNote;
                    return false;
                }
                note = $"RenderDoc armed from {root} (layer manifest {manifest})";
            }
            else
            {
                note = "RenderDoc armed from " + root;
            }
            // The variables are set only after every check has passed, so a false return never
            // leaves the game half-armed.
            environment[EnableVariable] = "1";
            environment[LibraryVariable] = library;
            return true;
        }

        private static string? RegisteredInstall()
        {
            if (!OperatingSystem.IsLinux())
            {
                return null;
            }
            var dirs = new List<string>();
            var configDirs = Environment.GetEnvironmentVariable("XDG_CONFIG_DIRS");
            // An unset or empty XDG_CONFIG_DIRS falls back to /etc/xdg, and empty entries from
            // stray colons are skipped. /etc/vulkan/implicit_layer.d is searched last.
            foreach (var d in (configDirs != null && configDirs.Length > 0 ? configDirs : "/etc/xdg")
                .Split(':'))
            {
                if (d.Length > 0)
                {
                    dirs.Add(Path.Combine(d, "vulkan", "implicit_layer.d"));
                }
            }
            dirs.Add("/etc/vulkan/implicit_layer.d");
            foreach (var dir in dirs)
            {
                var manifest = Path.Combine(dir, "renderdoc_capture.json");
                if (!File.Exists(manifest))
                {
                    continue;
                }
                try
                {
                    // library_path is read with a pattern, not a JSON parser; a manifest without a
                    // matching quoted value is skipped.
                    var m = Regex.Match(File.ReadAllText(manifest), @"""library_path""\s*:\s*""([^""]*)""");
                    if (!m.Success)
                    {
                        continue;
                    }
                    var lib = m.Groups[1].Value;
                    // Relative or missing library paths are skipped, because only an absolute path
                    // to an existing file can be walked up to an install root.
                    if (!Path.IsPathRooted(lib) || !File.Exists(lib))
                    {
                        continue;
                    }
                    var libDir = Path.GetDirectoryName(lib); // .../<install>/lib
                    var root = libDir == null ? null : Path.GetDirectoryName(libDir);
                    // The root counts only if LibraryOf also finds the library there, which means
                    // the lib/ layout. The first matching manifest wins.
                    if (root != null && File.Exists(LibraryOf(root)))
                    {
                        return root;
                    }
                }
                catch (Exception)
                {
                    // an unreadable manifest is just not a registration
                }
            }
            return null;
        }

        /// <summary>
        /// Windows keeps the library at the install root; Linux keeps it under lib/.
        /// </summary>
        private static string LibraryOf(string root) => OperatingSystem.IsWindows()
            ? Path.Combine(root, "renderdoc.dll")
            : Path.Combine(root, "lib", "librenderdoc.so");

        /// <summary>
        /// The installed RenderDoc root to use: the configured path if it holds the library, else an
        /// extracted install under the user's data directory (highest directory name first), else the
        /// PATH directory that holds renderdoccmd (its parent outside Windows).
        /// </summary>
        private static string? FindInstall(string configured)
        {
            var candidates = new List<string>();
            // The configured path is tried first but is used only if the library is found there;
            // otherwise the search falls through to the other sources.
            if (configured.Length > 0)
            {
                candidates.Add(Expand(configured));
            }
            var share = Path.Combine(DataHome(), "peldelix", "renderdoc");
            if (Directory.Exists(share))
            {
                var unpacked = new List<string>(Directory.GetDirectories(share));
                // An ordinal sort followed by a reverse puts the highest-sorting directory name
                // first, independent of culture.
                unpacked.Sort(string.CompareOrdinal);
                unpacked.Reverse(); // newest release name first
                candidates.AddRange(unpacked);
            }
            var path = Environment.GetEnvironmentVariable("PATH");
            if (path != null)
            {
                var tool = OperatingSystem.IsWindows() ? "renderdoccmd.exe" : "renderdoccmd";
                foreach (var dir in path.Split(Path.PathSeparator))
                {
                    if (dir.Length > 0 && File.Exists(Path.Combine(dir, tool)))
                    {
                        // GetFullPath resolves a relative PATH entry before its parent is taken,
                        // so a bin directory yields the directory above it; on Windows the tool's
                        // own directory is the root.
                        candidates.Add(OperatingSystem.IsWindows()
                            ? Path.GetFullPath(dir)
                            : Path.GetDirectoryName(Path.GetFullPath(dir)) ?? dir);
                    }
                }
            }
            foreach (var root in candidates)
            {
                if (File.Exists(LibraryOf(root)))
                {
                    return root;
                }
            }
            return null;
        }

        /// <summary>
        /// Only a leading "~/" is expanded; "~" alone or "~name" stays literal.
        /// </summary>
        private static string Expand(string path) => path.StartsWith("~/", StringComparison.Ordinal)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), path.Substring(2))
            : path;

        private static string DataHome()
        {
            var home = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            // An unset or empty XDG_DATA_HOME falls back to ~/.local/share under the user profile.
            return home != null && home.Length > 0
                ? home
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
        }

        /// <summary>
        /// Write the implicit-layer manifest into the user vulkan data dir, pointing at the installed
        /// library: the install's own manifest is copied with library_path rewritten to the absolute
        /// library path. The file is only rewritten when its content differs.
        /// </summary>
        private static string? RegisterLayer(string root, string library, out string note)
        {
            note = string.Empty;
            var template = Path.Combine(root, "etc", "vulkan", "implicit_layer.d", "renderdoc_capture.json");
            if (!File.Exists(template))
            {
                note = "the RenderDoc install at " + root + " has no etc/vulkan/implicit_layer.d/renderdoc_capture.json";
                return null;
            }
            // Backslashes are escaped before quotes, so the backslashes added for quotes are not
            // doubled. Every library_path entry in the template is rewritten.
            var absolute = Regex.Replace(File.ReadAllText(template),
                @"""library_path""\s*:\s*""[^""]*""",
                "\"library_path\": \"" + library.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"");
            var dir = Path.Combine(DataHome(), "vulkan", "implicit_layer.d");
            var manifest = Path.Combine(dir, "renderdoc_capture.json");
            try
            {
                Directory.CreateDirectory(dir);
                // Comparing first avoids rewriting an unchanged manifest on every launch.
                if (!File.Exists(manifest) || File.ReadAllText(manifest) != absolute)
                {
                    File.WriteAllText(manifest, absolute);
                }
            }
            catch (Exception e)
            {
                // Any IO failure becomes a note and a null return, which Arm treats as not armed.
                note = "could not register the RenderDoc layer at " + manifest + ": " + e.Message;
                return null;
            }
            return manifest;
        }

        /// <summary>
        /// Slot n is the pointer at byte n * IntPtr.Size; for example, SlotTriggerCapture (15) in a
        /// 64-bit process is read at offset 120.
        /// </summary>
        private static T Bind<T>(int index, ref RenderDocApi api) where T : Delegate =>
            Marshal.GetDelegateForFunctionPointer<T>(Marshal.ReadIntPtr(api.api, index * IntPtr.Size));
    }
}
