/*
 * Batches static shadow-caster geometry into one merged mesh per grid cell, keyed by X/Z cell and
 * layer mask, so many casters render through a single RenderingServer instance. Join and Leave
 * change membership and timestamp the cell. Pump, called each frame, advances the frame counter,
 * swaps in finished background builds and starts new ones. Build runs off the main thread on a
 * snapshot of member data and produces up to three surfaces, one per geometry level, plus each
 * member's vertex starts. Swap installs the result and switches members off their own instances;
 * Show and Write then hide a member by zeroing its vertex region in place.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Godot;
using Peldelix.Core;
using Peldelix.Entities;

namespace Peldelix.Models;

/// <summary>
/// Static shadow casters grouped into world cells.
///
/// A cell owns one RenderingServer instance. Membership changes mark it dirty; a complete background
/// rebuild starts after a quiet period or once a change has been waiting too long, and is swapped in on
/// the main thread. Visibility changes rewrite the member's vertex regions on the main thread.
/// </summary>
public static class Engine_ClassicCasterCells
{
    /// <summary>
    /// Cell edge length on X and Z: a caster at X = 70 falls in cell floor(70 / 32) = 2, whose
    /// origin X is 64.
    /// </summary>
    private const float CellSize = 32.0f;
    /// <summary>
    /// Pump starts a build once 15 frames pass without a new change, or once 120 frames pass since
    /// the first unbuilt change, even if changes keep coming.
    /// </summary>
    private const int QuietFrames = 15;
    private const int StaleFrames = 120;
    /// <summary>
    /// Bytes per vertex in a built surface, matching the three-float Vector3 data that Write
    /// uploads; Build rejects any surface whose stride differs, and Write multiplies vertex starts
    /// by it.
    /// </summary>
    private const int Stride = 12;
    /// <summary>
    /// The layer mask is part of the key, so casters on different layers in the same area get
    /// separate cells.
    /// </summary>
    private static readonly Dictionary<(int X, int Z, uint Layers), Cell> Cells = new();
    /// <summary>
    /// Set by every Join; Swap places new cell instances in this world's scenario, falling back to
    /// Engine_ClassicCasters.World when it is null.
    /// </summary>
    private static World3D _world;
    /// <summary>
    /// Advanced only by Pump; Dirty and FirstDirty store its values.
    /// </summary>
    private static long _frame;
    public static int BuiltMembers { get; private set; }
    public static int Builds { get; private set; }
    public static int CellCount => Cells.Count;

    internal sealed class Member
    {
        internal required Rid Own;
        /// <summary>
        /// Base put onto Own when the member is first built; without it, Own is hidden instead.
        /// </summary>
        internal Rid Kept;
        internal required Engine_ClassicCasterMerge.Group[] Geometry;
        internal required Transform3D World;
        /// <summary>
        /// Optional per-copy transforms applied after World; null means a single copy.
        /// </summary>
        internal Transform3D[] Instances;
        internal required Cell Cell;
        /// <summary>
        /// First vertex of this member in each level's surface, copied from the last successful
        /// build.
        /// </summary>
        internal readonly int[] Start = new int[3];
        public bool Built { get; internal set; }
        internal bool Shown;
        /// <summary>
        /// Set by Leave so a build already in flight can zero this member's region when it is
        /// swapped in.
        /// </summary>
        internal bool Left;
        public bool HasKept => Kept.IsValid;
    }

    internal sealed class Cell
    {
        public required (int X, int Z, uint Layers) Key;
        public required Vector3 Origin;
        public Rid Instance;
        public ArrayMesh Mesh;
        public Task<Result> Building;
        /// <summary>
        /// Members and their Shown flags at Start, aligned index by index with Result.Starts.
        /// </summary>
        public List<(Member Member, bool Shown)> Snapshot;
        public readonly List<Member> Members = new();
        /// <summary>
        /// Surface index per level, or -1 where the last build had no vertices for that level.
        /// </summary>
        public readonly int[] SurfaceOf = { -1, -1, -1 };
        /// <summary>
        /// Frame of the latest membership change, -1 when clean; FirstDirty is the earliest change
        /// since the last Start.
        /// </summary>
        public long Dirty = -1;
        public long FirstDirty = -1;
        /// <summary>
        /// Built members currently shown; the cell instance is visible only while this is above
        /// zero.
        /// </summary>
        public int ShownBuilt;
    }

    internal sealed class Result
    {
        public required ArrayMesh Mesh;
        public required int[] SurfaceOf;
        public required int[][] Starts;
    }

    /// <summary>
    /// Adds a caster to the cell containing `at` (only X and Z count), creating the cell on first
    /// use, and marks it dirty; the member stays unbuilt until a build that includes it is swapped
    /// in.
    /// </summary>
    internal static Member Join(Rid own, Engine_ClassicCasterMerge.Group[] geometry, Rid kept,
        Transform3D world, Transform3D[] instances, Vector3 at, uint layers, bool shown, World3D scene)
    {
        _world = scene;
        (int x, int z) = ((int) Mathf.Floor(at.X / CellSize), (int) Mathf.Floor(at.Z / CellSize));
        (int X, int Z, uint Layers) key = (x, z, layers);
        if (!Cells.TryGetValue(key, out Cell cell))
        {
            cell = new Cell { Key = key, Origin = new Vector3(x * CellSize, 0, z * CellSize) };
            Cells[key] = cell;
        }

        Member member = new()
        {
            Own = own, Kept = kept, Geometry = geometry, World = world, Instances = instances,
            Cell = cell, Shown = shown
        };
        cell.Members.Add(member);
        cell.Dirty = _frame;
        // Keeps the earliest change so StaleFrames caps how long a busy cell waits.
        cell.FirstDirty = cell.FirstDirty < 0 ? _frame : cell.FirstDirty;
        return member;
    }

    internal static void Show(Member member, bool shown)
    {
        if (member.Shown == shown) return;
        member.Shown = shown;
        // An unbuilt member has no region in the mesh yet; Swap compares this flag with the
        // snapshot and writes any difference.
        if (!member.Built) return;

        Cell cell = member.Cell;
        Write(cell, member, shown);
        cell.ShownBuilt += shown ? 1 : -1;
        RenderingServer.InstanceSetVisible(cell.Instance, cell.ShownBuilt > 0);
    }

    /// <summary>
    /// Does not mark the cell dirty: a built member's region stays in the mesh, zeroed if it was
    /// shown, until another change triggers a rebuild.
    /// </summary>
    internal static void Leave(Member member)
    {
        Cell cell = member.Cell;
        member.Left = true;
        cell.Members.Remove(member);
        if (member.Built)
        {
            member.Built = false;
            BuiltMembers--;
            if (member.Shown)
            {
                Write(cell, member, false);
                cell.ShownBuilt--;
                RenderingServer.InstanceSetVisible(cell.Instance, cell.ShownBuilt > 0);
            }
        }

        // A cell with a pending build is kept so its Swap still runs; Pump frees it afterwards if
        // it is still empty.
        if (cell.Members.Count == 0 && cell.Building is null) Free(cell);
    }

    public static void Pump()
    {
        _frame++;
        List<Cell> emptied = null;
        foreach (Cell cell in Cells.Values)
        {
            Task<Result> task = cell.Building;
            if (task is not null && task.IsCompleted)
            {
                // A faulted or cancelled task is passed as null, so Swap only clears the build
                // state and warns.
                Swap(cell, task.IsCompletedSuccessfully ? task.Result : null);
                // Freed after the loop, since removing from Cells while enumerating its values
                // would throw.
                if (cell.Members.Count == 0) (emptied ??= new List<Cell>()).Add(cell);
            }

            // Can start again in the same frame a build finished if changes arrived meanwhile.
            if (cell.Building is null && cell.Dirty >= 0
                && (_frame - cell.Dirty >= QuietFrames || _frame - cell.FirstDirty >= StaleFrames))
                Start(cell);
        }

        if (emptied is not null)
            foreach (Cell cell in emptied) Free(cell);
    }

    /// <summary>
    /// Frees cell instances only; BuiltMembers is zeroed while Builds keeps counting.
    /// </summary>
    public static void Clear()
    {
        foreach (Cell cell in Cells.Values)
            if (cell.Instance.IsValid) RenderingServer.FreeRid(cell.Instance);
        Cells.Clear();
        BuiltMembers = 0;
    }

    private static void Start(Cell cell)
    {
        // Clearing before the snapshot means any change made during the build marks the cell dirty
        // again and causes another build.
        cell.Dirty = cell.FirstDirty = -1;
        List<(Member, bool)> snapshot = new(cell.Members.Count);
        // Build reads only this list, not the live Members collection, which the main thread may
        // change meanwhile.
        List<(Engine_ClassicCasterMerge.Group[], Transform3D, Transform3D[], bool)> input = new(cell.Members.Count);
        foreach (Member member in cell.Members)
        {
            snapshot.Add((member, member.Shown));
            input.Add((member.Geometry, member.World, member.Instances, member.Shown));
        }

        cell.Snapshot = snapshot;
        ShaderMaterial[] materials =
        {
            Engine_ClassicCasterMerge.DepthMaterial(0),
            Engine_ClassicCasterMerge.DepthMaterial(1),
            Engine_ClassicCasterMerge.DepthMaterial(2)
        };
        Vector3 origin = cell.Origin;
        cell.Building = Task.Run(() => Build(origin, input, materials));
    }

    /// <summary>
    /// Each level takes two passes: one counts vertices and indices over all members and copies,
    /// one fills the arrays. Returns null if no level has vertices or a surface's stride differs
    /// from Stride.
    /// </summary>
    private static Result Build(Vector3 origin, List<(Engine_ClassicCasterMerge.Group[] Geometry,
        Transform3D World, Transform3D[] Instances, bool Shown)> input, ShaderMaterial[] materials)
    {
        ArrayMesh mesh = new();
        int[] surfaceOf = { -1, -1, -1 };
        int[][] starts = new int[input.Count][];
        for (int i = 0; i < input.Count; i++) starts[i] = new int[3];
        Vector3 min = new(float.MaxValue, float.MaxValue, float.MaxValue);
        Vector3 max = -min;

        for (int level = 0; level < 3; level++)
        {
            int vertices = 0;
            int indices = 0;
            foreach ((Engine_ClassicCasterMerge.Group[] geometry, _, Transform3D[] group, _) in input)
            {
                Engine_ClassicCasterMerge.Group source = geometry[level];
                if (source is null) continue;
                // A member with three copies of an 8-vertex group adds 24 vertices.
                int instances = group?.Length ?? 1;
                vertices += source.Positions.Length * instances;
                indices += source.Indices.Length * instances;
            }

            if (vertices == 0) continue;
            Vector3[] positions = new Vector3[vertices];
            int[] geometryIndices = new int[indices];
            List<(int, int[], List<(float, int[])>)> levels = new();
            int vertex = 0;
            int index = 0;
            for (int i = 0; i < input.Count; i++)
            {
                (Engine_ClassicCasterMerge.Group[] geometry, Transform3D world, Transform3D[] group, bool shown) = input[i];
                Engine_ClassicCasterMerge.Group source = geometry[level];
                if (source is null) continue;
                // Levels a member lacks keep a start of 0; Write skips them because the group is
                // null.
                starts[i][level] = vertex;
                int instances = group?.Length ?? 1;
                for (int j = 0; j < instances; j++)
                {
                    Transform3D transform = (group is null ? world : world * group[j]).Translated(-origin);
                    for (int k = 0; k < source.Positions.Length; k++)
                    {
                        Vector3 p = transform * source.Positions[k];
                        // Hidden members still occupy their region, filled with zeros so Show can
                        // restore it in place; the bounds still include their real positions.
                        positions[vertex + k] = shown ? p : Vector3.Zero;
                        min = min.Min(p);
                        max = max.Max(p);
                    }

                    for (int k = 0; k < source.Indices.Length; k++)
                        geometryIndices[index + k] = vertex + source.Indices[k];
                    foreach ((int Start, int[] Indices, List<(float Floor, int[] Indices)> Below) lod in source.Levels)
                        levels.Add((vertex + lod.Start, lod.Indices, lod.Below));
                    vertex += source.Positions.Length;
                    index += source.Indices.Length;
                }
            }

            Godot.Collections.Array arrays = new();
            arrays.Resize((int) Mesh.ArrayType.Max);
            arrays[(int) Mesh.ArrayType.Vertex] = positions;
            arrays[(int) Mesh.ArrayType.Index] = geometryIndices;
            Engine_ArrayMeshes.AddSurface(mesh, Mesh.PrimitiveType.Triangles, arrays, null,
                Engine_ShadowProxy.MergedLods(levels), default);
            int surface = mesh.GetSurfaceCount() - 1;
            mesh.SurfaceSetMaterial(surface, materials[level]);
            var format = mesh.SurfaceGetFormat(surface);
            // One mismatched surface discards the whole result.
            if (RenderingServer.MeshSurfaceGetFormatVertexStride((RenderingServer.ArrayFormat)format, vertices) != Stride) return null;
            surfaceOf[level] = surface;
        }

        // Min is still at MaxValue only when no level produced vertices.
        if (min.X > max.X) return null;
        // Zeroed vertices sit at the cell-local origin, so the box is widened to contain it: min
        // (2,0,3) and max (10,5,9) give a box from (0,0,0) with size (10,5,9).
        mesh.CustomAabb = new Aabb(min.Min(Vector3.Zero), max.Max(Vector3.Zero) - min.Min(Vector3.Zero));
        return new Result { Mesh = mesh, SurfaceOf = surfaceOf, Starts = starts };
    }

    private static void Swap(Cell cell, Result result)
    {
        List<(Member Member, bool Shown)> members = cell.Snapshot;
        // Cleared before the failure check so a failed build still lets Pump start another.
        cell.Building = null;
        cell.Snapshot = null;
        if (result is null)
        {
            GD.PushWarning($"[classic] caster cell {cell.Key} not built; its {cell.Members.Count} members cast alone");
            return;
        }

        Builds++;

        // The instance is created on the first successful build and reused by later ones.
        if (!cell.Instance.IsValid)
        {
            cell.Instance = RenderingServer.InstanceCreate();
            RenderingServer.InstanceSetScenario(cell.Instance,
                (_world ?? Engine_ClassicCasters.World).Scenario);
            RenderingServer.InstanceSetLayerMask(cell.Instance, cell.Key.Layers);
            RenderingServer.InstanceGeometrySetCastShadowsSetting(cell.Instance,
                RenderingServer.ShadowCastingSetting.DoubleSided);
            RenderingServer.InstanceSetTransform(cell.Instance, new Transform3D(Basis.Identity, cell.Origin));
        }

        ArrayMesh previous = cell.Mesh;
        cell.Mesh = result.Mesh;
        result.SurfaceOf.CopyTo(cell.SurfaceOf, 0);
        RenderingServer.InstanceSetBase(cell.Instance, result.Mesh.GetRid());
        // The old mesh is disposed only after the instance points at the new one.
        previous?.Dispose();

        int shown = 0;
        for (int i = 0; i < members.Count; i++)
        {
            (Member member, bool wasShown) = members[i];
            // Copied before the Left check so zeroing a departed member targets its region in the
            // new mesh.
            result.Starts[i].CopyTo(member.Start, 0);
            if (member.Left)
            {
                // Its region holds real positions only if it was shown when the snapshot was
                // taken.
                if (wasShown) Write(cell, member, false);
                continue;
            }

            if (!member.Built)
            {
                member.Built = true;
                BuiltMembers++;
                if (member.HasKept) RenderingServer.InstanceSetBase(member.Own, member.Kept);
                else RenderingServer.InstanceSetVisible(member.Own, false);
            }

            // Visibility changed while the build was running; the new mesh still holds the
            // snapshot state.
            if (member.Shown != wasShown) Write(cell, member, member.Shown);
            shown += member.Shown ? 1 : 0;
        }

        cell.ShownBuilt = shown;
        RenderingServer.InstanceSetVisible(cell.Instance, shown > 0);
    }

    /// <summary>
    /// Overwrites the member's region in each level surface with transformed positions, or zeros
    /// when hiding, starting at byte Start × Stride (vertex 40 becomes byte 480). Does nothing
    /// before the first mesh exists.
    /// </summary>
    private static void Write(Cell cell, Member member, bool shown)
    {
        ArrayMesh mesh = cell.Mesh;
        if (mesh is null) return;
        int instances = member.Instances?.Length ?? 1;
        for (int level = 0; level < 3; level++)
        {
            Engine_ClassicCasterMerge.Group source = member.Geometry[level];
            if (source is null || cell.SurfaceOf[level] < 0) continue;
            int vertices = source.Positions.Length;
            Vector3[] positions = new Vector3[vertices * instances];
            if (shown)
                for (int i = 0; i < instances; i++)
                {
                    Transform3D transform = (member.Instances is null ? member.World : member.World * member.Instances[i])
                        .Translated(-cell.Origin);
                    for (int j = 0; j < vertices; j++) positions[i * vertices + j] = transform * source.Positions[j];
                }

            RenderingServer.MeshSurfaceUpdateVertexRegion(mesh.GetRid(), cell.SurfaceOf[level],
                member.Start[level] * Stride, MemoryMarshal.AsBytes(positions.AsSpan()).ToArray());
        }
    }

    private static void Free(Cell cell)
    {
        if (cell.Instance.IsValid)
        {
            RenderingServer.FreeRid(cell.Instance);
            cell.Instance = default;
        }

        cell.Mesh = null;
        Cells.Remove(cell.Key);
    }
}
