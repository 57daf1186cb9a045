using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Peldelix.Launcher.Recompile;

/// <summary>
/// The pause and stop a running build step answers to. The launcher's buttons call
/// <see cref="Pause"/>, <see cref="Resume"/> and <see cref="Stop"/>; the build's own threads block in
/// <see cref="WaitWhilePaused"/> and read <see cref="IsStopping"/>, and the tool processes the build
/// starts are attached here so a pause suspends them where they stand (see ProcessSuspension).
/// </summary>
public sealed class BuildControl : IDisposable
{
    private readonly ManualResetEventSlim _running = new(true);
    private readonly object _gate = new();
    private readonly List<Process> _processes = new();
    private volatile bool _paused;
    private volatile bool _stopping;

    public bool IsPaused => _paused;
    public bool IsStopping => _stopping;

    public void Pause()
    {
        lock (_gate)
        {
            if (_paused || _stopping)
                return;
            _paused = true;
            _running.Reset();
            foreach (Process process in _processes)
                ProcessSuspension.Suspend(process);
        }
    }

    public void Resume()
    {
        lock (_gate)
        {
            if (!_paused)
                return;
            _paused = false;
            foreach (Process process in _processes)
                ProcessSuspension.Resume(process);
            _running.Set();
        }
    }

    /// <summary>Asks the build to stop. A paused build is let go first, so it can see the stop.</summary>
    public void Stop()
    {
        lock (_gate)
        {
            _stopping = true;
            Resume();
            foreach (Process process in _processes)
            {
                try { if (!process.HasExited) process.Kill(true); } catch (Exception) { }
            }
        }
    }

    /// <summary>Blocks the calling build thread while the build is paused; returns at once on a stop.</summary>
    public void WaitWhilePaused()
    {
        while (_paused && !_stopping)
            _running.Wait(250);
    }

    /// <summary>A tool process the build started: paused, resumed and ended with the build.</summary>
    public void Attach(Process process)
    {
        lock (_gate)
        {
            _processes.Add(process);
            if (_stopping)
            {
                try { if (!process.HasExited) process.Kill(true); } catch (Exception) { }
            }
            else if (_paused)
                ProcessSuspension.Suspend(process);
        }
    }

    public void Detach(Process process)
    {
        lock (_gate)
            _processes.Remove(process);
    }

    public void Dispose() => _running.Dispose();
}
