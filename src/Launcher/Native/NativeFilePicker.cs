/*
 * Shows a native open-file or pick-folder dialog and hands the chosen path to caller callbacks.
 * OpenFile and OpenDirectory both go through OpenInternal, which takes a process-wide
 * single-flight gate so only one picker is open at a time. It reads a remembered folder from the
 * Ini "Paths" section and picks a start folder. On Windows the COM dialog runs on a background STA
 * thread, and the result is queued back to Godot's main thread. If that path throws, or on other
 * platforms, Godot's DisplayServer dialog is used instead. A successful pick writes its folder
 * back to Ini, and the gate is released as each dialog path finishes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Godot;
using Peldelix.Launcher.Core;
using Environment = System.Environment;

namespace Peldelix.Launcher.Native;

/// <summary>
/// Launcher-global native file/folder pickers. Windows uses IFileOpenDialog COM on an STA
/// thread and falls back to Godot's DisplayServer file dialog when COM is unavailable;
/// other platforms use the DisplayServer file dialog directly.
/// </summary>
public static partial class NativeFilePicker
{
    /// <summary>
    /// Ini section that holds every remembered picker folder, keyed by the caller's iniKey.
    /// </summary>
    public const string PathsIniSection = "Paths";

    /// <summary>IFileOpenDialog option bits used by Peldelix call sites (not every native IFD flag).</summary>
    public const uint WindowsOptionNoChangeDir       = 0x00000008; // FOS_NOCHANGEDIR
    public const uint WindowsOptionPickFolders       = 0x00000020; // FOS_PICKFOLDERS
    public const uint WindowsOptionForceFilesystem   = 0x00000040; // FOS_FORCEFILESYSTEM
    public const uint WindowsOptionPathMustExist     = 0x00000800; // FOS_PATHMUSTEXIST
    public const uint WindowsOptionFileMustExist     = 0x00001000; // FOS_FILEMUSTEXIST

    private const uint   ClsctxInprocServer = 0x1;
    private const uint   FosNoChangeDir     = 0x00000008;
    private const uint   FosPickFolders     = 0x00000020;
    private const uint   FosForceFilesystem = 0x00000040;
    private const uint   FosPathMustExist   = 0x00000800;
    private const uint   FosFileMustExist   = 0x00001000;
    private const uint   SigdnFilesysPath   = 0x80058000;
    private const int    HResultCancelled   = unchecked((int)0x800704C7);

    private static readonly Guid ClsidFileOpenDialog = new("DC1C5A9C-E88A-4dde-A5A1-60F82A20AEF7");
    private static readonly Guid IidIFileOpenDialog = new("d57c7288-d4ad-4768-be02-9d969532d960");
    private static readonly Guid IidIShellItem      = new("43826d1e-e718-42ee-bc55-a1e261c37bfe");

    /// <summary>
    /// Gate value is 0 while no picker is open and 1 while one is. It changes only through
    /// Interlocked in TryAcquireSingleFlight and ReleaseSingleFlight, and IsPickerActive reads it
    /// with Volatile.
    /// </summary>
    private static int _activePickerCount;

    /// <summary>
    /// Label is the text shown in the dialog's type list. Spec is a semicolon-joined wildcard list
    /// such as "*.png;*.jpg", as built by ParseGodotFilters.
    /// </summary>
    public readonly record struct NativeFileFilter(string Label, string Spec);

    /// <summary>
    /// When the dialog cannot be created or configured, ProbeWindowsDialogConfiguration returns the
    /// default value: Succeeded false, zero options and index, and a null path.
    /// </summary>
    public readonly record struct WindowsDialogDiagnostic(
        bool Succeeded,
        uint ConfiguredOptions,
        uint ConfiguredFileTypeIndex,
        string ConfiguredFolderPath);

    /// <summary>
    /// Stays true from a successful TryAcquireSingleFlight until ReleaseSingleFlight, including
    /// while the fallback dialog is open.
    /// </summary>
    public static bool IsPickerActive => Volatile.Read(ref _activePickerCount) != 0;

    /// <summary>
    /// A request made while another picker is open is dropped silently, and neither callback runs
    /// for it.
    /// </summary>
    public static void OpenFile(
        string title,
        string[] godotFilters,
        string currentPathHint,
        string iniKey,
        Action<string> onSelected,
        Action? onCanceled = null)
        => OpenInternal(title, godotFilters, currentPathHint, iniKey, directoryMode: false, onSelected, onCanceled);

    /// <summary>
    /// Folder mode never passes filters, and the hint may name the folder itself or a path inside
    /// it.
    /// </summary>
    public static void OpenDirectory(
        string title,
        string currentDirHint,
        string iniKey,
        Action<string> onSelected,
        Action? onCanceled = null)
        => OpenInternal(title, Array.Empty<string>(), currentDirHint, iniKey, directoryMode: true, onSelected, onCanceled);

    private static void OpenInternal(
        string title,
        string[] godotFilters,
        string currentPathHint,
        string iniKey,
        bool directoryMode,
        Action<string> onSelected,
        Action? onCanceled)
    {
        // The null check runs before the gate is taken, so a null callback throws without leaving
        // the gate held.
        ArgumentNullException.ThrowIfNull(onSelected);

        if (!TryAcquireSingleFlight())
            return;

        // A blank iniKey turns off both reading and later saving of a remembered folder.
        var persistedDir = !string.IsNullOrWhiteSpace(iniKey)
            ? Ini.GetString(iniKey, string.Empty, PathsIniSection)
            : string.Empty;

        if (OperatingSystem.IsWindows())
        {
            var filters = directoryMode ? Array.Empty<NativeFileFilter>() : ParseGodotFilters(godotFilters);
            // The dialog call stays blocked on this thread until the user closes it, so it runs
            // here instead of on the calling thread.
            var thread = new Thread(() =>
            {
                var outcome = WindowsDialogOutcome.Canceled;
                string? selected = null;
                var initialDir = string.Empty;
                try
                {
                    // Resolving the start folder sits inside the try, so a failure there also
                    // routes the request to the DisplayServer fallback.
                    initialDir = ResolveInitialDirectory(currentPathHint, persistedDir, directoryMode);
                    outcome = RunWindowsFileOpenDialog(title, filters, initialDir, directoryMode, out selected);
                }
                catch (Exception)
                {
                    // Any exception, not only a COM creation failure, is mapped to ComUnavailable.
                    outcome = WindowsDialogOutcome.ComUnavailable;
                }
                finally
                {
                    // On ComUnavailable the gate stays held, because the fallback dialog becomes
                    // the active picker; ShowViaDisplayServer releases it later.
                    if (outcome != WindowsDialogOutcome.ComUnavailable)
                        ReleaseSingleFlight();
                }

                // A null selection becomes "", which the check below treats as a cancel.
                var capturedSelected = selected ?? string.Empty;
                var capturedInitialDir = initialDir;
                var capturedOutcome = outcome;
                // CallDeferred queues this lambda for Godot's main thread, so the callbacks and
                // Ini writes never run on the STA thread.
                Callable.From(() =>
                {
                    if (capturedOutcome == WindowsDialogOutcome.ComUnavailable)
                    {
                        ShowViaDisplayServer(title, godotFilters, capturedInitialDir, iniKey, directoryMode, onSelected, onCanceled);
                        return;
                    }

                    // A Selected outcome with a blank path is reported as a cancel.
                    if (capturedOutcome == WindowsDialogOutcome.Selected && !string.IsNullOrWhiteSpace(capturedSelected))
                    {
                        // The folder is saved before onSelected runs, so a picker opened from
                        // inside the callback already starts there.
                        PersistRememberedDirectory(iniKey, capturedSelected, directoryMode);
                        onSelected(capturedSelected);
                    }
                    else
                    {
                        onCanceled?.Invoke();
                    }
                }).CallDeferred();
            })
            {
                // As a background thread, an open dialog does not keep the process alive on exit.
                Name = "PeldelixNativeFilePicker",
                IsBackground = true
            };
            // The apartment state must be set before Start, and the COM dialog requires a
            // single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return;
        }

        // On non-Windows platforms the start folder is resolved and the dialog shown directly on
        // the calling thread.
        var unix = ResolveInitialDirectory(currentPathHint, persistedDir, directoryMode);
        ShowViaDisplayServer(title, godotFilters, unix, iniKey, directoryMode, onSelected, onCanceled);
    }

    private static void ShowViaDisplayServer(
        string title,
        string[] godotFilters,
        string initialDir,
        string iniKey,
        bool directoryMode,
        Action<string> onSelected,
        Action? onCanceled)
    {
        var mode = directoryMode
            ? DisplayServer.FileDialogMode.OpenDir
            : DisplayServer.FileDialogMode.OpenFile;
        Error showResult;
        try
        {
            // The arguments are the title, start folder, an empty default file name, hidden files
            // off, the mode, the filters, and a callback that receives status, paths and filter
            // index.
            showResult = DisplayServer.FileDialogShow(
                title,
                initialDir,
                string.Empty,
                false,
                mode,
                directoryMode ? Array.Empty<string>() : godotFilters,
                Callable.From((bool status, string[] selectedPaths, int _) =>
                {
                    // The gate is freed before the callbacks run, so a callback can open another
                    // picker.
                    ReleaseSingleFlight();
                    // Only the first returned path is used.
                    if (status && selectedPaths.Length > 0 && !string.IsNullOrWhiteSpace(selectedPaths[0]))
                    {
                        var selected = selectedPaths[0];
                        PersistRememberedDirectory(iniKey, selected, directoryMode);
                        onSelected(selected);
                    }
                    else
                    {
                        onCanceled?.Invoke();
                    }
                }));
        }
        catch (Exception)
        {
            // A throw here leaves the gate held and no cancel reported unless handled, so the
            // catch frees the gate and reports a cancel.
            ReleaseSingleFlight();
            onCanceled?.Invoke();
            return;
        }

        // A non-Ok result is handled like the exception case.
        if (showResult != Error.Ok)
        {
            ReleaseSingleFlight();
            onCanceled?.Invoke();
        }
    }

    private static void PersistRememberedDirectory(string iniKey, string selectedPath, bool directoryMode)
    {
        if (string.IsNullOrWhiteSpace(iniKey) || string.IsNullOrWhiteSpace(selectedPath))
            return;

        // For a file, its parent folder is stored, for example "C:\Games\a.exe" gives "C:\Games".
        var dir = directoryMode ? selectedPath : SafeGetDirectoryName(selectedPath);
        // UNC folders are never stored, which matches ResolveInitialDirectory skipping UNC
        // remembered folders.
        if (string.IsNullOrWhiteSpace(dir) || IsUncPath(dir))
            return;

        Ini.SetString(iniKey, NormalizeDirectoryPath(dir), PathsIniSection);
        Ini.Save();
    }

    /// <summary>
    /// Only the caller that moves the gate from 0 to 1 gets true; concurrent callers get false.
    /// </summary>
    public static bool TryAcquireSingleFlight()
        => Interlocked.CompareExchange(ref _activePickerCount, 1, 0) == 0;

    /// <summary>
    /// The gate is reset to 0 unconditionally, so calling this when the gate is not held changes
    /// nothing.
    /// </summary>
    public static void ReleaseSingleFlight()
        => Interlocked.Exchange(ref _activePickerCount, 0);

    /// <summary>
    /// Example: "png, .jpg ; Images" gives extPart "png, .jpg", caption "Images", spec
    /// "*.png;*.jpg" and label "Images (*.png, *.jpg)".
    /// </summary>
    public static NativeFileFilter[] ParseGodotFilters(IReadOnlyList<string>? godotFilters)
    {
        if (godotFilters is null || godotFilters.Count == 0)
            return [new NativeFileFilter("All files (*.*)", "*.*")];

        var list = new List<NativeFileFilter>(godotFilters.Count);
        var specWork = new List<string>(4);
        for (var i = 0; i < godotFilters.Count; i++)
        {
            var raw = godotFilters[i];
            if (string.IsNullOrWhiteSpace(raw))
                continue;
            // Splits only at the first ';', and everything after it, trimmed, is the caption.
            var middleColon = raw.IndexOf(';');
            var extPart = middleColon >= 0 ? raw[..middleColon] : raw;
            var caption = middleColon >= 0 ? raw[(middleColon + 1)..].Trim() : string.Empty;

            specWork.Clear();
            foreach (var part in extPart.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                var trimmed = part.Trim();
                if (trimmed.Length == 0)
                    continue;
                // A lone "*" becomes "*.*", and patterns that already hold '*' or '?', such as
                // "save_*.dat", are kept as-is.
                if (trimmed == "*")
                {
                    trimmed = "*.*";
                }
                else if (!trimmed.Contains('*') && !trimmed.Contains('?'))
                {
                    // Both "txt" and ".txt" become "*.txt".
                    trimmed = trimmed.StartsWith('.')
                        ? "*" + trimmed
                        : "*." + trimmed;
                }
                specWork.Add(trimmed);
            }

            // Entries with no usable patterns are dropped.
            if (specWork.Count == 0)
                continue;

            var spec = string.Join(";", specWork);
            var displayExt = string.Join(", ", specWork);
            // A caption that already contains '*' is used verbatim so the patterns are not listed
            // twice.
            var label = caption.Length > 0
                ? (caption.Contains('*') ? caption : $"{caption} ({displayExt})")
                : displayExt;
            list.Add(new NativeFileFilter(label, spec));
        }

        // If every entry was dropped, the single all-files filter is used.
        if (list.Count == 0)
            list.Add(new NativeFileFilter("All files (*.*)", "*.*"));
        return list.ToArray();
    }

    /// <summary>
    /// Checks for a doubled leading separator after trimming: "\\server\share" or "//host/x" give
    /// true, "C:\x" gives false.
    /// </summary>
    public static bool IsUncPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;
        var span = path.AsSpan().Trim();
        return span.Length >= 2
            && ((span[0] == '\\' && span[1] == '\\') || (span[0] == '/' && span[1] == '/'));
    }

    /// <summary>
    /// Tries, in order, the hint itself, the hint's parent, the remembered folder, the profile's
    /// Downloads folder and the profile itself, and returns "" if none exists. The hint is not
    /// checked for UNC. The last two parameters replace Directory.Exists and the profile lookup
    /// when given.
    /// </summary>
    public static string ResolveInitialDirectory(
        string? currentPathHint,
        string? persistedDir,
        bool directoryMode,
        Func<string, bool>? directoryExists = null,
        string? fallbackUserProfile = null)
    {
        directoryExists ??= Directory.Exists;

        if (!string.IsNullOrWhiteSpace(currentPathHint))
        {
            // Strips surrounding quotes, as in a pasted "\"C:\Games\a.exe\"".
            var hint = currentPathHint.Trim().Trim('"');
            if (hint.Length > 0)
            {
                if (directoryExists(hint))
                    return NormalizeDirectoryPath(hint);
                if (!directoryMode)
                {
                    var parent = SafeGetDirectoryName(hint);
                    if (!string.IsNullOrWhiteSpace(parent) && directoryExists(parent))
                        return NormalizeDirectoryPath(parent);
                }
                else
                {
                    // Trailing separators are removed first, so "C:\Games\Mods\" gives the parent
                    // "C:\Games" rather than "C:\Games\Mods".
                    var parent = SafeGetDirectoryName(hint.TrimEnd('/', '\\'));
                    if (!string.IsNullOrWhiteSpace(parent) && directoryExists(parent))
                        return NormalizeDirectoryPath(parent);
                }
            }
        }

        if (!string.IsNullOrWhiteSpace(persistedDir))
        {
            var candidate = persistedDir.Trim().Trim('"');
            if (candidate.Length > 0 && !IsUncPath(candidate) && directoryExists(candidate))
                return NormalizeDirectoryPath(candidate);
        }

        var profile = fallbackUserProfile ?? SafeGetUserProfile();
        if (!string.IsNullOrWhiteSpace(profile) && !IsUncPath(profile))
        {
            var downloads = Path.Combine(profile, "Downloads");
            if (directoryExists(downloads))
                return NormalizeDirectoryPath(downloads);
            if (directoryExists(profile))
                return NormalizeDirectoryPath(profile);
        }

        // An empty result means the dialog gets no start folder.
        return string.Empty;
    }

    /// <summary>
    /// Example: " \"C:/Games/\" " gives "C:\Games", and "C:" gives "C:\".
    /// </summary>
    public static string NormalizeWindowsParsingPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return string.Empty;
        var trimmed = path.Trim().Trim('"').Replace('/', '\\');
        // The length limit of 3 keeps the backslash of a drive root such as "C:\".
        while (trimmed.Length > 3 && trimmed.EndsWith('\\'))
            trimmed = trimmed[..^1];
        if (trimmed.Length == 2 && char.IsLetter(trimmed[0]) && trimmed[1] == ':')
            trimmed += "\\";
        return trimmed;
    }

    private static string NormalizeDirectoryPath(string path)
    {
        if (OperatingSystem.IsWindows())
            return NormalizeWindowsParsingPath(path);
        var trimmed = path.Trim().Trim('"');
        // A lone "/" root is kept.
        while (trimmed.Length > 1 && (trimmed.EndsWith('/') || trimmed.EndsWith('\\')))
            trimmed = trimmed[..^1];
        return trimmed;
    }

    /// <summary>
    /// Any exception becomes null, which callers treat as having no parent.
    /// </summary>
    private static string? SafeGetDirectoryName(string path)
    {
        try { return Path.GetDirectoryName(path); }
        catch { return null; }
    }

    private static string SafeGetUserProfile()
    {
        try { return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile); }
        catch { return string.Empty; }
    }

    /// <summary>
    /// Creates and configures the Windows dialog with probeOnly set, without showing it, then
    /// releases it and reports the settings it applied.
    /// </summary>
    public static unsafe WindowsDialogDiagnostic ProbeWindowsDialogConfiguration(
        string title,
        NativeFileFilter[] filters,
        string initialDir,
        bool directoryMode)
    {
        if (!TryCreateAndConfigureWindowsDialog(title, filters, initialDir, directoryMode, probeOnly: true,
                out var pfd, out var options, out var fileTypeIndex, out var folder))
        {
            return default;
        }

        ComRelease(pfd);
        return new WindowsDialogDiagnostic(true, options, fileTypeIndex, folder);
    }

    [DllImport("ole32.dll", ExactSpelling = true)]
    private static extern unsafe int CoCreateInstance(Guid* rclsid, nint pUnkOuter, uint dwClsContext, Guid* riid, void** ppv);

    [DllImport("shell32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern unsafe int SHCreateItemFromParsingName(string pszPath, nint pbc, Guid* riid, void** ppv);

    [DllImport("ole32.dll", ExactSpelling = true)]
    private static extern void CoTaskMemFree(nint pv);

    /// <summary>
    /// Sequential layout keeps the name pointer before the spec pointer, as the native filter-spec
    /// pair expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ComDlgFilterSpec
    {
        public nint PszName;
        public nint PszSpec;
    }

    /// <summary>
    /// ComUnavailable leads to the DisplayServer fallback, while Selected and Canceled end the
    /// request directly.
    /// </summary>
    private enum WindowsDialogOutcome
    {
        Selected,
        Canceled,
        ComUnavailable
    }
}
