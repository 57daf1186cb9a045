using System;
using Godot;

namespace Peldelix.Lighting;

/// <summary>
/// Tracks the last value written to a GPU shader global via <see cref="RenderingServer"/>.
/// Skips redundant <c>GlobalShaderParameterSet</c> calls when the value hasn't changed.
/// </summary>
public sealed class Engine_LastWritten<T> where T : struct, IEquatable<T>
{
    T  _value;
    /// <summary>
    /// Without this flag, a first write equal to default(T) would be wrongly skipped.
    /// </summary>
    bool _has;

    /// <summary>
    /// Returns <c>true</c> when <paramref name="value"/> differs from the last written value.
    /// </summary>
    public bool Take(T value)
    {
        if (_has && _value.Equals(value))
            return false;
        _value = value;
        _has   = true;
        return true;
    }

    /// <summary>
    /// Fires a <c>GlobalShaderParameterSet</c> only when the value has changed, otherwise
    /// does nothing and returns immediately.
    /// </summary>
    public void Set(StringName name, T value)
    {
        // Take stores the value before the set call, so repeats are skipped from then on.
        if (Take(value))
            RenderingServer.GlobalShaderParameterSet(name, Variant.From(value));
    }
}
