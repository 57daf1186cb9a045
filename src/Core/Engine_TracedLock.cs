/*
 * Wraps a Monitor so that, when static Hooks are installed, each outermost acquisition is reported
 * to them. The lock announces its name once to get a handle, then calls Before ahead of blocking
 * and After once the monitor is entered. AfterUnlock runs after the outermost Scope is disposed
 * and the monitor has been released. Nested Hold calls on the owning thread only bump a depth
 * counter, so the hooks see one acquire and release pair per outermost hold.
 */
using System;
using System.Threading;

namespace Peldelix.Core
{
    /// <summary>
    /// Lock order bridge. Monitor.IsEntered is checked before Hooks, so tracing cannot
    /// re-enter the non-reentrant trace lock through Before.
    /// </summary>
    public sealed class Engine_TracedLock
    {
        public static IHooks? Hooks;

        private readonly object _monitor = new();
        private readonly string _name;
        /// <summary>
        /// Zero means no handle yet, so Announce is retried on later holds until it returns
        /// non-zero.
        /// </summary>
        private ulong _handle;
        /// <summary>
        /// Handle to report on the final release; inner holds leave the value set by the outermost
        /// hold.
        /// </summary>
        private ulong _held;
        private int _depth;

        public Engine_TracedLock(string name)
        {
            _name = name;
        }

        /// <summary>
        /// Acquires the lock and must be disposed on the same thread. Re-entrant
        /// acquisition relies on Monitor's re-entrancy and traces no extra edges.
        /// </summary>
        public Scope Hold()
        {
            var hooks = Hooks;
            if (hooks is null || Monitor.IsEntered(_monitor))
            {
                Monitor.Enter(_monitor);
                _depth++;
                return new Scope(this);
            }
            var handle = Volatile.Read(ref _handle);
            if (handle == 0)
            {
                handle = hooks.Announce(_name);
                if (handle != 0)
                {
                    // Only the first thread to store a handle keeps it; a racing thread adopts the
                    // stored one, so all holds report the same handle.
                    var other = Interlocked.CompareExchange(ref _handle, handle, 0);
                    handle = other == 0 ? handle : other;
                }
            }
            // With no handle, neither Before nor After runs, and After runs only when Before
            // returned true.
            var announced = handle != 0 && hooks.Before(handle);
            Monitor.Enter(_monitor);
            if (announced)
            {
                hooks.After(handle);
            }
            _held = handle;
            _depth++;
            return new Scope(this);
        }

        private void Release()
        {
            ulong traced = 0;
            if (--_depth == 0)
            {
                traced = _held;
                _held = 0;
            }
            Monitor.Exit(_monitor);
            if (traced != 0)
            {
                // Called after Monitor.Exit, so the hook runs outside this lock.
                Hooks?.AfterUnlock(traced);
            }
        }

        public readonly struct Scope : IDisposable
        {
            private readonly Engine_TracedLock _owner;

            internal Scope(Engine_TracedLock owner)
            {
                _owner = owner;
            }

            public void Dispose()
            {
                _owner.Release();
            }
        }

        public interface IHooks
        {
            ulong Announce(string name);
            bool Before(ulong lockHandle);
            void After(ulong lockHandle);
            void AfterUnlock(ulong lockHandle);
        }
    }
}
