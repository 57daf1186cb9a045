using Godot;
using System.Collections.Generic;
using System.Diagnostics;
using Peldelix.Animations;
using Peldelix.Level;

namespace Peldelix.Entities;
/// <summary>Time spent building entity models during a level load, from
/// any thread. Counts only while <see cref="Collecting"/> is set;
/// <see cref="Take"/> returns the report and resets the counters.</summary>
public static class Engine_LoadEntityBuilds
{
    static readonly object Gate = new();
    /// <summary>
    /// Stopwatch tick totals, read and written only under Gate.
    /// </summary>
    static long _meshes, _meshTicks, _composites, _assembleTicks, _textureTicks,
        _lockTicks, _lockWaits, _ormPacks, _ormPackTicks, _ormReused;

    // The slowest builds, longest first.
    static readonly List<(long ticks,string name)> Slowest = new();
    public const int SlowestKept = 5;

    /// <summary>Counting is on only while this is set.</summary>
    public static volatile bool Collecting;

    public static void NoteMesh(string name, long ticks)
    { if(!Collecting) return;
      lock(Gate){_meshes++;_meshTicks+=ticks;KeepIfSlow(ticks,name);} }
    public static void NoteComposite(string name, long assembleTicks, long textureTicks)
    { if(!Collecting) return;
      // A composite is ranked among the slowest by its joining and texture time together.
      lock(Gate){_composites++;_assembleTicks+=assembleTicks;_textureTicks+=textureTicks;KeepIfSlow(assembleTicks+textureTicks,name);} }
    /// <summary>Time one part spent waiting on a model lock before it
    /// could build.</summary>
    public static void NoteLockWait(long ticks)
    { if(!Collecting) return;
      lock(Gate){_lockWaits++;_lockTicks+=ticks;} }
    /// <summary>One composed ORM: either packed, with the time it took,
    /// or reused.</summary>
    public static void NoteOrm(bool reused, long ticks)
    { if(!Collecting) return;
      lock(Gate){ if(reused)_ormReused++; else {_ormPacks++;_ormPackTicks+=ticks;} } }

    /// <summary>
    /// Keeps Slowest in descending order with at most SlowestKept entries; callers hold Gate. A new
    /// entry goes after equal ones. For example, with [9,7,5,3,2] full, a 4 gives [9,7,5,4,3],
    /// while a 1 is dropped.
    /// </summary>
    static void KeepIfSlow(long ticks, string name)
    {
        int at=Slowest.Count;
        while(at>0 && Slowest[at-1].ticks<ticks) at--;
        if(at>=SlowestKept){ return; }
        Slowest.Insert(at,(ticks,name));
        if(Slowest.Count>SlowestKept) Slowest.RemoveAt(SlowestKept);
    }

    public static string Take()
    {
        lock(Gate)
        {
            var sb=new System.Text.StringBuilder();
            sb.Append($"{_meshes} model(s) {Ms(_meshTicks):0} ms, ");
            sb.Append($"{_composites} composite(s) {Ms(_assembleTicks):0} ms joining and {Ms(_textureTicks):0} ms on textures, ");
            sb.Append($"{Ms(_lockTicks):0} ms waiting for model locks ({_lockWaits} ask(s)); slowest:");
            foreach(var s in Slowest) sb.Append($" {s.name} {Ms(s.ticks):0}");
            sb.Append($"; composed ORMs: {_ormPacks} packed {Ms(_ormPackTicks):0} ms, {_ormReused} kept");
            // Clearing happens inside the same lock as the read, so no note lands between the
            // report and the reset.
            _meshes=_meshTicks=_composites=_assembleTicks=_textureTicks=_lockTicks=_lockWaits=_ormPacks=_ormPackTicks=_ormReused=0; Slowest.Clear();
            return sb.ToString();
        }
    }
    /// <summary>
    /// For example, 25,000,000 ticks at a Frequency of 10,000,000 gives 2500 ms.
    /// </summary>
    static double Ms(long ticks) => ticks*1000.0/Stopwatch.Frequency;
}
