using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Host;
using Peldelix.Models;

namespace Peldelix.Level;

/// <summary>
/// Roof footprints of tracked building entities, built from the model
/// bounds of each entity's interior meshes, for "is this point under a
/// roof" queries.
/// </summary>
public static partial class Engine_ClassicRoofs
{
    /// <summary>
    /// Caps Build's output only. CollectRoofsInBox has no cap.
    /// </summary>
    public const int MaxRoofs = 128;

    // slack added around every query box
    const float Widen = 10f;

    const float MinSide = 1f;
    const float MaxSide = 150f;

    sealed class Building
    {
        // the entity's node; the building is dropped once it leaves the tree
        public required Node3D Node;
        // the world the boxes below were transformed by
        public Transform3D CachedWorld;
        public bool HasCachedWorld;
        // model-space boxes, one per interior mesh
        public readonly List<(Vector3 Min, Vector3 Max)> Boxes = [];
        // world-space bounds with their roofs
        public readonly List<(Vector3 Min, Vector3 Max, Roof Roof)> CachedRoofs = [];
    }

    static readonly Dictionary<uint, Building> Buildings = [];
    // model box by mesh hash (null = no box), resolved once per hash
    static readonly Dictionary<uint, (Vector3 Min, Vector3 Max)?> ModelBoxes = [];
    // keys to drop after the sweep (outside its enumeration)
    static readonly List<uint> Gone = [];

    // the roofs collected by the last Build
    public static readonly List<Roof> Roofs = [];

    public struct Roof
    {
        // footprint corners
        public Vector2 C0, C1, C2, C3;
        public float Top;
        // their bounds
        public Vector3 Min, Max;

        /// <summary>
        /// Any index other than 0, 1 or 2 yields C3.
        /// </summary>
        public readonly Vector2 Corner(int i) => i switch
        {
            0 => C0,
            1 => C1,
            2 => C2,
            _ => C3,
        };
    }

    /// <summary>
    /// Counts tracked buildings, not roofs.
    /// </summary>
    public static int Count => Buildings.Count;

    // counted on every change to the tracked set
    public static int Version { get; private set; }

    /// <summary>
    /// Replaces an entity's boxes from its interior meshes, or forgets it
    /// when it has none.
    /// </summary>
    public static void Track(uint entity, Node3D node)
    {
        uint[] meshes = HostBridge.GetEntityInteriorMeshes(entity);
        // An entity with no interior meshes is forgotten. Version moves only if it was tracked.
        if (meshes.Length == 0)
        {
            if (Buildings.Remove(entity))
            {
                Version++;
            }
            return;
        }
        Building building = new() { Node = node };
        foreach (uint hash in meshes)
        {
            if (BoxOf(hash) is { } corners)
            {
                building.Boxes.Add(corners);
            }
        }
        // If no mesh yields a box, nothing is stored, and any earlier entry for the entity stays.
        if (building.Boxes.Count > 0)
        {
            // The new Building has no cached world, so its roofs are rebuilt on next use.
            Buildings[entity] = building;
            Version++;
        }
    }

    // model box of a mesh hash from its file bounding box, cached
    static (Vector3 Min, Vector3 Max)? BoxOf(uint hash)
    {
        // Null results are cached too, so an unresolvable hash is read only once.
        if (ModelBoxes.TryGetValue(hash, out (Vector3 Min, Vector3 Max)? known))
        {
            return known;
        }
        (Vector3 min, Vector3 max)? box = null;
        if (Engine_PropModelIndex.Resolve(hash) is string path
            && Engine_BnkMeshLoader.ReadBytes(path) is byte[] bytes
            && Engine_MdlData.TryParseInfo(bytes, path, out MdlInfo info, out string _)
            && info.FileBoundingBox.Length == 6)
        {
            float[] e = info.FileBoundingBox;
            Vector3 a = new(e[0], e[1], e[2]);
            Vector3 b = new(e[3], e[4], e[5]);
            // Sorts per axis, so corner order in the file doesn't matter. For example, (5,0,-2)
            // and (1,3,4) give min (1,0,-2) and max (5,3,4).
            box = (new Vector3(System.MathF.Min(a.X, b.X), System.MathF.Min(a.Y, b.Y), System.MathF.Min(a.Z, b.Z)),
                new Vector3(System.MathF.Max(a.X, b.X), System.MathF.Max(a.Y, b.Y), System.MathF.Max(a.Z, b.Z)));
        }
        ModelBoxes[hash] = box;
        return box;
    }

    /// <summary>
    /// Builds this sweep's roof list, culled to the query box widened by
    /// Widen. Buildings whose node left its tree are dropped here.
    /// </summary>
    public static void Build(Vector3 queryMin, Vector3 queryMax, Vector3 eye)
    {
        Roofs.Clear();
        // For example, a query minimum X of 0 becomes -10.
        queryMin -= new Vector3(Widen, Widen, Widen);
        queryMax += new Vector3(Widen, Widen, Widen);
        Gone.Clear();
        // Dead entries go to Gone because the dictionary can't be changed while it is enumerated.
        foreach ((uint entity, Building building) in Buildings)
        {
            if (!GodotObject.IsInstanceValid(building.Node)
              || !building.Node.IsInsideTree())
            {
                Gone.Add(entity);
                continue;
            }
            EnsureCachedWorld(building);
            for (int i = 0; i < building.CachedRoofs.Count; i++)
            {
                // Only leaves this building's loop. The sweep still visits every building, so dead
                // ones are still dropped after the cap is hit.
                if (Roofs.Count >= MaxRoofs)
                {
                    break;
                }
                (Vector3 lo, Vector3 hi, Roof roof) = building.CachedRoofs[i];
                // The overlap test is inclusive: boxes that only touch still count.
                if (hi.X < queryMin.X || lo.X > queryMax.X
                  || hi.Y < queryMin.Y || lo.Y > queryMax.Y
                  || hi.Z < queryMin.Z || lo.Z > queryMax.Z)
                {
                    continue;
                }
                Roofs.Add(roof);
            }
        }
        if (Gone.Count > 0)
        {
            foreach (uint entity in Gone)
            {
                Buildings.Remove(entity);
            }
            // One bump per sweep, however many buildings were dropped.
            Version++;
        }
        // the first roof above the eye moves to the front
        for (int i = 1; i < Roofs.Count; i++)
        {
            // Z is up here: Top is compared with eye.Z, and the footprint is tested at eye X,Y. If
            // no later roof covers the eye, the order is left as collected.
            if (Roofs[i].Top > eye.Z && Contains(Roofs[i], new Vector2(eye.X, eye.Y)))
            {
                (Roofs[i], Roofs[0]) = (Roofs[0], Roofs[i]);
                break;
            }
        }
    }

    /// <summary>
    /// Rebuilds a building's roofs when its node moved: each model box is taken to the guest's
    /// world (model Z-up to the node's space, then Godot to guest: x negated, y and z swapped),
    /// its top face becomes the footprint, counter-clockwise, and the highest corner the top.
    /// Boxes whose footprint side is under MinSide or over MaxSide make no roof.
    /// </summary>
    static void EnsureCachedWorld(Building building)
    {
        Transform3D world = building.Node.GlobalTransform;
        if (building.HasCachedWorld && building.CachedWorld.IsEqualApprox(world))
        {
            return;
        }
        building.CachedWorld = world;
        building.HasCachedWorld = true;
        building.CachedRoofs.Clear();
        Span<Vector3> guest = stackalloc Vector3[8];
        foreach ((Vector3 min, Vector3 max) in building.Boxes)
        {
            for (int i = 0; i < 8; i++)
            {
                // Model space is Z-up; the mesh stands in its node Y-up as (x, z, -y).
                Vector3 model = new((i & 1) == 0 ? min.X : max.X, (i & 2) == 0 ? min.Y : max.Y, (i & 4) == 0 ? min.Z : max.Z);
                Vector3 godot = world * new Vector3(model.X, model.Z, -model.Y);
                guest[i] = new Vector3(-godot.X, godot.Z, godot.Y);
            }
            // Corners 4 to 7 are the model box's top face, in the order (min,min), (max,min),
            // (min,max), (max,max); 4, 5, 7, 6 walks its outline.
            Roof roof = new()
            {
                C0 = new Vector2(guest[4].X, guest[4].Y),
                C1 = new Vector2(guest[5].X, guest[5].Y),
                C2 = new Vector2(guest[7].X, guest[7].Y),
                C3 = new Vector2(guest[6].X, guest[6].Y),
            };
            float sideA = roof.C0.DistanceTo(roof.C1), sideB = roof.C1.DistanceTo(roof.C2);
            if (sideA < MinSide || sideB < MinSide || sideA > MaxSide || sideB > MaxSide)
            {
                continue;
            }
            // A mirrored world turns the outline clockwise; Contains needs it counter-clockwise.
            if ((roof.C1 - roof.C0).Cross(roof.C2 - roof.C1) < 0)
            {
                (roof.C1, roof.C3) = (roof.C3, roof.C1);
            }
            Vector3 lo = guest[0], hi = guest[0];
            for (int i = 1; i < 8; i++)
            {
                lo = lo.Min(guest[i]);
                hi = hi.Max(guest[i]);
            }
            roof.Top = hi.Z;
            roof.Min = lo;
            roof.Max = hi;
            building.CachedRoofs.Add((lo, hi, roof));
        }
    }

    public static bool Contains(in Roof roof, Vector2 p)
    {
        // convex footprint: inside when on one side of every edge
        for (int i = 0; i < 4; i++)
        {
            // "& 3" wraps corner 3 back to corner 0.
            Vector2 a = roof.Corner(i), b = roof.Corner((i + 1) & 3);
            // Points on an edge count as inside. A point is outside once it lies to the right of
            // any edge. So the corners must run counter-clockwise, for example
            // (0,0),(1,0),(1,1),(0,1).
            if ((b.Y - a.Y) * (p.X - a.X) - (b.X - a.X) * (p.Y - a.Y) > 0)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>Roof footprints whose bounds meet the box, any height</summary>
    public static void CollectRoofsInBox(Vector3 queryMin, Vector3 queryMax,
        List<Roof> destination)
    {
        destination.Clear();
        // Unlike Build, there is no widening and no cap here, and dead buildings are skipped but
        // not removed.
        foreach ((uint _, Building building) in Buildings)
        {
            if (!GodotObject.IsInstanceValid(building.Node)
              || !building.Node.IsInsideTree())
            {
                continue;
            }
            EnsureCachedWorld(building);
            for (int i = 0; i < building.CachedRoofs.Count; i++)
            {
                (Vector3 lo, Vector3 hi, Roof roof) = building.CachedRoofs[i];
                if (hi.X < queryMin.X || lo.X > queryMax.X
                  || hi.Y < queryMin.Y || lo.Y > queryMax.Y
                  || hi.Z < queryMin.Z || lo.Z > queryMax.Z)
                {
                    continue;
                }
                destination.Add(roof);
            }
        }
    }

    /// <summary>
    /// For example, (1,2,3) becomes (1,3,-2).
    /// </summary>
    static Vector3 FileToModel(Vector3 file) => new(file.X, file.Z, -file.Y);
    /// <summary>
    /// For example, (1,2,3) becomes (-1,3,2).
    /// </summary>
    static Vector3 ToGuest(Vector3 godot) => new(-godot.X, godot.Z, godot.Y);
}
