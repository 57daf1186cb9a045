using System.Diagnostics.CodeAnalysis;
using Godot;

namespace Peldelix.Textures;

/// <summary>
/// Owns the disposable artifacts produced while constructing one texture
/// operation. A resource handed to a durable owner is explicitly transferred;
/// everything else is released in reverse construction order when the
/// operation completes, discards, or unwinds on cancellation.
/// </summary>
internal sealed class Engine_TextureTemporaries : IDisposable
{
    private readonly object _gate = new();
    /// <summary>
    /// Reference equality keeps distinct instances apart even if they compare equal; the set blocks
    /// duplicates, and the list keeps the order they were added.
    /// </summary>
    private readonly HashSet<IDisposable> _seen = new(ReferenceEqualityComparer.Instance);
    private readonly List<IDisposable> _owned = new();
    private bool _disposed;

    /// <summary>
    /// Records a resource for disposal. The same instance is never owned twice,
    /// even if a later helper returns it again unchanged.
    /// </summary>
    [return: NotNullIfNotNull(nameof(resource))]
    internal T Own<T>(T resource)
        where T : class, IDisposable
    {
        if (resource == null)
        {
            return null;
        }

        lock (_gate)
        {
            // Owning after Dispose throws, since the resource would never be released.
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_seen.Add(resource))
            {
                _owned.Add(resource);
            }
        }

        return resource;
    }

    /// <summary>
    /// Atomically removes ownership for a value about to become durable. After
    /// this call the operation must not mark the value for disposal again.
    /// </summary>
    internal T Transfer<T>(T resource)
        where T : class, IDisposable
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Throws for a resource that was never owned or was already transferred.
            if (!_seen.Remove(resource))
            {
                throw new InvalidOperationException("Resource is not owned by this operation");
            }

            _owned.RemoveAll(candidate => ReferenceEquals(candidate, resource));
        }

        return resource;
    }

    public void Dispose()
    {
        IDisposable[] resources;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            // The lists are detached under the lock, and disposal runs outside it, so resource
            // Dispose code never runs while _gate is held.
            _disposed = true;
            resources = _owned.ToArray();
            _owned.Clear();
            _seen.Clear();
        }

        List<Exception> failures = null;
        // Reverse order: the last resource owned is released first.
        for (var i = resources.Length - 1; i >= 0; i--)
        {
            try
            {
                resources[i].Dispose();
            }
            catch (Exception e)
            {
                // One failing Dispose does not stop the rest; all failures are thrown together at
                // the end.
                failures ??= new List<Exception>();
                failures.Add(e);
            }
        }

        if (failures != null)
        {
            throw new AggregateException(failures);
        }
    }

    /// <summary>
    /// Returns an action that applies the resource at most once and then
    /// disposes it, whether the apply succeeds or throws.
    /// </summary>
    internal static Action ReleaseAfter<T>(T resource, Action<T> apply)
        where T : class, IDisposable
    {
        return () =>
        {
            // The exchange lets only the first invocation, even a concurrent one, see the
            // resource; later ones return at once.
            var pending = Interlocked.Exchange(ref resource, null);
            if (pending == null)
            {
                return;
            }

            T owned = pending;
            try
            {
                apply(pending);
            }
            finally
            {
                owned.Dispose();
            }
        };
    }
}
