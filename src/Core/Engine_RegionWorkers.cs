/*
 * Counts and gates background work for one owner, plus a count shared by all owners. TryQueue
 * raises both counters under _gate, then hands the work to a scheduler; Finish lowers them once
 * the work ends. Retire sets a flag under the same lock, so after it returns no work is queued and
 * no TryPublish callback starts. Retire does not wait for running work.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Peldelix.Core
{
    /// <summary>
    /// Owner-scoped background work. Retire prevents new work and makes TryPublish refuse late
    /// results; TryPublish runs a live result's mutation under the same lock.
    /// </summary>
    public sealed class Engine_RegionWorkers
    {
        private readonly object _gate = new();
        private bool _retired;
        private int _active;
        /// <summary>
        /// Shared by every instance but changed inside each instance's own _gate, so it needs
        /// Interlocked.
        /// </summary>
        private static int _globalActive;

        public static int GlobalActive => Volatile.Read(ref _globalActive);
        public int Active { get { lock (_gate) return _active; } }
        public bool Retired { get { lock (_gate) return _retired; } }

        internal bool TryQueue(
            Action work,
            Func<Action, Task> schedule = null)
        {
            ArgumentNullException.ThrowIfNull(work);
            lock (_gate)
            {
                if (_retired) return false;
                _active++;
                Interlocked.Increment(ref _globalActive);
            }
            // Makes the decrement happen once, even if a scheduler ran the work inline and then
            // threw.
            var finished = 0;
            void Finish()
            {
                if (Interlocked.Exchange(ref finished, 1) == 0) this.Finish();
            }
            try
            {
                var run = schedule ?? Task.Run;
                run(() =>
                {
                    try { work(); }
                    finally { Finish(); }
                });
            }
            catch
            {
                // Scheduling failed, so the counts taken above are undone before the exception is
                // rethrown.
                Finish();
                throw;
            }
            return true;
        }

        public bool TryPublish(Action publish)
        {
            ArgumentNullException.ThrowIfNull(publish);
            lock (_gate)
            {
                if (_retired) return false;
                // Because publish runs inside the lock, a concurrent Retire waits for it to
                // finish.
                publish();
                return true;
            }
        }

        public void Retire(Action dropQueued = null)
        {
            lock (_gate)
            {
                _retired = true;
                dropQueued?.Invoke();
            }
        }

        private void Finish()
        {
            lock (_gate)
            {
                _active--;
                Interlocked.Decrement(ref _globalActive);
            }
        }
    }
}
