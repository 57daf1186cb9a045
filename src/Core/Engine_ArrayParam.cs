using System;
using Godot;

namespace Peldelix.Core;

/// Versioned ARRAY shader parameter with cached Variant. The Variant is created
/// only when the values actually changed, so per-frame updates without changes
/// do not build a Variant or call SetShaderParameter.
public sealed class Engine_ArrayParam : IDisposable
{
    private Vector4[] _held = [];
    private Variant _value;
    private bool _live;

    public int Version { get; private set; }
    public Variant Value => _value;

    public bool Take(ReadOnlySpan<Vector4> values)
    {
        // Requiring _live stops an empty first span from matching the initial empty array and
        // never creating a Variant.
        if (_live && values.SequenceEqual(_held)) return false;
        if (_held.Length != values.Length) _held = new Vector4[values.Length];
        values.CopyTo(_held);
        // The previous Variant is disposed before being replaced, so each change leaves only one
        // Variant live.
        if (_live) _value.Dispose();
        _value = Variant.CreateFrom(_held.AsSpan()); // ARRAY_VECTOR4: packed buffer copy.
        _live = true;
        Version++;
        return true;
    }

    public void Dispose()
    {
        if (_live) { _value.Dispose(); _live = false; }
    }
}
