using System.Collections.Generic;

namespace Peldelix.Titles.Fable2.PubGames.Framework
{
  /// <summary>
  /// Runs callbacks in insertion order. An unfinished ungrouped callback passes blocked=true to
  /// later ungrouped ones, while grouped callbacks see blocked only when an earlier member of their
  /// own group is unfinished.
  /// </summary>
  public sealed class CallbackManager
  {
    public CallbackManager(IPubTimer timer)
    {
      _timer = timer;
      ResetTimer();
      _speed = 1;
      _lastCallbackThisFrame = 0;
    }

    public double Speed
    {
      get => _speed;
      set => _speed = value;
    }

    public int Count => _callbacks.Count;

    public IReadOnlyList<Callback> Callbacks => _callbacks;

    // Adds a new callback directly onto the list.
    public void AddCallbackObject(Callback callback)
    {
      _callbacks.Add(callback);
    }

    // Adds callback directly to front of the list.
    public void AddCallbackObjectFirst(Callback callback)
    {
      // The callback is moved to the front rather than added twice.
      _callbacks.Remove(callback);
      _callbacks.Insert(0, callback);
    }

    public Callback AddCallbackFunction(PubCallbackMethod callbackMethod,
                                        object callbackData,
                                        object group = null,
                                        PubPredicateMethod blockingMethod = null,
                                        PubPredicateMethod abortMethod = null)
    {
      var callback = new Callback();
      if (callbackMethod != null)
        callback.CallbackMethod = callbackMethod;
      callback.CallbackData = callbackData;
      callback.Group = group;

      if (blockingMethod != null)
        callback.BlockingMethod = blockingMethod;
      if (abortMethod != null)
        callback.AbortMethod = abortMethod;
      _callbacks.Add(callback);

      return callback;
    }

    public void RemoveAllCallbacks(object group = null)
    {
      // A null group removes every callback, not only ungrouped ones.
      if (group == null)
      {
        for (int i = _callbacks.Count - 1; i >= 0; --i)
        {
          // Lowering the frame bound keeps a DoCallbacks pass in progress from reading past
          // removed entries.
          _lastCallbackThisFrame--;
          _callbacks[i].Dispose();
        }

        _callbacks.Clear();
      }
      else
      {
        for (int i = _callbacks.Count - 1; i >= 0; --i)
        {
          // Groups match by value through object.Equals, so equal boxed numbers or strings count
          // as one group.
          if (Equals(_callbacks[i].Group, group))
          {
            _lastCallbackThisFrame--;
            _callbacks[i].Dispose();
            _callbacks.RemoveAt(i);
          }
        }
      }
    }

    // Some things can take a long time, so we don't want the time that used to the following frame.
    public void ResetTimer()
    {
      _lastTick = _timer.Milliseconds;
    }

    public bool IsGroupInUse(object group)
    {
      foreach (Callback c in _callbacks)
      {
        if (Equals(c.Group, group))
          return true;
      }

      return false;
    }

    // --- Loop through each callback checking what ticks to perform...
    // --- if ticks is unassigned it uses the time elapsed since the last call
    // --- returns true if the callback list has been left empty
    public bool DoCallbacks(double? ticks = null, object callbackData = null)
    {
      var groupCompletedIds = new HashSet<object>();
      var inProgressGroupIds = new HashSet<object>();
      bool blocking = false;

      double dTicks;
      if (ticks is { } someTicks)
      {
        dTicks = someTicks;
      }
      else
      {
        double tick = _timer.Milliseconds;
        // Only timer-based calls advance _lastTick. An explicit ticks value leaves the elapsed
        // time to be counted by the next timer-based call.
        dTicks = tick - _lastTick;
        _lastTick = tick;
      }

      // Speed scales all elapsed time. 2 runs twice as fast and 0 freezes timed callbacks.
      dTicks *= _speed;
      // Callbacks added during this pass are appended beyond this bound, so they first run next
      // frame.
      _lastCallbackThisFrame = _callbacks.Count;

      for (int i = 0; i < _lastCallbackThisFrame && i < _callbacks.Count; i++)
      {
        Callback callback = _callbacks[i];
        callbackData = callback.CallbackData;
        object group = callback.Group;
        bool localBlocking = blocking;

        bool remove = false;
        if (group != null)
        {
          // Skip groups that are already blocked this frame
          if (groupCompletedIds.Contains(group))
            continue;
          // Grouped callbacks ignore ungrouped blocking and see only their own group's progress.
          localBlocking = inProgressGroupIds.Contains(group);
        }

        // Fire the callback
        if (callback.CallbackMethod != null && callback.CallbackMethod(dTicks, callbackData, localBlocking))
        {
          //remove callback since it has completed
          if (i < _callbacks.Count)
            _callbacks.RemoveAt(i);
          remove = true;
          i--;
          _lastCallbackThisFrame--;
        }
        else if (group != null)
          inProgressGroupIds.Add(group);
        else
          blocking = true;


        // Check for Abort events
        if (callback.AbortMethod != null && callback.AbortMethod(callbackData))
        {
          // An abort from an ungrouped callback passes a null group, which clears the whole list.
          RemoveAllCallbacks(group);
        }
        else
        {
          // Check for anyone complaining they have things in progress
          bool groupAlreadyBlocking = false;
          if (callback.BlockingMethod != null && callback.BlockingMethod(callbackData))
            groupAlreadyBlocking = true;

          if (callback.BlockingMethod == null && callback.Blocking)
            groupAlreadyBlocking = true;

          if (groupAlreadyBlocking)
          {
            // A blocking ungrouped callback stops the rest of this frame. A blocking grouped one
            // only makes later members of its group skip this frame.
            if (group == null)
            {
              if (!remove)
                break;
              callback.Dispose();
              break;
            }

            groupCompletedIds.Add(group);
          }
        }

        if (remove)
          callback.Dispose();
      }

      return _callbacks.Count == 0;
    }


    private readonly IPubTimer _timer;
    private double _lastTick;
    private double _speed;
    private int _lastCallbackThisFrame;
    private readonly List<Callback> _callbacks = []; // These have to remain in the exact order they were added to the array.
  }
}
