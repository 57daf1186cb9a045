using System;
using System.Collections.Generic;
using Godot;

namespace Peldelix.Level;

/// <summary>
/// An environment theme file (a Fable 3 level's .engine_theme export). The .engine_theme record
/// layout is not held anywhere in this repository (no reader, writer or sample of it), so no
/// bytes are accepted as one, every Block is empty and every caller takes its GDB path.
/// </summary>
public sealed class Engine_EnvThemeFile
{
    private Engine_EnvThemeFile()
    {
    }

    /// <summary>The resolved parameters at one time of day. Unstated names read as zero.</summary>
    public sealed class Block
    {
        public bool IsStated(string name) => false;
        public float Float(string name) => 0f;
        public Vector4 Vector(string name) => Vector4.Zero;
        public uint TextureHash(string name) => 0u;
    }

    /// <summary>Parses bytes as an environment theme file; none is accepted.</summary>
    public static bool TryGet(byte[] bytes, out Engine_EnvThemeFile file)
    {
        file = null!;
        return false;
    }

    public static Block Evaluate(IEnumerable<Engine_EnvThemeFile> files, float time) => new();

    /// <summary>Adds the level's own theme exports to the GDB chain; there are none.</summary>
    public static void AppendLevelThemes(byte[]? levelGdb, Func<string, byte[]?> read, List<byte[]> chain)
    {
    }

    public static bool TryMapTheme(uint hash, out Engine_EnvThemeFile file, out bool levelStack)
    {
        file = null!;
        levelStack = false;
        return false;
    }

    public static bool IsLevelStackTheme(uint hash) => false;
}
