using System;
using System.Collections.Generic;
using System.IO;
using Peldelix.Text;
using Godot;

namespace Peldelix.Gdb
{
/// <summary>
/// Loads the game's text database (<c>babel</c>) — the tag-to-string tables every
/// subtitle, dialogue line, speaker and action resolves through.
///
/// Priority: a bank from the mounted resolver first, then the installed game
/// directory on disk — so it works both in-game and from the editor.
/// </summary>
public static class Engine_BnkTextBankLoader
{
    private static Func<string, byte[]>? _resolver;
    private static TextBank? _bank;
    private static TextBank? _baseBank;
    /// <summary>
    /// A failed load is cached as null too. Nothing is retried until Invalidate, SetResolver or
    /// SetGameDirectory runs.
    /// </summary>
    private static bool _tried;

    /// <summary>
    /// The loaded bank, or <c>null</c>. Callers can ask whether text loaded at
    /// all and how many tags it holds.
    /// </summary>
    public static TextBank? Shared
    {
        get
        {
            if (!_tried)
            {
                _tried = true;
                _bank = LoadBank();
            }
            return _bank;
        }
    }

    /// <summary>
    /// The bank read from the installed game directory on disk, ignoring any
    /// mounted bank. Loaded on first access and cached.
    /// </summary>
    public static TextBank? BaseBank => _baseBank ??= LoadDiskBank();

    /// <summary>Drop the loaded bank so the next access reloads (tests).</summary>
    public static void Invalidate()
    {
        // Only the acting bank is dropped; the base bank stays cached.
        _bank = null;
        _tried = false;
    }

    /// <summary>
    /// Drop both the acting bank and the base bank at a language switch; both
    /// reload lazily for the new culture.
    /// </summary>
    public static void InvalidateCulture()
    {
        _baseBank = null;
        Invalidate();
    }

    /// <summary>
    /// Live accounting for the tag banks: how many separate banks are alive and
    /// the bytes they hold. The base bank counts only when it is a different
    /// object from the acting bank.
    /// </summary>
    internal static (long banks, long bytes) Census()
    {
        var active = _bank;
        var baseBank = _baseBank;
        long banks = 0, bytes = 0;
        if (active != null) { banks++; bytes += active.HeldBytes; }
        // Counting the base bank only when it is a different object keeps one shared object from
        // being counted twice.
        if (baseBank != null && !ReferenceEquals(baseBank, active))
        { banks++; bytes += baseBank.HeldBytes; }
        return (banks, bytes);
    }

    /// <summary>Resolve a tag against the shared bank. False until that resolves.</summary>
    public static bool TryLookup(uint tag, out string text)
    {
        text = string.Empty;
        var bank = Shared;
        // The first lookup triggers the load of the acting bank.
        return bank != null && bank.TryLookup(tag, out text);
    }

    /// <summary>
    /// Resolve a tag against the installed game's bank only, ignoring any
    /// mounted language bank.
    /// </summary>
    public static bool TryLookupVanilla(uint tag, out string text)
    {
        text = string.Empty;
        var bank = BaseBank;
        return bank != null && bank.TryLookup(tag, out text);
    }

    private static TextBank? LoadBank()
    {
        // Mounted language bank first.
        if (_resolver != null)
        {
            // Candidates are tried in the culture's order. Empty data, a null bank or a parse
            // exception moves on to the next candidate.
            foreach (string virtualPath in Engine_GameCulture.MountCandidates(
                Engine_GameCulture.Current, "text/book.babel"))
            {
                var bytes = _resolver(virtualPath);
                if (bytes == null || bytes.Length == 0) continue;
                try
                {
                    var bank = TextBank.FromBytes(bytes);
                    if (bank == null) continue;
                    Log($"[babel] {bank.TagCount} text tag(s) loaded from mounted bank ({virtualPath})");
                    return bank;
                }
                catch (Exception ex)
                {
                    Warn($"[babel] failed reading mounted bank '{virtualPath}': {ex.Message}");
                }
            }
        }

        // Otherwise fall back to the installed game's bank.
        return LoadDiskBank();
    }

    /// <summary>The installed-game root; empty means unset.</summary>
    private static string _gameDirectory = string.Empty;

    public static void SetGameDirectory(string directory)
    {
        // A null directory becomes empty, which turns off disk loading.
        _gameDirectory = directory ?? string.Empty;
        // Both banks are read from this directory, so both are dropped.
        _baseBank = null;
        Invalidate();
    }

    public static void SetResolver(Func<string, byte[]>? resolver)
    {
        // The base bank never uses the resolver, so only the acting bank is dropped.
        _resolver = resolver;
        Invalidate();
    }

    private static TextBank? LoadDiskBank()
    {
        if (_gameDirectory.Length == 0) return null;
        string languageRoot = Path.Combine(_gameDirectory, "data", "language");
        if (!Directory.Exists(languageRoot)) return null;

        // Language folders in the culture's search order first, then the rest.
        var order = Engine_GameCulture.SearchOrder(Engine_GameCulture.Current);
        int OrderOf(string path)
        {
            // The language folder sits two levels above the file:
            // ".../language/<folder>/text/book.babel" gives "<folder>".
            string folder = Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(path))) ?? string.Empty;
            for (int i = 0; i < order.Count; i++)
            {
                if (string.Equals(folder, order[i], StringComparison.OrdinalIgnoreCase)) return i;
            }
            // Folders not in the search order rank after every listed one. Equal ranks are then
            // sorted by ordinal path, so the choice is stable.
            return order.Count;
        }

        var candidates = new List<string>();
        try
        {
            // If enumerating the folders fails, the result is null rather than a partial candidate
            // list.
            foreach (string folder in Directory.EnumerateDirectories(languageRoot))
            {
                string path = Path.Combine(folder, "text", "book.babel");
                if (File.Exists(path)) candidates.Add(path);
            }
        }
        catch (Exception) { return null; }

        candidates.Sort((a, b) =>
        {
            int byOrder = OrderOf(a).CompareTo(OrderOf(b));
            return byOrder != 0 ? byOrder : string.CompareOrdinal(a, b);
        });
        foreach (string path in candidates)
        {
            try
            {
                // A file that cannot be read or parsed is skipped in favour of the next candidate.
                var bank = TextBank.FromBytes(File.ReadAllBytes(path));
                if (bank != null)
                {
                    Log($"[babel] {bank.TagCount} text tag(s) from {Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(path)))}");
                    return bank;
                }
            }
            catch (Exception) { /* try the next one */ }
        }
        return null;
    }

    /// <summary>
    /// Optional handlers that receive diagnostics instead of Godot's log.
    /// </summary>
    public static Action<string>? LogHandler;

    public static Action<string>? WarnHandler;

    private static void Log(string message)
    {
        // A handler fully replaces Godot logging, so nothing reaches GD when one is set.
        if (LogHandler != null) { LogHandler(message); return; }
        // The test host and standalone tools run without Godot.
        if (AppDomain.CurrentDomain.FriendlyName.Contains(
                    "testhost", StringComparison.OrdinalIgnoreCase)
            || System.Environment.CommandLine.Contains(
                    "testhost", StringComparison.OrdinalIgnoreCase)) return;
        // GD calls can throw without a running Godot context, so the failure is swallowed.
        try { GD.Print(message); }
        #pragma warning disable CA1031
        catch { /* no Godot context (tests/tools) */ }
        #pragma warning restore CA1031
    }

    private static void Warn(string message)
    {
        if (WarnHandler != null) { WarnHandler(message); return; }
        if (AppDomain.CurrentDomain.FriendlyName.Contains(
                    "testhost", StringComparison.OrdinalIgnoreCase)
            || System.Environment.CommandLine.Contains(
                    "testhost", StringComparison.OrdinalIgnoreCase)) return;
        try { GD.PushWarning(message); }
        #pragma warning disable CA1031
        catch { /* no Godot context (tests/tools) */ }
        #pragma warning restore CA1031
    }
}
}
