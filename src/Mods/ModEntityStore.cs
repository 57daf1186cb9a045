using System.Collections.Generic;

namespace Peldelix.Mods;

/// <summary>
/// Host-side property storage for the entity identity additive: handle to
/// named value, the scripting interfaces <c>get_property</c> /
/// <c>set_property</c>. Mods stash per-entity state that survives between
/// the events a plugin receives across frames — the kind of thing a C#
/// mod's consumer elsewhere cannot hold, since the engine keeps no state
/// of its own on an entity.
///
/// A transport, with one exception: reading a value that was never set
/// returns the caller's fallback, which <i>is</i> a gameplay answer, so a
/// fallback must never become a live default.
///
/// Host-local. No rollback participation: these are client
/// presentation values a mod recomputes, never simulation state.
/// </summary>
public sealed class ModEntityStore<T>
{
    /// <summary>
    /// Counts entities that hold at least one property, not properties.
    /// </summary>
    public int Count => _values.Count;

    public T Value(long handle, string key, T fallback)
    {
        return _values.TryGetValue(handle, out var props) &&
            props.TryGetValue(key, out var value) ? value : fallback;
    }

    /// <summary>
    /// Store or, when <paramref name="clear"/> is set, remove. The last
    /// property of an entity empties its bucket, so a fully-cleared entity
    /// leaves no trace for <see cref="Count"/> to report.
    /// </summary>
    public void Set(long handle, string key, T value, bool clear)
    {
        // Handle 0 and a null or empty key are ignored, whether setting or clearing.
        if (handle == 0 || string.IsNullOrEmpty(key))
        {
            return;
        }

        if (!_values.TryGetValue(handle, out var props))
        {
            // Clearing on an unknown entity creates no empty bucket.
            if (clear)
            {
                return;
            }

            props = [];
            _values[handle] = props;
        }

        if (clear)
        {
            props.Remove(key);
            // The emptied bucket goes too, so Count never counts an entity with no properties.
            if (props.Count == 0)
            {
                _values.Remove(handle);
            }
        }
        else
        {
            props[key] = value;
        }
    }

    /// <summary>
    /// Drop every property of an entity. Called when one stops naming a
    /// character — destroyed, or the round reset it for reuse — so the
    /// store tracks only characters that exist.
    /// </summary>
    public void Forget(long handle) => _values.Remove(handle);

    /// <summary>
    /// Drops every entity at once; a later Value returns the fallback for all of them.
    /// </summary>
    public void Clear() => _values.Clear();

    readonly Dictionary<long, Dictionary<string, T>> _values = new();
}
