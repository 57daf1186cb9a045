/*
 * Fixes one process frame number across nested Begin scopes. The outermost Begin captures the
 * frame, and inner ones only raise the depth. Current returns the captured number until every
 * Latch is disposed, then reads the engine again.
 */
using System;
using Godot;

namespace Peldelix.Core;

public static class Engine_ProcessFrame
{
    private static ulong _frame;

    private static int _depth;

    public static ulong Current => _depth > 0 ? _frame : Engine.GetProcessFrames();

    public static bool Latched => _depth > 0;

    public static Latch Begin() => Begin(Engine.GetProcessFrames());

    internal static Latch Begin(ulong frame)
    {
        if (_depth++ == 0)
            _frame = frame;
        return default;
    }

    public readonly struct Latch : IDisposable
    {
        public void Dispose()
        {
            if (_depth > 0)
                _depth--;
        }
    }
}
