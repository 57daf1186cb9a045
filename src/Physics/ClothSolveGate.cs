using System;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace Peldelix.Physics;

/// <summary>
/// Runs one body's solve step off the main thread, one step at a time. Schedule queues the step
/// on the thread pool; whoever claims it first runs it, a worker or the main thread stealing it in
/// CompleteOrSteal. A step stays pending until CompleteOrSteal has seen it finish, and its result
/// is uploaded once (TryConsumeUpload).
/// </summary>
public sealed class ClothSolveGate
{
    private readonly Action _step;
    private readonly ManualResetEventSlim _done = new(true);

    /// <summary>
    /// Counts Schedule calls, so a queued work item left over from a stolen step cannot claim a
    /// later one.
    /// </summary>
    private int _generation;
    private int _claimed = 1;
    private volatile bool _pending;
    private volatile bool _unuploaded;
    private Exception? _fault;

    public ClothSolveGate(Action step)
    {
        _step = step;
    }

    /// <summary>A step was scheduled and CompleteOrSteal has not yet finished it.</summary>
    public bool HasPendingStep => _pending;

    /// <summary>A step was scheduled whose result has not been uploaded yet, finished or not.</summary>
    public bool HasUnuploadedStep => _unuploaded;

    /// <summary>The latest step has been taken up by a worker or the main thread.</summary>
    public bool IsLatestClaimed => Volatile.Read(ref _claimed) != 0;

    /// <summary>Queues a new step; ignored while the previous one is still pending.</summary>
    public void Schedule()
    {
        if (_pending)
            return;
        int generation = Interlocked.Increment(ref _generation);
        _fault = null;
        _done.Reset();
        _unuploaded = true;
        _pending = true;
        Volatile.Write(ref _claimed, 0);
        ThreadPool.UnsafeQueueUserWorkItem(_ => RunIfUnclaimed(generation), null);
    }

    /// <summary>
    /// Finishes the pending step: runs it here when no worker has claimed it yet, else waits for the
    /// worker. A step that threw is rethrown here and gives nothing to upload.
    /// </summary>
    public void CompleteOrSteal()
    {
        if (!_pending)
            return;
        if (Interlocked.CompareExchange(ref _claimed, 1, 0) == 0)
            Run();
        else
            _done.Wait();
        _pending = false;

        Exception? fault = _fault;
        if (fault != null)
        {
            _fault = null;
            _unuploaded = false;
            ExceptionDispatchInfo.Capture(fault).Throw();
        }
    }

    /// <summary>True once per finished step, for the caller that uploads it.</summary>
    public bool TryConsumeUpload()
    {
        if (_pending || !_unuploaded)
            return false;
        _unuploaded = false;
        return true;
    }

    private void RunIfUnclaimed(int generation)
    {
        if (generation != Volatile.Read(ref _generation))
            return;
        if (Interlocked.CompareExchange(ref _claimed, 1, 0) != 0)
            return;
        Run();
    }

    private void Run()
    {
        try
        {
            _step();
        }
        catch (Exception exc)
        {
            _fault = exc;
        }
        finally
        {
            _done.Set();
        }
    }
}
