namespace Peldelix.Ui;

/// <summary>
/// A cache whose entries hold only while they are looked up with the very
/// same source instances they were built from; a lookup with other
/// instances drops the entry.
/// </summary>
public sealed class Engine_UiIdentityCache<TKey, TValue>(IEqualityComparer<TKey>? comparer = null)
    where TValue : class
{
    /// <summary>
    /// A null comparer means the key type's default equality.
    /// </summary>
    private readonly Dictionary<TKey, Entry> _entries = new(comparer);
    public int Count => _entries.Count;

    public bool TryGet(TKey key, out TValue value, params object[] builtFrom)
    {
        if (_entries.TryGetValue(key, out Entry entry))
        {
            // Sources are compared by reference identity, position by position. Equal but distinct
            // instances, or a different count, miss.
            if (SameInstances(entry.BuiltFrom, builtFrom))
            {
                value = entry.Value;
                return true;
            }
            // Built from other sources: the entry is stale.
            _entries.Remove(key);
        }
        value = null;
        return false;
    }

    public void Put(TKey key, TValue value, params object[] builtFrom)
        => _entries[key] = new Entry { Value = value, BuiltFrom = (object[])builtFrom.Clone() };

    /// <summary>Forget a key.</summary>
    public bool Remove(TKey key) => _entries.Remove(key);

    public void Clear() => _entries.Clear();

    private static bool SameInstances(object[] was, object[] now)
    {
        if (was.Length != now.Length) return false;
        for (int i = 0; i < was.Length; i++)
            if (!ReferenceEquals(was[i], now[i])) return false;
        return true;
    }

    private sealed class Entry
    {
        public required TValue Value { get; init; }
        public required object[] BuiltFrom { get; init; }
    }
}
