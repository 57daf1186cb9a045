/*
 * Keeps one Record per attached child entity, built from the host's list of stated attachments and
 * its grip matrices. Records exist only once Refresh has run: it replaces a record when its ticket
 * or parent changes, fills grips per ticket, and drops children the host no longer states, bumping
 * Version as the set changes. The placement and dummy partials then read and update the solve
 * state stored on each record.
 */
using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Host;

namespace Peldelix.Entities;

/// Child entities hanging off a parent's skeleton.
public sealed partial class Engine_EntityAttachments
{
  /// <summary>
  /// Solve tries per record before giving up, at one per TryPlace call.
  /// </summary>
  private const int MaxAttempts = 240;

  /// <summary>
  /// Bumped when records are added, replaced or retired, and on every Forget, so readers can tell
  /// the set may have changed.
  /// </summary>
  public int Version { get; private set; }

  public Dictionary<uint, Record>.KeyCollection Children => _byChild.Keys;

  /// Host-side caches only. The decoded model skeletons are pure functions
  /// of the title's own files.
  public static void ClearCaches()
  {
    lock (GmdCache) GmdCache.Clear();
  }

  public sealed class Record
  {
    public uint Child, Parent, Ticket;
    public int Index;
    public bool Solved;
    public int Attempts;
    public int Solves;
    public int Disagreements;
    public bool HaveLastGuestBone;

    // The dummy's own grip. A grip is computed once and never retried.
    public Transform3D Grip = Transform3D.Identity;
    public bool HaveGrip;

    public bool DummyResolved;
    public bool DummyFound;
    public string Dummy = "";

    // Focal hand-mount fallback.
    public bool FocalFallback;
    public int Bone = -1;
    public Transform3D Offset = Transform3D.Identity;
    public Transform3D Mount = Transform3D.Identity;
    public float LastResidual = float.NaN;

    public Transform3D LastGuestBone = Transform3D.Identity;

    public bool Compared;
    public int Placements;

    // The composition in effect before this one took over at SwitchTick.
    public Record? Previous;
    public double SwitchTick;
  }

  private readonly Dictionary<uint, Record> _byChild = new();
  /// <summary>
  /// Refilled by the host on each Refresh; it decides which children stay attached.
  /// </summary>
  private readonly List<HostBridge.GuestAttachment> _stated = new();
  /// <summary>
  /// Maps a child id to its ticket and sixteen grip floats; the ticket ties a grip to one
  /// attachment.
  /// </summary>
  private readonly Dictionary<uint, (uint, float[])> _grips = new();

  private static readonly Dictionary<string, Peldelix.Models.Engine_GmdSkeleton?> GmdCache = new();

  public void Refresh()
  {
    // Nothing to do when the host states no attachments and none are held.
    if (HostBridge.GetAttachments(_stated) == 0 && _byChild.Count == 0) return;

    foreach (var e in _stated)
    {
      if (_byChild.TryGetValue(e.Child, out var known))
      {
        // The same ticket and parent keep the existing record and all its solve state.
        if (known.Ticket == e.Ticket && known.Parent == e.Parent) continue;

        _byChild.Remove(e.Child);
      }

      // SwitchTick is the point on the parent's timeline the new composition
      // takes over; earlier frames keep the old.
      int version = Version + 1;
      Version = version;
      // The old record stays reachable through Previous only when it had a grip and the parent is
      // unchanged, so TryPlace can still draw frames before SwitchTick the old way.
      _byChild[e.Child] = new Record
      {
        Child = e.Child, Parent = e.Parent, Ticket = e.Ticket,
        Dummy = e.Dummy, Index = e.Index,
        Previous = known?.HaveGrip == true && known.Parent == e.Parent ? known : null,
        SwitchTick = Peldelix.Core.Engine_TickClock.GuestGameTick,
      };
    }

    bool filled = false;
    foreach (var r in _byChild.Values)
    {
      if (!r.HaveGrip) { filled = true; break; }
    }
    // Grips are requested only while some record lacks one, and applied only on a matching ticket,
    // so a grip for an earlier attachment never lands on its replacement. A non-finite origin
    // leaves HaveGrip false, and the next Refresh asks again.
    if (filled && HostBridge.GetAttachmentGrips(_grips))
    {
      foreach (var (child, (ticket, values)) in _grips)
      {
        if (_byChild.TryGetValue(child, out var r) && r.Ticket == ticket && !r.HaveGrip)
        {
          r.Grip = GripToGodot(values);
          r.HaveGrip = r.Grip.Origin.IsFinite();
        }
      }
    }

    // Equal counts are taken to mean that no child was dropped.
    if (_byChild.Count == _stated.Count) return;
    var live = new HashSet<uint>();
    foreach (var e in _stated)
    {
      live.Add(e.Child);
    }
    var retired = new List<uint>();
    foreach (var child in _byChild.Keys)
    {
      if (!live.Contains(child)) retired.Add(child);
    }
    foreach (var child in retired) _byChild.Remove(child);
    if (retired.Count != 0) Version++;
  }

  /// <summary>
  /// Removes the entity as a child and every record whose parent it is; only direct children go, so
  /// a grandchild's record stays.
  /// </summary>
  public void Forget(uint entity)
  {
    Version++;
    _byChild.Remove(entity);

    var owned = new List<uint>();
    foreach (var (child, record) in _byChild)
    {
      if (record.Parent == entity) owned.Add(child);
    }

    foreach (var child in owned) _byChild.Remove(child);
  }

  public List<Dictionary<string, object?>> Describe(uint parent, Engine_EntitySkeleton? rig)
  {
    var children = new List<Dictionary<string, object?>>();

    foreach (var r in _byChild.Values)
    {
      if (r.Parent != parent) continue;

      children.Add(new Dictionary<string, object?>
      {
        ["child"] = $"{r.Child:X8}", ["dummy"] = r.Dummy, ["ticket"] = r.Ticket,
        ["bone"] = r.Bone, ["boneName"] = rig != null && r.Bone >= 0 ? rig.BoneName(r.Bone) : null,
        ["solved"] = r.Solved, ["offset"] = new[] { r.Offset.Origin.X, r.Offset.Origin.Y, r.Offset.Origin.Z },
        ["offsetMetres"] = float.IsFinite(r.Offset.Origin.Length()) ? r.Offset.Origin.Length() : null,
        ["residual"] = float.IsFinite(r.LastResidual) ? r.LastResidual : null, ["scored"] = r.Solves,
      });
    }

    return children;
  }

  /// The parent currently registered for a child, or 0 when unattached.
  public uint ParentOf(uint child) => _byChild.TryGetValue(child, out var r) ? r.Parent : 0;
  public List<uint> ChildrenOfParent(uint parent)
  {
    var into = new List<uint>();
    ChildrenOfParent(parent, into);
    return into;
  }

  /// <summary>
  /// Clears into first, so a caller can reuse one list across calls.
  /// </summary>
  public void ChildrenOfParent(uint parent, List<uint> into)
  {
    into.Clear();
    foreach (var r in _byChild.Values)
    {
      if (r.Parent == parent) into.Add(r.Child);
    }
  }

  public int Count => _byChild.Count;
}
