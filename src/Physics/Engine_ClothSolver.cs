using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using Vector4 = System.Numerics.Vector4;

namespace Peldelix.Physics;

// ============================================================
//  PeldelixCloth  —  The Cloth Physics Step
//
//  Spring-mass cloth solver.  Per simulated frame:
//
//    1. damping LUT refresh
//    2. rigid-body follow  (previous + current positions)
//    3. Verlet integrate   (retained velocity, gravity, wind)
//    4. skinned-target blend (when the asset has a skin driver)
//    5. spring relax + sphere/plane/capsule/box collision until converged
//    6. weld copy, then bounding sphere + AABB
// ============================================================
public static class Engine_ClothSolver
{
    // ------------------------------------------------------------
    //  Constants.
    // ------------------------------------------------------------
    public const float DampRateHz = 30.0f;           // dt*30: per-second damping rate
    /// <summary>
    /// Exponent base for the per-step blend: at dt = 1/30 the exponent is 1, so entry i is exactly
    /// i/64.
    /// </summary>
    public const float GuestStepRateHz = 30.0f;       // Step rate used by the per-step blend LUT.
    public const float DtRatioClamp = 2.0f;          // Upper limit of the dt / previous-dt ratio.
    public const float ConvergeEps = 0.01f;          // relax loop convergence threshold
    public const float DegenerateEps = 1e-7f;
    public const float CollisionSkin = 0.001f;       // push-out margin past the collider surface
    public const float Inv64 = 1.0f / 64.0f;         // weight-LUT step
    public const float FloatMax = 3.402823466e38f;
    public const int MaxRelaxIterations = 30;
    /// <summary>
    /// 67 force entries reach 66/64 of the scale, and 65 blend entries cover 0/64 to 64/64;
    /// attribute bytes past the last entry are clamped to it by Weight.
    /// </summary>
    public const int ForceWeightEntries = 67;
    public const int BlendWeightEntries = 65;

    // ============================================================
    //  Time-dependent damping LUTs  —  ForceWeight[67], BlendWeight[65]
    //
    //  ForceWeight is rebuilt when the attribute scale changes;
    //  BlendWeight is rebuilt whenever the scale, dt or step mode changes.
    // ============================================================
    public static void UpdateTimeLuts(ClothInstance inst, float dt, float attrScale, bool perStep = false)
    {
        // A wrong-sized table means first use. The NaN sentinels compare unequal to every scale
        // and dt, so both tables are always rebuilt on the next check.
        if (inst.ForceWeight.Length != ForceWeightEntries)
        {
            inst.ForceWeight = new PhysVec4[ForceWeightEntries];
            inst.BlendWeight = new PhysVec4[BlendWeightEntries];
            inst.LutScale = float.NaN;
            inst.LutDt    = float.NaN;
        }
        // A scale change rebuilds ForceWeight and then falls through to rebuild BlendWeight too,
        // because BlendWeight also depends on the scale in non-per-step mode.
        if (attrScale != inst.LutScale)
        {
            for (int i = 0; i < ForceWeightEntries; i++)
            {
                // Linear ramp: with attrScale 1, entry 32 is 0.5 and entry 64 is 1.0; entries 65
                // and 66 exceed 1.
                inst.ForceWeight[i] = PhysVec4.Splat((float)i * attrScale * Inv64);
            }
        }
        else if (dt == inst.LutDt && perStep == inst.LutPerStep)
        {
            return;
        }
        for (int i = 0; i < BlendWeightEntries; i++)
        {
            // Per-step mode raises i/64 to dt*30, so the blend per second is the same at any frame
            // rate: entry 16 is 0.25 at dt 1/30 and 0.5 at dt 1/60. With dt 0 every entry, entry 0
            // included, is 1, since Pow(x, 0) is 1.
            float velocity = perStep
                ? MathF.Pow((float)i * Inv64, dt * GuestStepRateHz)
                : MathF.Pow((float)i * attrScale * Inv64, dt);
            inst.BlendWeight[i] = PhysVec4.Splat(velocity);
        }
        inst.LutScale = attrScale;
        inst.LutDt    = dt;
        inst.LutPerStep = perStep;
    }

    // ============================================================
    //  Constraint relaxation  —  the heart of the solver
    //
    //  For each spring edge (v1, v2) with parameters { restLen, stiffness,
    //  weight1, weight2 }, a single relax pass computes:
    //
    //      delta   = P(v2) - P(v1)
    //      dist    = |delta|
    //      correct = (dist - restLen) / dist
    //      P(v1)  +=  delta * correct * weight1 * stiffness
    //      P(v2)  -=  delta * correct * weight2 * stiffness
    //
    //  `weight1`/`weight2` carry the per-vertex influence: a vertex
    //  free to move has weight ~1, a pinned vertex ~0.  Half the
    //  maximum |dist - restLen| over the pass is returned as the relax
    //  residual, which the outer loop follows until it falls under
    //  ConvergeEps.
    // ============================================================
    public static float SolveConstraints(ClothInstance inst)
    {
        ClothAsset m = inst.Asset;
        if (m == null)
        {
            return 0.0f;
        }

        // Relaxation is in place (Gauss-Seidel): later edges see the corrections of earlier ones,
        // so edge order changes the result.
        PhysVec4[] pos = inst.PosCur;
        ushort[] edgeIndices = m.Edges;
        PhysVec4[] edgeParams = m.EdgeParams;
        int edgeCount = Math.Min(m.EdgeCount, edgeParams.Length);
        if (edgeCount <= 0)
        {
            return 0.0f;
        }

        float residualMax = 0.0f;
        int n = pos.Length;
        for (int i = 0; i < edgeCount; i++)
        {
            // Edges are packed as index pairs; a pair naming a vertex past the position buffer is
            // skipped, not clamped.
            int i1 = edgeIndices[i * 2];
            int i2 = edgeIndices[i * 2 + 1];
            if (i1 >= n || i2 >= n)
            {
                continue;
            }

            Vector4 ep = edgeParams[i].V;
            Vector4 p1v = pos[i1].V;
            Vector4 p2v = pos[i2].V;
            // The W lane is masked out so it adds nothing to the length and the positions' W is
            // never changed by the correction.
            Vector4 delta = (p2v - p1v) * PhysVec4.XyzMask;
            float lenSq = Vector4.Dot(delta, delta);
            // Coincident endpoints are skipped.
            if (lenSq <= 1e-14f)
            {
                continue;
            }

            float dist = MathF.Sqrt(lenSq);
            // ep.X is the rest length. The residual is measured before this edge's own correction
            // is applied.
            float diff = dist - ep.X;
            float absDiff = MathF.Abs(diff);
            if (absDiff > residualMax)
            {
                residualMax = absDiff;
            }

            // Worked example: rest length 1, dist 1.2, stiffness 1, weights 0.5 and 0.5. Each end
            // moves 0.1 toward the other, the edge ends at length 1.0, and this edge contributes
            // 0.1 to the returned residual.
            Vector4 corrected = delta * (diff / dist);
            pos[i1].V = p1v + corrected * (ep.Z * ep.Y);
            pos[i2].V = p2v - corrected * (ep.W * ep.Y);
        }

        // The returned value is half the largest stretch or compression seen during the pass, not
        // measured after it.
        return residualMax * 0.5f;
    }

    // ============================================================
    //  ApplyForces  —  rigid-body follow, the character-cloth feedback
    //
    //  Transforms both the previous and current positions through the
    //  same interpolated relative transform, so the cloth follows the
    //  body's motion by the asset's inertia factor.
    // ============================================================
    public static void ApplyForces(ClothInstance inst)
    {
        ClothAsset m = inst.Asset;
        if (m == null || !m.FollowRotation)
        {
            return;
        }

        // Inertia is the lerp factor from identity toward the frame-to-frame relative transform: 1
        // follows the body fully.
        float inertia = m.Inertia;
        // Instances with `Inertia <= 0.0` skip the follow entirely.
        if (inertia <= 0.0f)
        {
            return;
        }

        // m_saved = M_c⁻¹ · M_p   (current→prev inverse-times-prev).
        PhysMat4 mSaved = inst.XformCur;
        Engine_PhysicsMatrix.FastAffineInverse(ref mSaved);
        PhysMat4 savedOut = default;
        Engine_PhysicsMatrix.Multiply(ref savedOut, in inst.XformPrev, in mSaved);

        // m_lerp = lerp(identity, savedOut, inertia); identity overwritten first.
        Engine_PhysicsMatrix.LoadIdentity(ref mSaved);
        PhysMat4 xformLerp = default;
        Engine_PhysicsMatrix.Lerp(ref xformLerp, in mSaved, in savedOut, inertia);

        // Homogeneous last row of the transform.
        PhysVec4 signTable = new PhysVec4(0.0f, 0.0f, 0.0f, 1.0f);

        int simBegin = m.SimBegin;
        int simEnd = m.SimEnd;
        // An empty or inverted simulated range leaves both buffers untouched.
        if (simBegin >= simEnd)
        {
            return;
        }

        PhysVec4 rx = new PhysVec4(xformLerp.R0.X, xformLerp.R1.X, xformLerp.R2.X, signTable.X);
        PhysVec4 ry = new PhysVec4(xformLerp.R0.Y, xformLerp.R1.Y, xformLerp.R2.Y, signTable.Y);
        PhysVec4 rz = new PhysVec4(xformLerp.R0.Z, xformLerp.R1.Z, xformLerp.R2.Z, signTable.Z);
        PhysVec4 rw = new PhysVec4(xformLerp.R0.W, xformLerp.R1.W, xformLerp.R2.W, signTable.W);

        // The previous and current buffers get the same transform. This keeps their difference,
        // which Integrate reads as velocity, consistent with the moved frame, so it must run
        // before Integrate.
        for (int loopIdx = 0; loopIdx < 2; loopIdx++)
        {
            PhysVec4[] ptr = (loopIdx == 0) ? inst.PosPrev : inst.PosCur;
            for (int i = simBegin; i < simEnd && i < ptr.Length; i++)
            {
                PhysVec4 v = ptr[i];
                ptr[i] = new PhysVec4(
                    PhysVec4.MSum4(in v, in rx).X,
                    PhysVec4.MSum4(in v, in ry).X,
                    PhysVec4.MSum4(in v, in rz).X,
                    PhysVec4.MSum4(in v, in rw).X
                );
            }
        }
    }

    // ============================================================
    //  Integrate  —  the Verlet step, one simulation tick at a time
    //
    //  The cloth-local wind and gravity vectors are computed once
    //  before the loop; the per-vertex Verlet step then only uses
    //  scalar broadcasts.
    // ============================================================
    public static void Integrate(ClothInstance inst, float dt)
    {
        ClothAsset m = inst.Asset;
        if (m == null)
        {
            return;
        }

        // Frame-rate independent damping: Damping 0.1 gives 0.9 at dt 1/30 and 0.9^0.5 ≈ 0.949 at
        // dt 1/60, the same loss per second.
        float localDamping = MathF.Pow(1.0f - m.Damping, dt * DampRateHz);
        float dt2 = dt * dt;

        // Old current becomes the previous frame's pose.
        PhysVec4[] oldCur = inst.PosCur;
        PhysVec4[] oldPrev = inst.PosPrev;
        // The buffers swap roles: the new position is written over the pose from two frames ago,
        // while the just-finished pose becomes PosPrev for the next frame.
        inst.PosCur = oldPrev;
        inst.PosPrev = oldCur;
        PhysVec4[] pos = inst.PosCur;
        PhysVec4[] prev = oldCur;

        // Wind, gravity, and damping are invariant across the vertex loop.
        PhysMat4 inv = default;
        // Wind and gravity are given in world space and brought into the cloth's local frame
        // through the inverse of the current transform.
        Engine_PhysicsMatrix.AffineInverse(ref inv, in inst.XformCur);

        // The velocity term is scaled by the dt ratio: a 1/30 s frame after a 1/60 s frame gives
        // 2. Larger ratios, including the +infinity from a zero PrevDt, are clamped to 2.
        float rr1 = dt / inst.PrevDt;
        inst.PrevDt = dt;
        if (rr1 - DtRatioClamp > 0.0f)
        {
            rr1 = DtRatioClamp;
        }

        PhysVec4 wind = PhysVec4.MAdd(
            PhysVec4.Splat(inst.WindDirWorld.X),
            PhysVec4.MAdd(
                PhysVec4.Splat(inst.WindDirWorld.Y),
                PhysVec4.Mul(inv.R2, PhysVec4.Splat(inst.WindDirWorld.Z)),
                inv.R1),
            inv.R0);
        PhysVec4 gravity = PhysVec4.MAdd(
            PhysVec4.Splat(inst.GravityDirWorld.X),
            PhysVec4.MAdd(
                PhysVec4.Splat(inst.GravityDirWorld.Y),
                PhysVec4.Mul(inv.R2, PhysVec4.Splat(inst.GravityDirWorld.Z)),
                inv.R1),
            inv.R0);
        PhysVec4 windLen2 = PhysVec4.MSum3(wind, wind);
        PhysVec4 epsVec = PhysVec4.Splat(DegenerateEps);
        // Sel chooses between a fixed +X fallback and the normalised wind by whether the squared
        // wind length exceeds DegenerateEps.
        PhysMask degenerate = PhysVec4.CmpGt(windLen2, epsVec);
        PhysVec4 windNoise = PhysVec4.Mul(wind, PhysVec4.RSqrtE(windLen2));
        PhysVec4 windNorm = PhysVec4.Sel(new PhysVec4(1.0f, 0.0f, 0.0f, 0.0f), windNoise, degenerate);

        // Wind and gravity are accelerations: scaling by dt² turns them into displacement for this
        // step.
        PhysVec4 retainedOffset = PhysVec4.Mul(wind, PhysVec4.Splat(dt2));
        PhysVec4 gravityOffset = PhysVec4.Mul(
            PhysVec4.Mul(gravity, PhysVec4.Splat(m.GravityStrength)),
            PhysVec4.Splat(dt2));

        byte[] blendAttrs = m.VertexAttr;
        int n = m.SimBegin, en = m.SimEnd;
        Vector4 windNormV = windNorm.V;
        Vector4 retainedOffsetV = retainedOffset.V;
        Vector4 gravityOffsetV = gravityOffset.V;
        float windBlend = rr1 * localDamping;
        float windStrength = m.WindStrength;
        PhysVec4[] outNormals = inst.VertexNormals;
        PhysVec4[] collided = inst.CollidedFlags;
        PhysVec4[] forceWeight = inst.ForceWeight;
        float lastMoveSquared = 0.0f;
        for (int i = n; i < en && i < pos.Length; i++)
        {
            // currentPos is the last frame's pose and pos[i] still holds the pose from the frame
            // before, so delta is the last step's displacement.
            Vector4 currentPos = prev[i].V;
            Vector4 delta = currentPos - pos[i].V;
            float moveSquared = Vector4.Dot(delta, delta);
            // LastMoveSquared ends as the largest squared per-vertex displacement of the last step
            // over the simulated range.
            lastMoveSquared = MathF.Max(lastMoveSquared, moveSquared);

            // The absolute value makes wind act equally on either face; normals come from the last
            // ComputeNormals call.
            float windDot = MathF.Abs(Vector4.Dot(windNormV, outNormals[i].V));
            Vector4 windContribution =
                (retainedOffsetV * (windDot * windStrength) + gravityOffsetV) * forceWeight[Weight(blendAttrs, i, ForceWeightEntries)].V;
            // A vertex flagged in the final collision pass of the previous frame is held where it
            // was this step, with no velocity, wind or gravity.
            Vector4 translation = collided[i].V.X != 0.0f
                ? Vector4.Zero
                : windContribution * localDamping + delta * windBlend;
            Vector4 nextCurrent = currentPos + translation;
            // W is forced to 1 so positions stay homogeneous points for the box and matrix
            // transforms.
            nextCurrent.W = 1.0f;
            pos[i].V = nextCurrent;
        }

        inst.LastMoveSquared = lastMoveSquared;
    }

    // ============================================================
    //  Bone-skin blend  —  drive a cloth from a rigid parent
    //
    //  When a cloth has a skin driver, the simulation is lerped toward
    //  the skinned target: the position each vertex would hold riding
    //  rigidly on its bones.  The per-vertex BlendWeight attribute
    //  selects how far each vertex follows the simulation versus the
    //  target.
    // ============================================================
    /// <summary>
    /// Skin the rest-pose bind positions through the driver's current
    /// per-bone transforms, using up to four bone influences per vertex.
    /// </summary>
    public static void SkinDriverPositions(ClothSkinDriver driver, PhysVec4[] output, PhysVec4[] bind, PhysVec4[] bones)
    {
        if (driver.Count <= 0 || bones.Length == 0)
        {
            return;
        }

        // Each vertex owns IndexStride bone-index bytes; only the first four are used, matching
        // the four weight lanes.
        int indexStride = driver.IndexStride;
        int maxInfluences = Math.Min(4, indexStride);
        byte[] indices = driver.BoneIndices;
        PhysVec4[] weights = driver.Weights;
        for (int v = 0; v < driver.Count && v < bind.Length && v < output.Length; v++)
        {
            Vector4 p = bind[v].V;
            Vector4 w = v < weights.Length ? weights[v].V : Vector4.Zero;
            int baseOffset = indexStride * v;
            float ox = 0.0f;
            float oy = 0.0f;
            float oz = 0.0f;
            for (int slot = 0; slot < maxInfluences; slot++)
            {
                int idx = baseOffset + slot;
                if (idx >= indices.Length)
                {
                    break;
                }
                // The bone array stores three PhysVec4 rows per bone, so bone index 5 reads rows
                // 15, 16 and 17.
                int boneByteOff = indices[idx] * 3;
                // A bone whose rows would run past the array contributes nothing; the remaining
                // weights are not renormalised.
                if (boneByteOff + 2 < bones.Length)
                {
                    float wslot = slot switch
                    {
                        0 => w.X,
                        1 => w.Y,
                        2 => w.Z,
                        _ => w.W
                    };
                    ox += Vector4.Dot(p, bones[boneByteOff].V) * wslot;
                    oy += Vector4.Dot(p, bones[boneByteOff + 1].V) * wslot;
                    oz += Vector4.Dot(p, bones[boneByteOff + 2].V) * wslot;
                }
            }
            // W is carried over from the bind position rather than skinned.
            output[v].V = new Vector4(ox, oy, oz, p.W);
        }
    }

    /// <summary>Skin-replay blend, one 4-wide lerp per vertex.</summary>
    public static void BlendSkinnedTarget(ClothInstance inst, PhysVec4[] pos, PhysVec4[] skinTarget)
    {
        ClothAsset m = inst.Asset;
        if (m == null)
        {
            return;
        }

        byte[] bw = m.VertexAttr;
        PhysVec4[] blendW = inst.BlendWeight;
        int count = Math.Min(m.VertexCount, Math.Min(pos.Length, skinTarget.Length));

        for (int v = 0; v < count; v++)
        {
            Vector4 tgt = skinTarget[v].V;
            // Lerp from target to simulation: weight 1 keeps the simulated position, 0 snaps to
            // the skinned target, and 0.5 lands halfway.
            Vector4 newPos = tgt + (pos[v].V - tgt) * blendW[Weight(bw, v, BlendWeightEntries)].V;
            newPos.W = 1.0f;
            pos[v].V = newPos;
        }
    }

    // ============================================================
    //  CollideSpheres
    //
    //  A simulated vertex inside a sphere is projected back to its
    //  surface along the vertex-minus-centre direction, plus
    //  CollisionSkin:
    //
    //      delta = pos - centre
    //      dot   = x*x + y*y + z*z
    //      flag  = (R² >= dot) ? 1 : 0
    //      p'    = centre + delta * ((R + 0.001) / sqrt(dot))
    // ============================================================
    public static void CollideSpheres(ClothInstance inst)
    {
        ClothAsset m = inst.Asset;
        if (m == null || inst.Spheres.Length == 0)
        {
            return;
        }

        int n = m.SimBegin;
        int en = Math.Min(m.SimEnd, inst.PosCur.Length);
        PhysVec4[] pos = inst.PosCur;
        PhysVec4[] flags = inst.CollidedFlags;

        for (int sph = 0; sph < inst.Spheres.Length; sph++)
        {
            // Centres are masked to XYZ so the W of positions never enters the distance.
            Vector4 center = inst.Spheres[sph].Center.V * PhysVec4.XyzMask;
            float radius = inst.Spheres[sph].Radius;
            float r2 = radius * radius;
            float pushTarget = radius + CollisionSkin;

            for (int i = n; i < en; i++)
            {
                Vector4 delta = (pos[i].V - center) * PhysVec4.XyzMask;
                float distSq = Vector4.Dot(delta, delta);
                // A vertex exactly on the surface counts as inside.
                bool inside = r2 >= distSq;

                if (inside) flags[i].V = Vector4.One;
                // A vertex at the exact centre has no push direction; it is flagged but not moved.
                if (!inside || distSq <= 1e-14f)
                {
                    continue;
                }
                // Radius 0.5 and a vertex at distance 0.25: the scale is 0.501 / 0.25 = 2.004, so
                // the vertex ends at 0.501, just past the surface. The next inside test then
                // fails.
                Vector4 projected = center + delta * (pushTarget / MathF.Sqrt(distSq));
                projected.W = 1.0f;
                pos[i].V = projected;
            }
        }
    }

    // ============================================================
    //  CollidePlanes
    //
    //  Per collider, per in-range vertex:
    //
    //      signedDist = N · (P - Point)
    //      if (signedDist < 0):
    //          P → P - N * signedDist          (project onto plane)
    //          flags = 1.0
    // ============================================================
    public static void CollidePlanes(ClothInstance inst)
    {
        ClothAsset m = inst.Asset;
        if (m == null || inst.Planes.Length == 0)
        {
            return;
        }

        int n = m.SimBegin;
        int en = m.SimEnd;
        PhysVec4[] pos = inst.PosCur;
        PhysVec4[] flags = inst.CollidedFlags;

        for (int pIdx = 0; pIdx < inst.Planes.Length; pIdx++)
        {
            ref readonly PlaneCollider plane = ref inst.Planes[pIdx];
            PhysVec4 pp = plane.Point;
            PhysVec4 pn = plane.Normal;

            for (int i = n; i < en && i < pos.Length; i++)
            {
                ref readonly PhysVec4 p = ref pos[i];
                PhysVec4 delta = PhysVec4.Sub(p, pp);

                // The plane normal must be unit length for the vertex to land exactly on the
                // plane; no CollisionSkin is added here.
                PhysVec4 dist4 = PhysVec4.MSum3(pn, delta);
                float dist = dist4.X;
                if (dist < 0.0f)
                {
                    PhysVec4 scale = PhysVec4.Splat(dist);
                    PhysVec4 move = PhysVec4.Mul(pn, scale);
                    pos[i] = PhysVec4.Sub(p, move);
                    // Planes only set the flag and never clear it.
                    flags[i] = PhysVec4.One;
                }
            }
        }
    }

    // ============================================================
    //  CollideCapsules
    //
    //  Per capsule, `axis` and `axis / dot(axis, axis)` are computed
    //  once, so the inner loop pays only the point-on-segment cost:
    //
    //      toCp   = P - cap0
    //      param  = toCp · axis / |axis|²
    //      if (0 <= param <= 1):
    //          nearest = cap0 + axis * param
    //          distSq  = ||P - nearest||²
    //          if (radiusSq >= distSq):
    //              P = nearest + (P - nearest) * ((rad + 0.001) / sqrt(distSq))
    // ============================================================
    public static void CollideCapsules(ClothInstance inst)
    {
        ClothAsset m = inst.Asset;
        if (m == null || inst.Capsules.Length == 0)
        {
            return;
        }

        int n = m.SimBegin;
        int en = Math.Min(m.SimEnd, inst.PosCur.Length);
        PhysVec4[] pos = inst.PosCur;
        PhysVec4[] flags = inst.CollidedFlags;

        for (int cap = 0; cap < inst.Capsules.Length; cap++)
        {
            Vector4 start = inst.Capsules[cap].P0.V * PhysVec4.XyzMask;
            Vector4 axis = inst.Capsules[cap].Axis.V * PhysVec4.XyzMask;
            float axisLenSq = Vector4.Dot(axis, axis);
            // Degenerate capsules are skipped rather than divided by a near-zero axis.
            if (axisLenSq <= DegenerateEps)
            {
                continue;
            }
            // Dividing by the squared length makes the dot product below the segment parameter
            // directly: axis (0,2,0) and a vertex at height 1 above P0 give 0.5.
            Vector4 axisDir = axis / axisLenSq;
            float radius = inst.Capsules[cap].Radius;
            float r2 = radius * radius;
            float pushTarget = radius + CollisionSkin;

            for (int i = n; i < en; i++)
            {
                Vector4 pos1Cur = pos[i].V;
                Vector4 toStart = (pos1Cur - start) * PhysVec4.XyzMask;
                float dotAxis = Vector4.Dot(axisDir, toStart);

                // Vertices beyond either end of the segment are not pushed by this capsule.
                bool insideAxis = dotAxis >= 0.0f && dotAxis <= 1.0f;

                Vector4 axisOffset = start + axis * dotAxis;
                Vector4 diff = (pos1Cur - axisOffset) * PhysVec4.XyzMask;
                float distSqCur = insideAxis ? Vector4.Dot(diff, diff) : 0.0f;
                bool inRadius = insideAxis && r2 >= distSqCur;

                ref PhysVec4 flag = ref flags[i];
                if (inRadius) flag.V = Vector4.One;
                if (!inRadius || distSqCur <= 1e-14f)
                {
                    continue;
                }

                // Same push-out as spheres, measured from the nearest point on the segment.
                Vector4 projected = axisOffset + diff * (pushTarget / MathF.Sqrt(distSqCur));
                projected.W = 1.0f;
                pos[i].V = projected;
            }
        }
    }

    // ============================================================
    //  CollideBoxes
    //
    //  Three conceptual steps per (box, vertex):
    //
    //    1. Bring the world-space vertex into the box's local frame
    //    2. Skip it unless all of |x|, |y|, |z| are below 1.0; otherwise
    //       pick the axis with the largest absolute local coordinate
    //    3. Snap that axis to the nearer face (±1), transform back into
    //       world space, store, and set the collided flag
    // ============================================================
    public static void CollideBoxes(ClothInstance inst)
    {
        ClothAsset m = inst.Asset;
        if (m == null || inst.Boxes.Length == 0)
        {
            return;
        }

        int n = m.SimBegin;
        int en = m.SimEnd;
        PhysVec4[] pos = inst.PosCur;
        PhysVec4[] flags = inst.CollidedFlags;

        for (int b = 0; b < inst.Boxes.Length; b++)
        {
            BoxCollider box = inst.Boxes[b];
            Engine_PhysicsMatrix.Columns(in box.WorldToLocal,
                out PhysVec4 worldToLocal0,
                out PhysVec4 worldToLocal1,
                out PhysVec4 worldToLocal2,
                out PhysVec4 worldToLocal3);

            for (int i = n; i < en && i < pos.Length; i++)
            {
                // W is forced to 1 so the fourth matrix column adds the box translation.
                PhysVec4 keepW = PhysVec4.KeepXyzTakeW(pos[i], PhysVec4.One);
                PhysVec4 x = PhysVec4.MSum4(keepW, worldToLocal0);
                PhysVec4 y = PhysVec4.MSum4(keepW, worldToLocal1);
                PhysVec4 z = PhysVec4.MSum4(keepW, worldToLocal2);
                PhysVec4 local = new PhysVec4(x.X, y.X, z.X, PhysVec4.MSum4(keepW, worldToLocal3).X);

                float absX = MathF.Abs(local.X);
                float absY = MathF.Abs(local.Y);
                float absZ = MathF.Abs(local.Z);
                // The box is the local cube from -1 to 1 on every axis; a vertex exactly on a face
                // counts as outside.
                if (absX >= 1.0f || absY >= 1.0f || absZ >= 1.0f)
                {
                    continue;
                }

                // Strict comparisons break ties toward the lower axis: x before y before z.
                float maxAbs = -1.0f;
                int axis = 0;
                if (absX > maxAbs)
                {
                    maxAbs = absX;
                }
                if (absY > maxAbs)
                {
                    axis = 1;
                    maxAbs = absY;
                }
                if (absZ > maxAbs)
                {
                    axis = 2;
                }

                // A zero coordinate snaps to the -1 face. Local (0.2, -0.7, 0.5) picks y and
                // becomes (0.2, -1, 0.5).
                float sign = (axis switch { 0 => local.X, 1 => local.Y, _ => local.Z }) > 0.0f ? 1.0f : -1.0f;
                PhysVec4 signVec = PhysVec4.Splat(sign);
                PhysVec4 excitedAbs = axis switch
                {
                    0 => PhysVec4.ReplaceX(local, signVec),
                    1 => PhysVec4.ReplaceY(local, signVec),
                    _ => PhysVec4.ReplaceZ(local, signVec)
                };

                PhysVec4 excited = excitedAbs;
                // The vertex lands exactly on the face with no CollisionSkin margin.
                Engine_PhysicsMatrix.TransformHomogeneous(ref excited, in box.LocalToWorld);
                pos[i] = PhysVec4.MaskXyz(excited);
                flags[i] = PhysVec4.One;
            }
        }
    }

    // ============================================================
    //  ComputeBoundingSphere
    //
    //  Centre is the middle of the min/max box; radius is the largest
    //  distance from that centre to any vertex.
    // ============================================================
    public static void ComputeBoundingSphere(ref PhysVec4 output, PhysVec4[] pos, int count)
    {
        // With no vertices the sentinels sum to zero, so the result is centre 0 and radius 0.
        PhysVec4 mn = PhysVec4.Splat(FloatMax);
        PhysVec4 mx = PhysVec4.Splat(float.MinValue);
        for (int i = 0; i < count && i < pos.Length; i++)
        {
            mn = PhysVec4.Min(mn, pos[i]);
            mx = PhysVec4.Max(mx, pos[i]);
        }

        // mid = (mn + mx) / 2
        PhysVec4 sum = PhysVec4.Add(mn, mx);
        PhysVec4 halfSplat = PhysVec4.Splat(0.5f);
        // The centre is the box midpoint, not the minimal enclosing sphere, so the radius can
        // exceed the tightest fit.
        PhysVec4 center = PhysVec4.Mul(sum, halfSplat);

        // Largest squared distance from the centre.
        PhysVec4 maxDist = PhysVec4.Zero;
        for (int i = 0; i < count && i < pos.Length; i++)
        {
            PhysVec4 diff = PhysVec4.Sub(pos[i], center);
            sum = PhysVec4.MSum3(diff, diff);
            maxDist = PhysVec4.Max(maxDist, sum);
        }

        // Centre in .xyz, radius = sqrt(maxDist) in .w.
        output = PhysVec4.KeepXyzTakeW(center, PhysVec4.Splat(MathF.Sqrt(maxDist.X)));
    }

    public static void ComputeAabb(ref PhysVec4 boundsMin, ref PhysVec4 boundsMax,
                                    PhysVec4[] pos, int count)
    {
        // An empty set reports a zero box at the origin rather than the inverted sentinels.
        if (count == 0 || pos.Length == 0)
        {
            boundsMin = PhysVec4.Zero;
            boundsMax = PhysVec4.Zero;
            return;
        }
        // Seeding with the first vertex avoids sentinel values.
        PhysVec4 lo = pos[0];
        PhysVec4 hi = pos[0];
        for (int i = 0; i < count && i < pos.Length; i++)
        {
            lo = PhysVec4.Min(lo, pos[i]);
            hi = PhysVec4.Max(hi, pos[i]);
        }
        boundsMin = PhysVec4.MaskXyz(lo);
        boundsMax = PhysVec4.MaskXyz(hi);
    }

    // ============================================================
    //  Finalise  —  write the bounding sphere and bounding box
    // ============================================================
    public static void Finalise(ClothInstance inst)
    {
        ClothAsset m = inst.Asset;
        if (m == null)
        {
            return;
        }
        // Bounds cover every vertex up to VertexCount, not just the simulated range.
        int count = m.VertexCount;

        ComputeBoundingSphere(ref inst.BoundsSphere, inst.PosCur, count);
        ComputeAabb(ref inst.BoundsMin, ref inst.BoundsMax, inst.PosCur, count);
    }

    // ============================================================
    //  SimulateInstance  —  drive a single instance for one frame
    //
    //  LUT refresh → follow + integrate → skin blend → relax/collide
    //  until converged → weld → bounds.
    // ============================================================
    public static void SimulateInstance(ClothInstance inst, float dt)
    {
        ClothAsset m = inst.Asset;
        if (m == null)
        {
            return;
        }

        // LUTs are refreshed before anything reads them, including the skin blend on zero-dt
        // frames.
        UpdateTimeLuts(inst, dt, m.AttrScale, m.RetainsPerStep);

        // A zero or negative dt skips the follow, integration and relaxation. The skin blend,
        // welds and bounds still run.
        if (dt > 0.0f)
        {
            ApplyForces(inst);
            Integrate(inst, dt);
        }

        ClothSkinDriver driver = m.Driver;
        if (driver != null && driver.IndexStride > 0)
        {
            // Without bones the skin target is not recomputed, and its current contents are
            // blended.
            if (inst.HasBones)
            {
                SkinDriverPositions(driver, inst.SkinTarget, m.BindPos, inst.BoneMatrices);
            }
            BlendSkinnedTarget(inst, inst.PosCur, inst.SkinTarget);
        }
        inst.RelaxIterations = 0;
        inst.Residual = 0.0f;

        // Spring relax + collision loop until the residual falls below
        // ConvergeEps or the loop breaks at MaxRelaxIterations.
        if (dt > 0.0f)
        {
            int iter = 0;
            float residual;

            // The loop always runs at least once, and the condition allows a pass after
            // MaxRelaxIterations, so at most 31 passes.
            do
            {
                // Flags are cleared each pass, so after the loop they record only the last pass's
                // collisions; Integrate reads them next frame.
                Array.Clear(inst.CollidedFlags, 0, inst.CollidedFlags.Length);
                residual = SolveConstraints(inst);

                // Collisions run after the springs in each pass, so the positions the loop leaves
                // behind come from the collision passes.
                CollideSpheres(inst);
                CollidePlanes(inst);
                CollideCapsules(inst);
                CollideBoxes(inst);

                iter++;
            }
            while (residual > ConvergeEps && iter <= MaxRelaxIterations);

            // The stored residual is the last spring pass's value, measured before that pass's
            // collisions.
            inst.RelaxIterations = iter;
            inst.Residual = residual;
        }

        // Weld two-vertex seam graft over the converged particles.
        uint[] weld = m.Weld;
        int weldCount = m.WeldCount;
        PhysVec4[] posBuf = inst.PosCur;
        for (int w = 0; w < weldCount; w++)
        {
            uint src = weld[w * 2];
            uint dst = weld[w * 2 + 1];
            if (src < (uint)posBuf.Length && dst < (uint)posBuf.Length)
            {
                // Welds run after relaxation, so the destination copies the source exactly, W
                // included. They apply in list order, so a chain of welds propagates forward.
                posBuf[dst] = posBuf[src];
            }
        }

        // Bounds are taken after welding so they match the drawn positions.
        Finalise(inst);
    }

    // ============================================================
    //  ComputeNormals  —  per-vertex normals from the triangles
    //
    //  For each triangle, the cross product of its two edges is the
    //  face normal, which is then accumulated into the three vertices
    //  that share it.  A second pass normalises each vertex normal;
    //  near-zero normals become zero.
    // ============================================================
    public static void ComputeNormals(ClothInstance inst)
    {
        ComputeNormals(inst, inst.PosCur);
    }

    public static void ComputeNormals(ClothInstance inst, PhysVec4[] pos)
    {
        ClothAsset m = inst.Asset;
        if (m == null)
        {
            return;
        }

        PhysVec4[] norm = inst.VertexNormals;
        ushort[] indices = m.Indices;
        // Normals of vertices no triangle touches stay zero.
        Array.Clear(norm, 0, norm.Length);

        // A trailing partial triangle in the index buffer is ignored.
        int triEnd = indices.Length - (indices.Length % 3);
        for (int t = 0; t < triEnd; t += 3)
        {
            int i0 = indices[t], i1 = indices[t + 1], i2 = indices[t + 2];
            if (i0 >= pos.Length || i1 >= pos.Length || i2 >= pos.Length)
            {
                continue;
            }

            // Face normal `(p1 - p0) x (p2 - p0)`.
            PhysVec4 e1 = PhysVec4.Sub(pos[i1], pos[i0]);
            PhysVec4 e2 = PhysVec4.Sub(pos[i2], pos[i0]);
            // The cross product is not normalised, so larger triangles weigh more in the vertex
            // normal.
            PhysVec4 w = PhysVec4.Cross3(e1, e2);

            // Accumulate onto each triangle vertex.
            norm[i0] = PhysVec4.Add(norm[i0], w);
            norm[i1] = PhysVec4.Add(norm[i1], w);
            norm[i2] = PhysVec4.Add(norm[i2], w);
        }

        for (int i = 0; i < norm.Length; i++)
        {
            PhysVec4 n = norm[i];
            PhysVec4 dotSq = PhysVec4.MSum3(n, n);
            float lenSq = dotSq.X;
            // The threshold on the squared length is a length of 1e-6. A NaN length also fails the
            // test and yields zero.
            norm[i] = !(lenSq > 1e-12f)
                ? PhysVec4.Zero
                : PhysVec4.MaskXyz(PhysVec4.Mul(n, PhysVec4.Splat(1.0f / MathF.Sqrt(lenSq))));
        }
    }

    // ============================================================
    //  ComputeTangents
    //
    //  Per-vertex tangent (.xyz) and bitangent-handedness sign (.w) from
    //  the triangle UVs.  For each face the tangent is the UV-gradient
    //  direction; it is accumulated over every face a vertex touches,
    //  then Gram-Schmidt orthogonalised against the already-computed
    //  normal so the tangent lies in the cloth surface.
    //
    //  `.w` comes from the asset's per-vertex TangentW (1.0 when absent).
    // ============================================================
    public static void ComputeTangents(ClothInstance inst, PhysVec4[] pos)
    {
        ClothAsset m = inst.Asset;
        if (m == null)
        {
            return;
        }

        PhysVec4[] tan = inst.Tangents;
        PhysVec4[] normal = inst.VertexNormals;
        float[] uv = m.Uvs;
        ushort[] indices = m.Indices;
        PhysVec4[] tan1 = new PhysVec4[tan.Length];
        Array.Clear(tan, 0, tan.Length);

        // Without enough UVs every tangent falls back to +X so the
        // shader gets a sane array rather than NaN garbage.
        if (uv.Length < pos.Length * 2)
        {
            for (int i = 0; i < tan.Length; i++)
            {
                tan[i] = new PhysVec4(1.0f, 0.0f, 0.0f, 1.0f);
            }
            return;
        }

        int triEnd = indices.Length - (indices.Length % 3);
        for (int t = 0; t < triEnd; t += 3)
        {
            int i0 = indices[t], i1 = indices[t + 1], i2 = indices[t + 2];
            if (i0 >= pos.Length || i1 >= pos.Length || i2 >= pos.Length)
            {
                continue;
            }

            PhysVec4 e1 = PhysVec4.Sub(pos[i1], pos[i0]);
            PhysVec4 e2 = PhysVec4.Sub(pos[i2], pos[i0]);
            float du1 = uv[i1 * 2] - uv[i0 * 2];
            float dv1 = uv[i1 * 2 + 1] - uv[i0 * 2 + 1];
            float du2 = uv[i2 * 2] - uv[i0 * 2];
            float dv2 = uv[i2 * 2 + 1] - uv[i0 * 2 + 1];

            // det(du1,dv1,du2,dv2) — the UV-triangle determinant.
            float det = du1 * dv2 - du2 * dv1;
            // UV triangles with zero area give no gradient and are skipped rather than divided by.
            if (MathF.Abs(det) < 1e-12f)
            {
                continue;
            }
            float r = 1.0f / det;
            PhysVec4 tTri = new PhysVec4(
                (e1.X * dv2 - e2.X * dv1) * r,
                (e1.Y * dv2 - e2.Y * dv1) * r,
                (e1.Z * dv2 - e2.Z * dv1) * r, 0.0f);

            tan1[i0] = PhysVec4.Add(tan1[i0], tTri);
            tan1[i1] = PhysVec4.Add(tan1[i1], tTri);
            tan1[i2] = PhysVec4.Add(tan1[i2], tTri);
        }

        // Orthogonalise and write the handedness in .w.
        for (int i = 0; i < tan.Length; i++)
        {
            PhysVec4 t = tan1[i];
            // Vertices without a normal use zero, so their tangent is only normalised, not
            // orthogonalised.
            PhysVec4 n = i < normal.Length ? normal[i] : PhysVec4.Zero;

            // Gram-Schmidt: t = t - (n · t)·n.  Near-zero results fall
            // back to +X instead of being normalised.
            PhysVec4 nDotT = PhysVec4.MSum3(n, t);
            nDotT = PhysVec4.Splat(nDotT.X);
            PhysVec4 proj = PhysVec4.Mul(n, nDotT);
            t = PhysVec4.Sub(t, proj);

            PhysVec4 lenSq = PhysVec4.MSum3(t, t);
            float len = lenSq.X;
            float w = i < m.TangentW.Length ? m.TangentW[i] : 1.0f;
            tan[i] = !(len > 1e-12f)
                ? new PhysVec4(1.0f, 0.0f, 0.0f, w)
                : PhysVec4.KeepXyzTakeW(
                    PhysVec4.Mul(t, PhysVec4.Splat(1.0f / MathF.Sqrt(len))),
                    PhysVec4.Splat(w));
        }
    }

    // ============================================================
    //  DrawnPositions
    //
    //  Positions to draw: the simulated positions, blended toward the
    //  skinned target by the instance's LOD weight when it is below 1.
    // ============================================================
    public static void DrawnPositions(ClothInstance inst, PhysVec4[] output)
    {
        PhysVec4[] sim = inst.PosCur;
        PhysVec4[] skin = inst.SkinTarget;
        float weight = inst.LodWeight;
        int count = Math.Min(output.Length, sim.Length);
        // A weight of 1 or more, or a skin buffer too short, draws the simulation unchanged;
        // weights above 1 never extrapolate.
        if (weight >= 1.0f || skin.Length < count)
        {
            Array.Copy(sim, output, count);
            return;
        }

        PhysVec4 lod = PhysVec4.Splat(weight);
        for (int i = 0; i < count; i++)
        {
            PhysVec4 delta = PhysVec4.Sub(sim[i], skin[i]);
            // Output is skin + (sim - skin) * weight: 0.25 draws a quarter of the way from skin to
            // simulation.
            output[i] = PhysVec4.MAdd(delta, skin[i], lod);
        }
    }
    // ============================================================
    //  TransformCollidersToWorld
    //
    //  Each collider is stored in its bone's frame; every tick the
    //  bone pose is pushed through the shape to get its world form.
    // ============================================================
    public static void TransformCollidersToWorld(ClothInstance inst)
    {
        // With no poses every collider keeps the world values it already holds.
        if (inst.BonePoses.Length == 0)
        {
            return;
        }

        // Transform each primitive according to its own bone pose.  A
        // `BoneIndex < 0` or index past the skeleton stays in its
        // pre-baked world frame.
        for (int i = 0; i < inst.Spheres.Length; i++)
        {
            if (TryBonePose(inst, inst.Spheres[i].BoneIndex, out PhysMat4 pose))
            {
                inst.Spheres[i].Center = Engine_PhysicsMatrix.TransformPoint(in pose, inst.Spheres[i].LocalCenter);
            }
        }

        for (int i = 0; i < inst.Capsules.Length; i++)
        {
            if (TryBonePose(inst, inst.Capsules[i].BoneIndex, out PhysMat4 pose))
            {
                inst.Capsules[i].P0 = Engine_PhysicsMatrix.TransformPoint(in pose, inst.Capsules[i].LocalP0);
                // The axis is a direction, so only the pose's rotation and scale apply, not its
                // translation.
                inst.Capsules[i].Axis = Engine_PhysicsMatrix.TransformDirection(in pose, inst.Capsules[i].LocalAxis);
            }
        }

        for (int i = 0; i < inst.Planes.Length; i++)
        {
            if (TryBonePose(inst, inst.Planes[i].BoneIndex, out PhysMat4 pose))
            {
                inst.Planes[i].Normal = Engine_PhysicsMatrix.TransformDirection(in pose, inst.Planes[i].LocalNormal);
                inst.Planes[i].Point = Engine_PhysicsMatrix.TransformPoint(in pose, inst.Planes[i].LocalPoint);
            }
        }

        for (int i = 0; i < inst.Boxes.Length; i++)
        {
            if (TryBonePose(inst, inst.Boxes[i].BoneIndex, out PhysMat4 pose))
            {
                PhysMat4 world = default;
                // The local matrix is applied first, then the bone pose.
                Engine_PhysicsMatrix.Multiply(ref world, in inst.Boxes[i].LocalMatrix, in pose);
                inst.Boxes[i].LocalToWorld = world;

                PhysMat4 worldToLocal = default;
                // WorldToLocal is rebuilt together with LocalToWorld; CollideBoxes uses both and
                // they must stay inverse to each other.
                Engine_PhysicsMatrix.AffineInverse(ref worldToLocal, in world);
                inst.Boxes[i].WorldToLocal = worldToLocal;
            }
        }
    }

    private static bool TryBonePose(ClothInstance inst, int boneIndex, out PhysMat4 pose)
    {
        pose = default;
        if (boneIndex < 0 || boneIndex >= inst.BonePoses.Length)
        {
            return false;
        }
        pose = inst.BonePoses[boneIndex];
        return true;
    }

    private static int Weight(byte[] attr, int index, int entries)
    {
        // A missing attribute or an out-of-range value maps to the last entry, the table's
        // strongest weight.
        if (index >= attr.Length)
        {
            return entries - 1;
        }
        int w = attr[index];
        if (w < entries)
        {
            return w;
        }
        return entries - 1;
    }
}
