using System;
using Godot;

namespace Peldelix.Physics;

/// <summary>
/// A cloth piece's simulation state.  Kept separate from its asset so the
/// asset stays immutable shared data.
/// </summary>
public sealed class ClothInstance
{
    public PhysVec4[] PosPrev { get; set; } = Array.Empty<PhysVec4>();

    public PhysVec4[] PosCur { get; set; } = Array.Empty<PhysVec4>();

    public PhysVec4[] SkinTarget { get; set; } = Array.Empty<PhysVec4>();

    public PhysVec4[] VertexNormals { get; set; } = Array.Empty<PhysVec4>();

    public PhysVec4[] Tangents { get; set; } = Array.Empty<PhysVec4>();

    public PhysVec4[] CollidedFlags { get; set; } = Array.Empty<PhysVec4>();

    public PhysVec4[] BoneMatrices { get; set; } = Array.Empty<PhysVec4>();

    public PhysMat4[] BonePoses { get; set; } = Array.Empty<PhysMat4>();

    /// <summary>
    /// ResetToSkinned skins through the driver only when this is true.
    /// </summary>
    public bool HasBones => BoneMatrices.Length != 0;

    public PhysMat4 XformPrev;
    public PhysMat4 XformCur;
    public PhysVec4 WindDirWorld;
    public PhysVec4 GravityDirWorld;
    public PhysVec4 BoundsSphere;
    public PhysVec4 BoundsMin;
    public PhysVec4 BoundsMax;

    public float PrevDt { get; set; } = 0.0f;

    public int RelaxIterations { get; set; }

    public float Residual { get; set; }

    public float LodWeight { get; set; } = 1.0f;

    public bool LutPerStep { get; set; }

    public float LastMoveSquared { get; set; }

    public int StillSteps { get; set; }

    public int CollidedVertices { get; set; }

    public SphereCollider[] Spheres { get; set; } = Array.Empty<SphereCollider>();

    public PlaneCollider[] Planes { get; set; } = Array.Empty<PlaneCollider>();

    public CapsuleCollider[] Capsules { get; set; } = Array.Empty<CapsuleCollider>();

    public BoxCollider[] Boxes { get; set; } = Array.Empty<BoxCollider>();

    public PhysVec4[] ForceWeight { get; set; } = Array.Empty<PhysVec4>();

    public PhysVec4[] BlendWeight { get; set; } = Array.Empty<PhysVec4>();

    // The LUT tracks the run's timestep and global scale across calls.
    public float LutScale { get; set; } = float.NaN;

    /// <summary>
    /// NaN compares unequal to every value, itself included, so any first scale or timestep differs
    /// from these.
    /// </summary>
    public float LutDt { get; set; } = float.NaN;

    public ClothAsset? Asset { get; set; }

    /// <summary>
    /// Both transforms start as identity, so XformPrev equals XformCur until one is set.
    /// </summary>
    public static ClothInstance Create()
    {
        ClothInstance instance = new ()
        {
            WindDirWorld    = PhysVec4.Zero,
            GravityDirWorld = new PhysVec4(0, 0, -9.8f, 0), // gravity_dir seeded to (0,0,-9.8)
            BoundsSphere    = PhysVec4.Zero,
            PrevDt          = 0.0f,
        };
        Engine_PhysicsMatrix.LoadIdentity(ref instance.XformPrev);
        Engine_PhysicsMatrix.LoadIdentity(ref instance.XformCur);
        return instance;
    }

    /// <summary>
    /// Binds a pre-converted asset, allocates the per-vertex state, copies its
    /// colliders and resets to the skinned rest shape.
    /// </summary>
    public void Bind(ClothAsset asset)
    {
        Asset = asset;

        // Per-vertex arrays are sized from asset.VertexCount and start zeroed. Any earlier state
        // is dropped.
        int count = asset.VertexCount;
        PosPrev       = new PhysVec4[count];
        PosCur        = new PhysVec4[count];
        SkinTarget    = new PhysVec4[count];
        VertexNormals = new PhysVec4[count];
        Tangents      = new PhysVec4[count];
        CollidedFlags = new PhysVec4[count];

        // Instance-owned arrays, so the solver can replace entries without touching the shared
        // asset's arrays.
        Spheres  = (SphereCollider[])asset.Spheres.Clone();
        Planes   = (PlaneCollider[])asset.Planes.Clone();
        Capsules = (CapsuleCollider[])asset.Capsules.Clone();
        Boxes    = (BoxCollider[])asset.Boxes.Clone();

        // Must come after the allocations above, since it writes into them and copies the
        // colliders over.
        ResetToSkinned();
    }

    /// <summary>
    /// Snaps prev = cur = the skinned rest pose with no lag, and refreshes
    /// normals and tangents.
    ///
    /// "Skinned" means through the driver when the asset carries one and bone
    /// matrices are present; otherwise the file's <see cref="ClothAsset.BindPos"/>
    /// is used as it is.
    /// </summary>
    public void ResetToSkinned()
    {
        if (Asset == null)
        {
            return;
        }

        var rest = Asset.BindPos;
        if (Asset.Driver != null && Asset.Driver.IndexStride > 0 && HasBones)
        {
            // SkinTarget then serves as the rest pose. The loop below reads rest[i] before writing
            // SkinTarget[i] at the same index, so each value is read before it is overwritten.
            Engine_ClothSolver.SkinDriverPositions(Asset.Driver, SkinTarget, Asset.BindPos, BoneMatrices);
            rest = SkinTarget;
        }

        // Stops at the shorter array, so vertices beyond the rest pose keep their current values.
        for (int i = 0; i < PosCur.Length && i < rest.Length; i++)
        {
            ref var p = ref rest[i];
            var q             = PhysVec4.One;
            PosCur[i]         = PhysVec4.KeepXyzTakeW(in p, in q);
            PosPrev[i]        = PosCur[i];
            SkinTarget[i]     = PosCur[i];
        }

        // Restores the colliders from the asset, undoing per-instance changes. The lengths match
        // because Bind cloned these arrays.
        Array.Copy(Asset.Spheres,  Spheres,  Spheres.Length);
        Array.Copy(Asset.Planes,   Planes,   Planes.Length);
        Array.Copy(Asset.Capsules, Capsules, Capsules.Length);
        Array.Copy(Asset.Boxes,    Boxes,    Boxes.Length);

        Array.Clear(CollidedFlags, 0, CollidedFlags.Length);

        Engine_ClothSolver.ComputeNormals(this);
        Engine_ClothSolver.Finalise(this);

        // A zero previous timestep and matching transforms mean no motion is carried over from
        // before the snap.
        PrevDt    = 0.0f;
        XformPrev = XformCur;
    }
}
