/*
 * Simulates each bone of a broken-apart skeleton as an independent rigid sphere that scatters,
 * bounces off the ground and other bones, then settles. Initialize must run first: it builds one
 * BoneBody per bone from live or rest poses and gives each a seeded outward kick and spin. Step
 * then clamps the frame time, splits it into up to four substeps, and runs integration, pair
 * collision and ground contact in that order. It also watches caller-supplied world bone positions
 * to decide when to start a one-way blend back toward them. Both methods end in WriteModelPoses,
 * which refreshes the model-space poses the caller reads.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace Peldelix.Physics;

/// <summary>
/// Native rigid-body rig for disarticulated entities.
/// </summary>
public sealed partial class Engine_DisarticulatedRig
{
    /// <summary>
    /// Applied only to the Y component of linear velocity, in metres per second squared.
    /// </summary>
    private const float Gravity = -9.81f;
    private const float AirDragPerSecond = 0.28f;
    private const float GroundSlideFrictionPerSec = 4.2f;
    private const float GroundAngularDecayPerSec = 4.5f;
    private const float ImpactCoulombMu = 0.28f;
    private const float BounceMinNormalSpeed = 0.2f;
    private const float BoneCollisionRestitution = 0.45f;
    /// <summary>
    /// Compared against squared linear speed, so a grounded bone must move slower than 0.055 m/s to
    /// count toward sleep.
    /// </summary>
    private const float SleepSpeedSq = 0.055f * 0.055f;
    private const int SleepStepsRequired = 12;
    /// <summary>
    /// Squared horizontal radius of 1.45 m around the entity origin used for the floating-floor
    /// case in the ground pass.
    /// </summary>
    private const float CryptSlabRadiusSq = 1.45f * 1.45f;
    /// <summary>
    /// Seconds for ReassemblyBlend to go from 0 to 1 once reassembly starts.
    /// </summary>
    private const float ReassemblyDuration = 0.25f;

    /// <summary>
    /// Per-bone state; Radius sets both ground clearance and collision size, Restitution and
    /// Irregularity only shape ground bounces, and SleepSteps counts consecutive resting substeps.
    /// </summary>
    public struct BoneBody
    {
        public Vector3 Position;
        public Quaternion Rotation;
        public Vector3 LinearVelocity;
        public Vector3 AngularVelocity;
        public float Radius;
        public float Restitution;
        public float Irregularity;
        public bool IsRootWrapper;
        public bool Asleep;
        public int SleepSteps;
    }

    /// <summary>
    /// Both arrays only grow and are reused across Initialize calls, so only the first BoneCount
    /// entries are meaningful.
    /// </summary>
    private BoneBody[] _bodies = Array.Empty<BoneBody>();
    private Transform3D[] _modelPoses = Array.Empty<Transform3D>();
    private float _elapsed;
    private float _peakSpread;
    private float _reassemblyElapsed;
    private bool _hasOriginGround;
    private float _originGroundY;
    private bool _originGroundSampled;
    /// <summary>
    /// ulong.MaxValue marks "not yet stepped"; the class itself only resets and exposes this value.
    /// </summary>
    private ulong _lastSteppedFrame = ulong.MaxValue;

    public int BoneCount { get; private set; }
    public float Elapsed => _elapsed;
    public bool IsReassembling { get; private set; }
    public float ReassemblyBlend { get; private set; }
    public bool ReassemblyFinished { get; private set; }
    /// <summary>
    /// Wrapper bodies are ignored, so a rig with zero bones or only a wrapper reports true.
    /// </summary>
    public bool AllAsleep
    {
        get
        {
            for (int i = 0; i < BoneCount; i++)
            {
                if (_bodies[i].IsRootWrapper)
                {
                    continue;
                }

                if (!_bodies[i].Asleep)
                {
                    return false;
                }
            }

            return true;
        }
    }

    public ReadOnlySpan<Transform3D> ModelPoses => _modelPoses.AsSpan(0, BoneCount);
    public ReadOnlySpan<BoneBody> Bodies => _bodies.AsSpan(0, BoneCount);
    public ulong LastSteppedFrame
    {
        get => _lastSteppedFrame;
        set => _lastSteppedFrame = value;
    }

    /// <summary>
    /// Returns false when no ground is found; a non-finite or near-zero normal is replaced with
    /// Vector3.Up by the caller.
    /// </summary>
    public delegate bool TrySampleGroundContact(
        Vector3 worldPos,
        out Vector3 contactPos,
        out Vector3 contactNormal);

    /// <summary>
    /// parents must hold at least boneNames.Count entries, since every index is read. Same seed and
    /// inputs give the same scatter.
    /// </summary>
    public void Initialize(
        Transform3D entityWorld,
        IReadOnlyList<string> boneNames,
        ReadOnlySpan<Transform3D> restGlobals,
        ReadOnlySpan<int> parents,
        IReadOnlyDictionary<string, (Vector3 Position, Quaternion Rotation)>? liveBones,
        Vector3 inheritedVelocity,
        uint seed)
    {
        int n = boneNames.Count;
        BoneCount = n;
        if (_bodies.Length < n)
        {
            _bodies = new BoneBody[n];
            _modelPoses = new Transform3D[n];
        }

        _elapsed = 0f;
        _peakSpread = 0f;
        _reassemblyElapsed = 0f;
        IsReassembling = false;
        ReassemblyBlend = 0f;
        ReassemblyFinished = false;
        _originGroundSampled = false;
        _hasOriginGround = false;
        // Placeholder until the first Step with a ground sampler replaces it.
        _originGroundY = entityWorld.Origin.Y;
        _lastSteppedFrame = ulong.MaxValue;

        Quaternion entityRot = entityWorld.Basis.Orthonormalized().GetRotationQuaternion();
        Vector3 centroidSum = Vector3.Zero;
        int pieceCount = 0;
        int rootChildCount = 0;
        // Counts direct children of bone 0; six or more marks bone 0 as a wrapper even without a
        // matching name.
        for (int i = 1; i < n; i++)
        {
            if (parents[i] == 0)
            {
                rootChildCount++;
            }
        }

        for (int boneIndex = 0; boneIndex < n; boneIndex++)
        {
            // Only bone 0 with a negative parent can be a wrapper; wrappers start asleep and never
            // move, collide or enter the centroid.
            bool wrapper =
                parents[boneIndex] < 0 &&
                boneIndex == 0 &&
                (rootChildCount >= 6 ||
                 boneNames[boneIndex].Contains("Locator", StringComparison.OrdinalIgnoreCase) ||
                 boneNames[boneIndex].Contains("Rig", StringComparison.OrdinalIgnoreCase) ||
                 boneNames[boneIndex].Contains("Root", StringComparison.OrdinalIgnoreCase));

            Vector3 pos;
            Quaternion rot;
            // Live poses win when present; a non-finite position falls back to the rest pose, and
            // a degenerate rotation to the entity's rotation.
            if (!wrapper && liveBones != null && liveBones.TryGetValue(boneNames[boneIndex], out var live))
            {
                pos = live.Position.IsFinite() ? live.Position : entityWorld * restGlobals[boneIndex].Origin;
                rot = live.Rotation.IsFinite() && live.Rotation.LengthSquared() > 0.000001f ? live.Rotation.Normalized() : entityRot;
            }
            else
            {
                // Bones beyond restGlobals use an identity rest transform, placing them at the
                // entity origin.
                Transform3D world = entityWorld * (boneIndex < restGlobals.Length ? restGlobals[boneIndex] : Transform3D.Identity);
                pos = world.Origin.IsFinite() ? world.Origin : entityWorld.Origin;
                rot = world.Basis.Orthonormalized().GetRotationQuaternion();
            }

            float radius = GuessBoneRadius(boneNames[boneIndex]);
            _bodies[boneIndex] = new BoneBody
            {
                Position = pos,
                Rotation = rot,
                LinearVelocity = Vector3.Zero,
                AngularVelocity = Vector3.Zero,
                Radius = radius,
                IsRootWrapper = wrapper,
                Asleep = wrapper,
                SleepSteps = 0,
            };

            if (!wrapper)
            {
                centroidSum += pos;
                pieceCount++;
            }
        }

        // With no non-wrapper bones the centroid falls back to 0.8 m above the entity origin.
        Vector3 centroid = pieceCount > 0
            ? centroidSum / pieceCount
            : entityWorld.Origin + Vector3.Up * 0.8f;

        // Corpse inherits a little of the human's body velocity; bones scatter.
        Vector3 inherit = inheritedVelocity.IsFinite()
            ? inheritedVelocity * 0.6f
            : Vector3.Zero;

        // Caps inherited speed: an inherited 20 m/s becomes 12 after the 0.6 factor, then is
        // scaled down to 7.
        float inheritMax = 7f;
        float inheritLen = inherit.Length();
        if (inheritLen > inheritMax)
        {
            inherit *= inheritMax / inheritLen;
        }

        for (int boneIndex = 0; boneIndex < n; boneIndex++)
        {
            if (_bodies[boneIndex].IsRootWrapper)
            {
                continue;
            }

            // Each bone gets its own hash stream from seed and index; the draw order below is part
            // of the result, so reordering changes every scatter.
            uint h = Hash(seed ^ unchecked((uint)(boneIndex * 2654435769L + 17)));
            float dirX = NextUnit(ref h);
            float dirZ = NextUnit(ref h);
            float vertical = NextZeroToOne(ref h);
            float mass = NextZeroToOne(ref h);
            float restitutionNoise = NextZeroToOne(ref h);
            float noise = NextZeroToOne(ref h);

            _bodies[boneIndex].Restitution = GuessBoneRestitution(
                boneNames[boneIndex],
                restitutionNoise);

            bool headLike = boneNames[boneIndex].Contains("Head", StringComparison.OrdinalIgnoreCase) ||
                            boneNames[boneIndex].Contains("Skull", StringComparison.OrdinalIgnoreCase);
            // Head-like bones get 0.08–0.14, others 0.14–0.28; this later scales bounce kicks and
            // tilt torque.
            _bodies[boneIndex].Irregularity = headLike
                ? 0.08f + 0.06f * noise
                : 0.14f + 0.14f * noise;

            // Push direction is horizontal away from the centroid, falling back to the random
            // direction and then Forward if that is also near zero.
            Vector3 outward = _bodies[boneIndex].Position - centroid;
            outward.Y = 0f;
            if (outward.LengthSquared() < 0.0001f)
            {
                outward = new Vector3(dirX, 0f, dirZ);
            }

            if (outward.LengthSquared() > 0.000001f)
            {
                outward = outward.Normalized();
            }
            else
            {
                outward = Vector3.Forward;
            }

            // Height above the entity origin mapped onto 0..1 over 1.7 m; a bone 0.5 m up gives
            // 0.29, which takes the lower branch with push 1.2–2.6 and up kick 0.55–1.55.
            float heightFrac = Math.Clamp((_bodies[boneIndex].Position.Y - entityWorld.Origin.Y) / 1.7f, 0f, 1f);
            float pushScale = heightFrac < BoneCollisionRestitution ? 1.2f + mass * 1.4f : 1.5f + mass * 1.8f;
            Vector3 horiz = new Vector3(dirX, 0f, dirZ) * 0.75f;
            float upKick = heightFrac < BoneCollisionRestitution ? 0.55f + vertical * 1.0f : 0.95f + vertical * 1.4f;

            _bodies[boneIndex].LinearVelocity = inherit +
                outward * pushScale +
                horiz +
                Vector3.Up * upKick;

            // Random axis with speed 5.5–13.5 rad/s; a near-zero axis falls back to Right.
            Vector3 spinAxis = new Vector3(NextUnit(ref h), NextUnit(ref h), NextUnit(ref h));
            if (spinAxis.LengthSquared() < 0.0001f)
            {
                spinAxis = Vector3.Right;
            }
            else
            {
                spinAxis = spinAxis.Normalized();
            }

            float spinSpeed = 5.5f + NextZeroToOne(ref h) * 8.0f;
            _bodies[boneIndex].AngularVelocity = spinAxis * spinSpeed;
        }

        // Seed display with rest pose for frame 0 (no guest yet).
        WriteModelPoses(entityWorld, Array.Empty<Vector3>(), 0);
    }

    /// <summary>
    /// Per frame: sample origin ground once, read caller bone positions for ground proxy and
    /// spread, update reassembly, run substeps, then write poses.
    /// </summary>
    public void Step(
        float dt,
        Transform3D entityWorld,
        TrySampleGroundContact? sampleGround,
        ReadOnlySpan<Vector3> guestWorldBones,
        int guestValidCount)
    {
        if (BoneCount == 0)
        {
            return;
        }

        // A zero, negative or non-finite dt still refreshes poses but advances nothing.
        if (!float.IsFinite(dt) || dt <= 0f)
        {
            WriteModelPoses(entityWorld, Array.Empty<Vector3>(), 0);
            return;
        }

        // Clamping to 50 ms bounds how far a long frame can move bones.
        float safeDt = Math.Clamp(dt, 0f, 0.05f);
        _elapsed += safeDt;

        // Origin ground is sampled only once, on the first Step that has a sampler.
        if (!_originGroundSampled && sampleGround != null)
        {
            _originGroundSampled = true;
            _hasOriginGround = sampleGround(entityWorld.Origin, out var originPos, out _);
            _originGroundY = _hasOriginGround ? originPos.Y : entityWorld.Origin.Y;
        }

        // True when the entity origin sits more than 0.18 m above the sampled origin ground.
        bool amid = _hasOriginGround &&
                    entityWorld.Origin.Y > _originGroundY + 0.18f;

        float groundProxyY = entityWorld.Origin.Y;
        float spread = 0f;
        // groundProxyY becomes the lowest finite caller bone Y not more than 4 m below the origin,
        // capped at origin Y; spread is their mean horizontal distance from the origin.
        if (guestValidCount > 0)
        {
            float lowest = float.MaxValue;
            float sum = 0f;
            int cnt = 0;
            for (int i = 0; i < guestWorldBones.Length; i++)
            {
                Vector3 w = guestWorldBones[i];
                if (!w.IsFinite())
                {
                    continue;
                }

                if (w.Y < lowest && w.Y >= entityWorld.Origin.Y - 4.0f)
                {
                    lowest = w.Y;
                }

                float dx = w.X - entityWorld.Origin.X;
                float dz = w.Z - entityWorld.Origin.Z;
                sum += MathF.Sqrt(dx * dx + dz * dz);
                cnt++;
            }

            if (lowest < float.MaxValue)
            {
                groundProxyY = MathF.Min(entityWorld.Origin.Y, lowest);
            }

            if (cnt > 0)
            {
                spread = sum / cnt;
                _peakSpread = MathF.Max(_peakSpread, spread);
            }
        }

        // Starts at most once per Initialize: after 0.7 s, with at least four valid bones that
        // once spread past 0.85 m and are now within 0.4 m.
        if (!IsReassembling && _elapsed > 0.7f &&
            guestValidCount >= 4 &&
            _peakSpread > 0.85f &&
            spread < 0.4f)
        {
            IsReassembling = true;
            _reassemblyElapsed = 0f;
        }

        if (IsReassembling)
        {
            // With 50 ms frames the blend reaches 1 after five steps.
            _reassemblyElapsed += safeDt;
            ReassemblyBlend = Math.Clamp(_reassemblyElapsed / ReassemblyDuration, 0f, 1f);
            if (ReassemblyBlend >= 1f)
            {
                ReassemblyFinished = true;
            }
        }

        float subMax = 1f / 90f;
        // Substeps target 1/90 s: dt 0.05 gives ceil(4.5)=5, clamped to 4 of 0.0125 s; dt 0.016
        // gives 2 of 0.008 s.
        int subSteps = Math.Clamp((int)MathF.Ceiling(safeDt / subMax), 1, 4);
        float dtSub = safeDt / subSteps;
        // Exponential factors per substep keep drag and friction independent of substep size.
        float dragPow = MathF.Exp(-AirDragPerSecond * dtSub);
        float slideDecay = MathF.Exp(-GroundSlideFrictionPerSec * dtSub);
        float angDecayAlpha = 1f - MathF.Exp(-GroundAngularDecayPerSec * dtSub);

        for (int ss = 0; ss < subSteps; ss++)
        {
            for (int bi = 0; bi < BoneCount; bi++)
            {
                ref BoneBody b = ref _bodies[bi];
                if (b.IsRootWrapper || b.Asleep)
                {
                    continue;
                }

                // Velocity is updated before position, so gravity affects this substep's motion.
                b.LinearVelocity.Y += Gravity * dtSub;
                b.LinearVelocity *= dragPow;
                b.Position += b.LinearVelocity * dtSub;

                float angMag = b.AngularVelocity.Length();
                if (angMag > 0.0001f)
                {
                    Vector3 axis = b.AngularVelocity / angMag;
                    // Rotates by |ω|·dt about ω's axis in world space; normalizing stops drift
                    // from accumulating.
                    Quaternion dq = new Quaternion(axis, angMag * dtSub);
                    b.Rotation = (dq * b.Rotation).Normalized();
                }
            }

            // Pair collisions are skipped while reassembling and above 48 bones, since the loop is
            // quadratic.
            if (!IsReassembling && BoneCount <= 48)
            {
                for (int bi = 0; bi < BoneCount; bi++)
                {
                    ref BoneBody bodyA = ref _bodies[bi];
                    if (bodyA.IsRootWrapper)
                    {
                        continue;
                    }

                    for (int bj = bi + 1; bj < BoneCount; bj++)
                    {
                        ref BoneBody bodyB = ref _bodies[bj];
                        if (bodyB.IsRootWrapper)
                        {
                            continue;
                        }

                        if (bodyA.Asleep && bodyB.Asleep)
                        {
                            continue;
                        }

                        Vector3 delta = bodyB.Position - bodyA.Position;
                        // Bones touch at 1.15 times their combined radii; each is pushed half the
                        // overlap along the normal.
                        float touch = (bodyA.Radius + bodyB.Radius) * 1.15f;
                        float distSq = delta.LengthSquared();
                        if (distSq <= 0.000001f || distSq >= touch * touch)
                        {
                            continue;
                        }

                        float dist = MathF.Sqrt(distSq);
                        Vector3 normal = delta / dist;
                        float overlap = (touch - dist) * 0.5f;
                        bodyA.Position -= normal * overlap;
                        bodyB.Position += normal * overlap;

                        Vector3 relVel = bodyB.LinearVelocity - bodyA.LinearVelocity;
                        float normalSpeed = relVel.Dot(normal);
                        // Bodies already separating keep their velocities.
                        if (normalSpeed >= 0f)
                        {
                            continue;
                        }

                        // Equal and opposite impulses: approaching at 2 m/s, each gets 1.45, so
                        // they separate at 0.9 m/s, 0.45 of the approach speed.
                        float impulseMag = -0.725f * normalSpeed;
                        Vector3 impulse = normal * impulseMag;
                        bodyA.LinearVelocity -= impulse;
                        bodyB.LinearVelocity += impulse;

                        // Spin about the horizontal axis perpendicular to the normal; zero when
                        // the bones are stacked vertically.
                        Vector3 tangent = normal.Cross(Vector3.Up) * (impulseMag * 4.0f);
                        bodyA.AngularVelocity += tangent;
                        bodyB.AngularVelocity -= tangent;

                        // A sleeping body can still be shifted and have its velocity changed here,
                        // but it stays frozen unless the impulse exceeds 0.15.
                        if (impulseMag > 0.15f)
                        {
                            bodyA.Asleep = false;
                            bodyA.SleepSteps = 0;
                            bodyB.Asleep = false;
                            bodyB.SleepSteps = 0;
                        }
                    }
                }
            }

            // Ground pass: a body defaults to the proxy height with an up normal when there is no
            // sampler or no hit.
            for (int bi = 0; bi < BoneCount; bi++)
            {
                ref BoneBody b = ref _bodies[bi];
                if (b.IsRootWrapper || b.Asleep)
                {
                    continue;
                }

                float hy = groundProxyY;
                Vector3 n = Vector3.Up;

                if (sampleGround != null &&
                    sampleGround(b.Position, out var cpos, out var cn))
                {
                    float offX = b.Position.X - entityWorld.Origin.X;
                    float offZ = b.Position.Z - entityWorld.Origin.Z;
                    // Tests whether the bone is within 1.45 m horizontally of the entity origin.
                    bool overOrigin = offX * offX + offZ * offZ <= CryptSlabRadiusSq;
                    if (amid && overOrigin &&
                        entityWorld.Origin.Y > cpos.Y + 0.15f)
                    {
                        // Floating in air: only the origin slab is a real floor.
                        hy = entityWorld.Origin.Y;
                        n = Vector3.Up;
                    }
                    else
                    {
                        hy = cpos.Y;
                        n = cn.IsFinite() && cn.LengthSquared() > 0.0001f ? cn.Normalized() : Vector3.Up;
                    }
                }

                // Contact height for the bone's centre, one radius above the ground.
                float floor = hy + b.Radius;

                // Penetration is corrected by snapping the centre onto the floor before velocities
                // are resolved.
                if (b.Position.Y <= floor)
                {
                    b.Position.Y = floor;
                    float outgoing = b.LinearVelocity.Dot(n);
                    Vector3 planar = b.LinearVelocity - n * outgoing;

                    // Bounces only when approaching faster than 0.2 m/s: outgoing −3 with
                    // Restitution 0.45 gives 1.35 m/s back, and friction 0.84 cuts a 2 m/s slide
                    // to 1.16.
                    if (outgoing < -BounceMinNormalSpeed)
                    {
                        float restitution = -b.Restitution * outgoing;
                        float planarSpeed = planar.Length();
                        float frictionLoss = ImpactCoulombMu * -outgoing;
                        Vector3 slide = planarSpeed > frictionLoss && planarSpeed > 0.0001f
                            ? planar * ((planarSpeed - frictionLoss) / planarSpeed)
                            : Vector3.Zero;

                        // The bone's local right axis projected onto the ground plane adds an
                        // Irregularity-scaled sideways kick.
                        Vector3 pitchAxis = b.Rotation * Vector3.Right;
                        Vector3 tangent = pitchAxis - n * pitchAxis.Dot(n);
                        float tLen2 = tangent.LengthSquared();
                        if (tLen2 > 0.0001f)
                        {
                            tangent /= MathF.Sqrt(tLen2);
                            slide += tangent * (b.Irregularity * -outgoing * 0.55f);
                        }
                        else
                        {
                            tangent = Vector3.Zero;
                        }

                        b.LinearVelocity = n * restitution + slide;

                        // Radius is floored at 0.05 m so small bones don't get extreme spin.
                        float invR = 1f / MathF.Max(b.Radius, 0.05f);
                        Vector3 torqueFromSlide = n.Cross(slide) * invR;
                        Vector3 torqueFromTilt = n.Cross(tangent) * (b.Irregularity * -outgoing * 6.5f);
                        // Keeps 65% of the old spin plus rolling and tilt torque, then caps the
                        // magnitude at 18 rad/s.
                        b.AngularVelocity = b.AngularVelocity * 0.65f + torqueFromSlide * 0.35f + torqueFromTilt;
                        float angMag = b.AngularVelocity.Length();
                        if (angMag > 18f)
                        {
                            b.AngularVelocity *= 18f / angMag;
                        }
                    }
                    else
                    {
                        // Resting contact: strip downward speed first, then slow the slide.
                        if (outgoing < 0f)
                        {
                            b.LinearVelocity = planar;
                        }

                        // After any downward speed is stripped, only upward normal speed survives,
                        // and the slide decays by slideDecay.
                        Vector3 slidePlanar = planar * slideDecay;
                        float remainingNormal = b.LinearVelocity.Dot(n);
                        b.LinearVelocity = (remainingNormal > 0f ? n * remainingNormal : Vector3.Zero) + slidePlanar;

                        // Spin eases toward rolling without slipping at the current slide speed.
                        Vector3 rollingSpin = n.Cross(slidePlanar) * (1f / MathF.Max(b.Radius, 0.05f));
                        b.AngularVelocity = b.AngularVelocity.Lerp(rollingSpin, angDecayAlpha);
                    }

                    // Twelve consecutive quiet contact substeps zero the velocities and put the
                    // body to sleep; airborne or moving substeps reset the count.
                    if (b.LinearVelocity.LengthSquared() <= SleepSpeedSq &&
                        b.AngularVelocity.LengthSquared() <= BounceMinNormalSpeed)
                    {
                        b.SleepSteps++;
                        if (b.SleepSteps >= SleepStepsRequired)
                        {
                            b.LinearVelocity = Vector3.Zero;
                            b.AngularVelocity = Vector3.Zero;
                            b.Asleep = true;
                        }
                    }
                    else
                    {
                        b.SleepSteps = 0;
                    }
                }
                else
                {
                    b.SleepSteps = 0;
                }
            }
        }

        WriteModelPoses(entityWorld, guestWorldBones, guestValidCount);
    }

    /// <summary>
    /// Writes each bone's pose into the entity's model space. While reassembling, a bone with a
    /// finite guest world position is drawn toward it by ReassemblyBlend.
    /// </summary>
    private void WriteModelPoses(Transform3D entityWorld, ReadOnlySpan<Vector3> guestWorldBones, int guestValidCount)
    {
        // Converts every bone, wrappers included, from world space into the entity's model space.
        Transform3D toModel = entityWorld.AffineInverse();
        for (int i = 0; i < BoneCount; i++)
        {
            ref BoneBody b = ref _bodies[i];
            Vector3 position = b.Position;
            if (IsReassembling && i < guestValidCount && i < guestWorldBones.Length && guestWorldBones[i].IsFinite())
            {
                position = position.Lerp(guestWorldBones[i], ReassemblyBlend);
            }

            _modelPoses[i] = toModel * new Transform3D(new Basis(b.Rotation), position);
        }
    }

    /// <summary>
    /// First matching group wins by case-insensitive substring: 0.11 for head and torso names,
    /// 0.085 for spine and upper limbs, 0.06 otherwise, 0.07 for null or empty.
    /// </summary>
    public static float GuessBoneRadius(string boneName)
    {
        if (string.IsNullOrEmpty(boneName))
        {
            return 0.07f;
        }

        if (boneName.Contains("Head", StringComparison.OrdinalIgnoreCase) ||
            boneName.Contains("Skull", StringComparison.OrdinalIgnoreCase) ||
            boneName.Contains("Chest", StringComparison.OrdinalIgnoreCase) ||
            boneName.Contains("Rib", StringComparison.OrdinalIgnoreCase) ||
            boneName.Contains("Pelvis", StringComparison.OrdinalIgnoreCase) ||
            boneName.Contains("Hip", StringComparison.OrdinalIgnoreCase))
        {
            return 0.11f;
        }

        if (boneName.Contains("Spine", StringComparison.OrdinalIgnoreCase) ||
            boneName.Contains("Thigh", StringComparison.OrdinalIgnoreCase) ||
            boneName.Contains("UpperArm", StringComparison.OrdinalIgnoreCase) ||
            boneName.Contains("Clavicle", StringComparison.OrdinalIgnoreCase))
        {
            return 0.085f;
        }

        return 0.06f;
    }

    /// <summary>
    /// unitNoise in 0..1 adds up to 0.10, giving 0.48–0.58, 0.38–0.48 or 0.42–0.52; the first group
    /// is checked first.
    /// </summary>
    public static float GuessBoneRestitution(string boneName, float unitNoise)
    {
        // Limbs and head bounce a little more; mid-body bones bounce less.
        float n = unitNoise * 0.10f;
        if (!string.IsNullOrEmpty(boneName))
        {
            if (boneName.Contains("Head", StringComparison.OrdinalIgnoreCase) ||
                boneName.Contains("Skull", StringComparison.OrdinalIgnoreCase) ||
                boneName.Contains("Femur", StringComparison.OrdinalIgnoreCase) ||
                boneName.Contains("Thigh", StringComparison.OrdinalIgnoreCase) ||
                boneName.Contains("Tibia", StringComparison.OrdinalIgnoreCase) ||
                boneName.Contains("Calf", StringComparison.OrdinalIgnoreCase) ||
                boneName.Contains("Humerus", StringComparison.OrdinalIgnoreCase) ||
                boneName.Contains("Forearm", StringComparison.OrdinalIgnoreCase) ||
                boneName.Contains("Ulna", StringComparison.OrdinalIgnoreCase) ||
                boneName.Contains("UpperArm", StringComparison.OrdinalIgnoreCase))
            {
                return 0.48f + n;
            }
        }

        if (!string.IsNullOrEmpty(boneName))
        {
            if (boneName.Contains("Pelvis", StringComparison.OrdinalIgnoreCase) ||
                boneName.Contains("Hip", StringComparison.OrdinalIgnoreCase) ||
                boneName.Contains("Chest", StringComparison.OrdinalIgnoreCase) ||
                boneName.Contains("Rib", StringComparison.OrdinalIgnoreCase) ||
                boneName.Contains("Spine", StringComparison.OrdinalIgnoreCase))
            {
                return 0.38f + n;
            }
        }

        return 0.42f + n;
    }

    /// <summary>
    /// Integer mixing hash; zero is mapped to 1 so a stream can never stick at zero.
    /// </summary>
    private static uint Hash(uint x)
    {
        x ^= x >> 16;
        x *= 0x7FEB352Du;
        x ^= x >> 15;
        x *= 0x846CA68Bu;
        x ^= x >> 16;
        return x == 0 ? 1u : x;
    }

    private static float NextZeroToOne(ref uint state)
    {
        state = Hash(state);
        // Uses the low 16 bits, giving a value from 0 to 1 inclusive.
        return (state & 0xFFFFu) / 65535f;
    }

    private static float NextUnit(ref uint state)
    {
        // Maps the 0..1 draw onto −1..1.
        return NextZeroToOne(ref state) * 2f - 1f;
    }
}
