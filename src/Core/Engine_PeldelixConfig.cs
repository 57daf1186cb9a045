using Godot;
using Peldelix.Launcher.Core;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;

namespace Peldelix.Core
{
    /// <summary>
    /// Runtime reader for the title's config file. Values arrive string-keyed
    /// (RuntimeConfig.ReadValues) and are typed by Int/Float/Bool/String, with the caller's
    /// fallback owning the default. Parse failures degrade to the fallback, never a throw.
    /// The path is resolved on every read and the file re-read whenever its write time moves;
    /// cvar overrides set at runtime are layered over the file values.
    /// </summary>
    public static class Engine_PeldelixConfig
    {
        private static readonly object _cacheGate = new();

        /// <summary>Config path that produced the cached snapshot; empty while nothing resolved.</summary>
        private static string _cachedPath = "";

        /// <summary>Resolved path cache, for the active title only.</summary>
        private static string _resolvedPath = "";
        private static Engine_Title _resolvedFor;

        /// <summary>File's last write time (UTC) at cache time.</summary>
        private static System.DateTime _cachedStamp;

        private static IReadOnlyDictionary<string, string> _cached;

        /// <summary>Cvar overrides set through TrySetGodotCvar, layered over the file on every read.</summary>
        private static readonly SortedDictionary<string, string> _overrides = new SortedDictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>Bumped on every set; the merge cache keys on it (not _cached, which changes
        /// independently when the file's mtime moves and must not hide a fresh override).</summary>
        private static int _overridesVersion;

        private static IReadOnlyDictionary<string, string> _merged;
        private static IReadOnlyDictionary<string, string> _mergedBase;
        private static int _mergedVersion = -1;

        /// <summary>Minimum interval between two PollReload reads.</summary>
        private const long PollIntervalMs = 500;

        private static long _lastPollTick = long.MinValue;

        /// <summary>Raised by TrySetGodotCvar with the cvar name and its new value.</summary>
        public static event System.Action<string, string> OnConfigChanged;

        /// <summary>
        /// Resolves the active title's config: the runtime config path first, then the build
        /// directory, the project directory and its parent.
        /// </summary>
        public static string ResolvePath() => ResolvePath(Engine_Title.Active);

        /// <summary>Resolve a specific title's config; empty when none is found.</summary>
        public static string ResolvePath(Engine_Title title)
        {
            // Only the active title's path is cached, and only after a file was found, so a miss
            // probes the candidates again on every call.
            lock (_cacheGate)
                if (title == Engine_Title.Active && _resolvedPath.Length > 0 && _resolvedFor == title)
                    return _resolvedPath;

            var candidates = new List<string>(4);
            try { candidates.Add(Installer.GetRuntimeConfigPath(title)); }
            catch (System.Exception) { }

            // Skip the Godot lookup under a test host.
            var godotBuildDirectory = "";
            // Broader than the Engine_RdHealth check, since the command line is matched too.
            var runningInTestHost =
                System.AppDomain.CurrentDomain.FriendlyName.Contains("testhost", System.StringComparison.OrdinalIgnoreCase) ||
                System.Environment.CommandLine.Contains("testhost", System.StringComparison.OrdinalIgnoreCase);
            if (!runningInTestHost)
            {
                try
                {
                    godotBuildDirectory = ProjectSettings.GlobalizePath("res://");
                }
                catch (System.Exception)
                {
                }
            }

            if (string.IsNullOrEmpty(godotBuildDirectory))
            {
                var discovered = System.AppContext.BaseDirectory;
                while (!string.IsNullOrEmpty(discovered) &&
                       !File.Exists(Path.Combine(discovered, "project.godot")))
                {
                    var parent = Path.GetDirectoryName(discovered);
                    // Guards against a root that returns itself as its parent, which would loop
                    // forever.
                    if (parent == discovered)
                        break;
                    discovered = parent;
                }

                if (!string.IsNullOrEmpty(discovered))
                    godotBuildDirectory = discovered;
            }

            var configName = title.ConfigFileName;
            // Candidate order is priority: runtime config path, then build/, the directory itself,
            // then its parent. The first existing file wins.
            candidates.Add(Path.Combine(godotBuildDirectory, "build", configName));
            candidates.Add(Path.Combine(godotBuildDirectory, configName));
            candidates.Add(Path.GetFullPath(Path.Combine(godotBuildDirectory, "..", configName)));

            foreach (var candidate in candidates)
            {
                if (string.IsNullOrEmpty(candidate) || !File.Exists(candidate))
                    continue;
                if (title == Engine_Title.Active)
                    lock (_cacheGate)
                    {
                        _resolvedPath = candidate;
                        _resolvedFor = title;
                    }
                return candidate;
            }
            return string.Empty;
        }

        /// <summary>Values from a specific title's config; empty when that title is absent or unreadable.</summary>
        public static IReadOnlyDictionary<string, string> ReadFor(Engine_Title title, out string path)
        {
            // The active title goes through the cached, override-layered Read; other titles read
            // their file directly, with no cache or overrides.
            if (title == Engine_Title.Active) return Read(out path);
            path = ResolvePath(title);
            if (path.Length == 0)
                return new SortedDictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            try { return RuntimeConfig.ReadValues(path); }
            catch (System.Exception ex)
            {
                GD.PushWarning($"[config] could not read {path}: {ex.Message}");
                return new SortedDictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Values for the effective snapshot: the resolved file with the cvar overrides layered
        /// over it; empty when no config is found. On a read failure returns only the overrides
        /// with a warning — never throws. Path resolution and the file stat stay outside
        /// _cacheGate; cache state changes under it.
        /// </summary>
        public static IReadOnlyDictionary<string, string> Read(out string path)
        {
            path = ResolvePath();
            if (path.Length == 0)
                return new SortedDictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);

            System.DateTime stamp;
            // An unreadable stamp becomes MinValue, which still matches a snapshot cached with
            // that same MinValue.
            try { stamp = File.GetLastWriteTimeUtc(path); }
            catch (System.Exception) { stamp = System.DateTime.MinValue; }

            lock (_cacheGate)
            {
                // The check and the later store take separate locks, so two threads may both read
                // the file; the last store wins.
                if (_cached != null && _cachedPath == path && _cachedStamp == stamp)
                    return ApplyOverrides(_cached);
            }

            IReadOnlyDictionary<string, string> values;
            try { values = RuntimeConfig.ReadValues(path); }
            catch (System.Exception ex)
            {
                GD.PushWarning($"[config] could not read {path}: {ex.Message}");
                // The old snapshot stays cached but is not returned; its stamp no longer matches,
                // so the next call retries the read.
                return ApplyOverrides(new SortedDictionary<string, string>(System.StringComparer.OrdinalIgnoreCase));
            }

            lock (_cacheGate)
            {
                _cached = values;
                _cachedPath = path;
                _cachedStamp = stamp;
            }
            // New file contents: the switch snapshot has to be rebuilt.
            Engine_Switches.Invalidate();
            return ApplyOverrides(values);
        }

        /// <summary>
        /// Layer the overrides over the file values, overrides winning. The merge is reused
        /// while the base snapshot and the override version are unchanged.
        /// </summary>
        private static IReadOnlyDictionary<string, string> ApplyOverrides(
            IReadOnlyDictionary<string, string> baseValues)
        {
            lock (_cacheGate)
            {
                // With no overrides, the base dictionary itself is returned, not a copy.
                if (_overrides.Count == 0)
                    return baseValues;
                // Reuse is by reference, so any fresh file read rebuilds the merge even if its
                // contents are equal.
                if (_merged != null && ReferenceEquals(_mergedBase, baseValues) && _mergedVersion == _overridesVersion)
                    return _merged;
                var sorted = new SortedDictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
                foreach (var (key, value) in baseValues)
                    sorted[key] = value;
                foreach (var (key, value) in _overrides)
                    sorted[key] = value;
                _merged = sorted;
                _mergedBase = baseValues;
                _mergedVersion = _overridesVersion;
                return sorted;
            }
        }

        /// <summary>
        /// Re-reads the config at most once per PollIntervalMs, so an edited file is picked up.
        /// A negative interval (first call, clock jump) polls and resets.
        /// </summary>
        public static void PollReload()
        {
            var now = System.Environment.TickCount64;
            var since = now - Interlocked.Read(ref _lastPollTick);
            // The first call starts from long.MinValue, so now minus it overflows to a negative
            // value and always polls.
            if (since >= 0 && since < PollIntervalMs)
                return;
            // Two threads can both pass the check; that only costs a duplicate Read.
            Interlocked.Exchange(ref _lastPollTick, now);
            Read(out _);
        }

        /// <summary>
        /// Sets a Godot cvar override for the active title. Returns false for an unknown cvar or a
        /// value that does not parse as the cvar's type; bools are stored as "true"/"false".
        /// </summary>
        public static bool TrySetGodotCvar(string name, string value)
        {
            RuntimeCVarDefinition definition = null;
            foreach (var candidate in RuntimeCVarsGodot.Definitions)
            {
                if (candidate.AppliesTo(Engine_Title.Active) && candidate.Name.Equals(name, System.StringComparison.OrdinalIgnoreCase))
                {
                    definition = candidate;
                    break;
                }
            }
            if (definition == null)
                return false;

            // Whitespace and surrounding quotes are stripped first, so a Bool given " \"1\" " is
            // stored as "true".
            var text = value.Trim().Trim('"');
            switch (definition.Type)
            {
                case RuntimeCVarType.Bool:
                    var isTrue = text.Equals("true", System.StringComparison.OrdinalIgnoreCase) || text == "1";
                    var isFalse = text.Equals("false", System.StringComparison.OrdinalIgnoreCase) || text == "0";
                    if (!isTrue && !isFalse)
                        return false;
                    text = isTrue ? "true" : "false";
                    break;
                case RuntimeCVarType.Int:
                    // Int and Double values are only validated and kept as typed text; "+5" stays
                    // "+5".
                    if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
                        return false;
                    break;
                case RuntimeCVarType.Double:
                    if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) || !double.IsFinite(number))
                        return false;
                    break;
            }

            lock (_cacheGate)
            {
                // Keyed by the definition's own name casing, whatever casing the caller used.
                _overrides[definition.Name] = text;
                // The version bump forces ApplyOverrides to rebuild even when the base snapshot is
                // unchanged.
                _overridesVersion++;
            }
            Engine_Switches.Invalidate();
            // Raised outside the lock and after Invalidate, so a handler that calls Read already
            // sees the new value.
            OnConfigChanged?.Invoke(definition.Name, text);
            return true;
        }

        /// <summary>
        /// The active title's Godot cvars with their effective value and whether it differs from
        /// the default.
        /// </summary>
        public static IEnumerable<(RuntimeCVarDefinition, string, bool)> GetGodotCvars()
        {
            var current = Read(out _);
            foreach (var definition in RuntimeCVarsGodot.Definitions)
            {
                if (!definition.AppliesTo(Engine_Title.Active))
                    continue;
                // An empty raw value counts as unset and falls back to the default.
                var effective = current.TryGetValue(definition.Name, out var raw) && raw.Length > 0
                    ? raw.Trim().Trim('"')
                    : definition.DefaultValue;
                // Compared ignoring case, so "True" against a default of "true" is not reported as
                // changed.
                var changed = !effective.Equals(definition.DefaultValue, System.StringComparison.OrdinalIgnoreCase);
                yield return (definition, effective, changed);
            }
        }

        public static int Int(IReadOnlyDictionary<string, string> values, string key, int fallback)
        {
            if (!values.TryGetValue(key, out var raw) ||
                !int.TryParse(raw.Trim().Trim('"'), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
                return fallback;
            return parsed;
        }

        public static float Float(IReadOnlyDictionary<string, string> values, string key, float fallback)
        {
            if (!values.TryGetValue(key, out var raw) ||
                !float.TryParse(raw.Trim().Trim('"'), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ||
                !float.IsFinite(parsed))
                return fallback;
            return parsed;
        }

        public static bool Bool(this IReadOnlyDictionary<string, string> values, string key, bool defaultValue = false)
        {
            if (!values.TryGetValue(key, out var raw))
                return defaultValue;
            var text = raw.Trim().Trim('"');
            // Only true/false in any case, or 1/0; "yes" gives the default.
            if (text.Equals("true", System.StringComparison.OrdinalIgnoreCase) || text == "1")
                return true;
            if (text.Equals("false", System.StringComparison.OrdinalIgnoreCase) || text == "0")
                return false;
            return defaultValue;
        }

        public static string String(this IReadOnlyDictionary<string, string> values, string key, string fallback)
        {
            // A value that is only whitespace or quotes gives the fallback.
            if (!values.TryGetValue(key, out var raw) || raw.Trim().Trim('"').Length <= 0)
                return fallback;
            return raw.Trim().Trim('"');
        }
    }
}
