using System;
using System.Collections.Generic;
using Godot;

namespace Peldelix.Level;

/// <summary>
/// An environment theme file (a Fable 3 level's .engine_theme export): named parameters, each a
/// value keyed over the day, plus named texture hashes. Evaluate resolves a set of files at a
/// time of day into a Block that the sky, weather, cloud, tone-map and lighting readers query by
/// parameter name. Themes appended for a level are registered by their record hash, so the
/// guest's theme stack and day sets can be mapped back to them.
/// </summary>
public sealed class Engine_EnvThemeFile
{
    /// <summary>Record hash of the theme (FNV-1 of its name), 0 when unnamed.</summary>
    public uint ThemeHash { get; }

    private readonly Dictionary<string, List<(float Time, Vector4 Value)>> _keys;
    private readonly Dictionary<string, uint> _textures;

    private Engine_EnvThemeFile(uint themeHash, Dictionary<string, List<(float Time, Vector4 Value)>> keys,
        Dictionary<string, uint> textures)
    {
        ThemeHash = themeHash;
        _keys = keys;
        _textures = textures;
    }

    /// <summary>The resolved parameters at one time of day. Unstated names read as zero.</summary>
    public sealed class Block
    {
        private readonly Dictionary<string, Vector4> _values = new(StringComparer.Ordinal);
        private readonly Dictionary<string, uint> _textures = new(StringComparer.Ordinal);

        internal void State(string name, Vector4 value) => _values.TryAdd(name, value);
        internal void StateTexture(string name, uint hash) => _textures.TryAdd(name, hash);

        public bool IsStated(string name) => _values.ContainsKey(name) || _textures.ContainsKey(name);
        public float Float(string name) => _values.TryGetValue(name, out var v) ? v.X : 0f;
        public Vector4 Vector(string name) => _values.TryGetValue(name, out var v) ? v : Vector4.Zero;
        public uint TextureHash(string name) => _textures.TryGetValue(name, out var h) ? h : 0u;
    }

    private static readonly object Gate = new();
    private static readonly Dictionary<uint, Engine_EnvThemeFile> Mapped = new();
    private static readonly HashSet<uint> LevelStack = new();

    /// <summary>
    /// Parses bytes as an environment theme file. The .engine_theme record layout is not held
    /// anywhere in this repository (no reader, writer or sample of it), so no bytes are accepted
    /// as one and every caller takes its GDB path.
    /// </summary>
    public static bool TryGet(byte[] bytes, out Engine_EnvThemeFile file)
    {
        file = null!;
        return false;
    }

    /// <summary>
    /// Resolves the files at a time of day (a fraction of the day; wrapped into 0..1). The first
    /// file that states a name wins, as the first database wins in the GDB chain. Between keys the
    /// value is interpolated linearly, wrapping over midnight.
    /// </summary>
    public static Block Evaluate(IEnumerable<Engine_EnvThemeFile> files, float time)
    {
        float t = float.IsFinite(time) ? time - MathF.Floor(time) : 0.5f;
        var block = new Block();
        foreach (var file in files)
        {
            if (file is null)
                continue;
            foreach (var (name, keys) in file._keys)
                if (keys.Count > 0)
                    block.State(name, Sample(keys, t));
            foreach (var (name, hash) in file._textures)
                if (hash != 0u)
                    block.StateTexture(name, hash);
        }
        return block;
    }

    private static Vector4 Sample(List<(float Time, Vector4 Value)> keys, float t)
    {
        if (keys.Count == 1)
            return keys[0].Value;
        int next = keys.FindIndex(k => k.Time > t);
        int prev;
        float span, into;
        if (next < 0 || next == 0)
        {
            // Before the first key or after the last: blend across midnight.
            prev = keys.Count - 1;
            next = 0;
            span = keys[next].Time + 1f - keys[prev].Time;
            into = (t >= keys[prev].Time ? t : t + 1f) - keys[prev].Time;
        }
        else
        {
            prev = next - 1;
            span = keys[next].Time - keys[prev].Time;
            into = t - keys[prev].Time;
        }
        float w = span > 0f ? Math.Clamp(into / span, 0f, 1f) : 0f;
        return keys[prev].Value.Lerp(keys[next].Value, w);
    }

    /// <summary>
    /// Adds the level's own theme exports to the GDB chain and registers them as the level's
    /// theme stack, replacing the themes registered for the previous level.
    /// </summary>
    public static void AppendLevelThemes(byte[]? levelGdb, Func<string, byte[]?> read, List<byte[]> chain)
    {
        lock (Gate)
        {
            Mapped.Clear();
            LevelStack.Clear();
        }
        if (levelGdb is null)
            return;
        foreach (var bytes in chain)
            if (bytes is not null && TryGet(bytes, out var file))
                Register(file, true);
    }

    private static void Register(Engine_EnvThemeFile file, bool levelStack)
    {
        if (file.ThemeHash == 0u)
            return;
        lock (Gate)
        {
            Mapped[file.ThemeHash] = file;
            if (levelStack)
                LevelStack.Add(file.ThemeHash);
        }
    }

    /// <summary>Finds the registered theme for a day set or theme record hash.</summary>
    public static bool TryMapTheme(uint hash, out Engine_EnvThemeFile file, out bool levelStack)
    {
        lock (Gate)
        {
            levelStack = LevelStack.Contains(hash);
            return Mapped.TryGetValue(hash, out file!);
        }
    }

    /// <summary>True for a theme the level itself stacks as its base (not a painted or quest blend).</summary>
    public static bool IsLevelStackTheme(uint hash)
    {
        lock (Gate)
            return LevelStack.Contains(hash);
    }
}
