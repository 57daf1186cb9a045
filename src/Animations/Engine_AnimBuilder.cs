/*
 * Turns parsed clips into Godot Animation resources, or into plain key arrays when no skeleton is
 * involved. Build and DecodeKeys both sample the decoder once per frame at frame/Fps, up to
 * MaxFrames frames. Both skip frames whose decode fails, replace near-zero quaternions with
 * identity, and convert values with Engine_AnimSkeleton.ToYUp. Build first maps each track-map
 * entry to a skeleton bone. It does this through MapTracks, which matches names against the table
 * from BoneCandidates and settles repeated names by parent track, then by bones not yet taken. The
 * pose row index is the track index in both paths, so row t of the decoded pose always feeds track
 * t.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace Peldelix.Animations;

public static class Engine_AnimBuilder
{
    /// <summary>Frames are sampled out to the TOC boundary, with a safety cap.</summary>
    public const int MaxFrames = 4096;

    /// <summary>The decoded transform tracks of one clip.</summary>
    public sealed class DecodedKeys
    {
        /// <summary>The clip length in seconds, using the clip rate the track was sampled at.</summary>
        public float Length;
        /// <summary>One key-time array per mapped track, empty for a track the decoded pose did not cover.</summary>
        public float[][] Times = Array.Empty<float[]>();
        /// <summary>
        /// Each row is parallel to Times for the same track: index k in all three arrays is one
        /// sampled frame.
        /// </summary>
        public Quaternion[][] Rotations = Array.Empty<Quaternion[]>();
        public Vector3[][] Positions = Array.Empty<Vector3[]>();
    }

    public static Animation Build(AnimClip clip, Engine_AnimDecoder decoder, Skeleton3D skeleton, string skeletonNodePath)
    {
        if (clip.Fps <= 0f || clip.TocFrameCount == 0 || skeleton.GetBoneCount() == 0)
            return null;

        // TocFrameCount is clamped to MaxFrames, so a 10000-frame clip is sampled only for its
        // first 4096 frames.
        int frames = (int)Math.Min(clip.TocFrameCount, (uint)MaxFrames);
        int[] trackBones = MapTracks(clip, skeleton);
        if (trackBones.Length == 0)
            return null;

        // The length spans from the first key to the last: 31 frames at 30 fps gives 1.0 s. A
        // single frame is treated as two, so it lasts 1/Fps instead of 0.
        float length = MathF.Max(frames - 1f, 1f) / clip.Fps;
        var animation = new Animation
        {
            Length = length,
            LoopMode = Animation.LoopModeEnum.Linear,
            ResourceName = Engine_AnimNaming.CleanClipName(clip.Name),
        };

        // A value of -1 means the track has no animation track of that kind; the sampling loop
        // below checks this.
        int[] rotationTracks = new int[trackBones.Length];
        int[] positionTracks = new int[trackBones.Length];
        for (int t = 0; t < trackBones.Length; t++)
        {
            rotationTracks[t] = -1;
            positionTracks[t] = -1;
            if (trackBones[t] < 0)
                continue;

            string path = skeletonNodePath + ":" + skeleton.GetBoneName(trackBones[t]);
            rotationTracks[t] = animation.AddTrack(Animation.TrackType.Rotation3D);
            animation.TrackSetPath(rotationTracks[t], path);
            animation.TrackSetInterpolationType(rotationTracks[t], Animation.InterpolationType.Linear);
            // Root bones get only a rotation track. A bone with a parent also gets a position
            // track.
            if (skeleton.GetBoneParent(trackBones[t]) >= 0)
            {
                positionTracks[t] = animation.AddTrack(Animation.TrackType.Position3D);
                animation.TrackSetPath(positionTracks[t], path);
                animation.TrackSetInterpolationType(positionTracks[t], Animation.InterpolationType.Linear);
            }
        }

        var pose = new DecodedPose();
        for (int frame = 0; frame < frames; frame++)
        {
            float time = frame / clip.Fps;
            // A failed decode leaves no key at this time, so tracks can have gaps that linear
            // interpolation bridges.
            if (!decoder.Decode(clip, time, pose) || !pose.Ok)
                continue;

            for (int track = 0; track < trackBones.Length; track++)
            {
                int bone = trackBones[track];
                // Pose rows line up with track indices, so tracks past pose.BoneCount have no data
                // in this frame.
                if (bone < 0 || track >= pose.BoneCount || rotationTracks[track] < 0)
                    continue;

                // BoneQuats stores four floats per row and BoneTrans three, so row t starts at t*4
                // and t*3.
                var q = new Quaternion(pose.BoneQuats[track * 4 + 0], pose.BoneQuats[track * 4 + 1], pose.BoneQuats[track * 4 + 2], pose.BoneQuats[track * 4 + 3]);
                // A near-zero quaternion cannot be normalized usefully, so it is replaced with the
                // identity rotation.
                if (q.LengthSquared() <= 1e-12f)
                    q = Quaternion.Identity;
                else if (!q.IsNormalized())
                    q = q.Normalized();

                animation.RotationTrackInsertKey(rotationTracks[track], time, Engine_AnimSkeleton.ToYUp(q));
                if (positionTracks[track] >= 0)
                    animation.PositionTrackInsertKey(positionTracks[track], time,
                        Engine_AnimSkeleton.ToYUp(new Vector3(pose.BoneTrans[track * 3 + 0], pose.BoneTrans[track * 3 + 1], pose.BoneTrans[track * 3 + 2])));
            }
        }

        // Returns null when no track could be created, the same result as the early exits above.
        return animation.GetTrackCount() > 0 ? animation : null;
    }

    /// <summary>
    /// Decodes a clip's transform tracks without touching any skeleton.
    /// The row order matches <see cref="MapTracks(AnimClip, Skeleton3D, System.Collections.Generic.Dictionary{string, System.Collections.Generic.List{int}})"/>.
    /// </summary>
    public static DecodedKeys DecodeKeys(AnimClip clip, Engine_AnimDecoder decoder)
    {
        if (clip.Fps <= 0f || clip.TocFrameCount == 0 || clip.TrackMap == null || clip.TrackMap.Count == 0)
            return null;

        int frames = (int)Math.Min(clip.TocFrameCount, (uint)MaxFrames);
        int trackCount = clip.TrackMap.Count;
        var pose = new DecodedPose();

        // The scratch arrays are allocated at the first decoded frame. liveTracks is set there to
        // min(trackCount, pose.BoneCount) and can only shrink later. liveFrames counts decoded
        // frames, so the key arrays stay packed even when some frames fail.
        int liveTracks = 0;
        float[] scratchTimes = new float[frames];
        Quaternion[][] scratchRot = null;
        Vector3[][] scratchPos = null;
        int liveFrames = 0;
        for (int frame = 0; frame < frames; frame++)
        {
            float time = frame / clip.Fps;
            if (!decoder.Decode(clip, time, pose) || !pose.Ok)
                continue;

            int liveHere = Math.Min(trackCount, pose.BoneCount);
            if (scratchRot == null)
            {
                liveTracks = liveHere;
                scratchRot = new Quaternion[trackCount][];
                scratchPos = new Vector3[trackCount][];
                for (int track = 0; track < liveTracks; track++)
                {
                    scratchRot[track] = new Quaternion[frames];
                    scratchPos[track] = new Vector3[frames];
                }

                for (int track = liveTracks; track < trackCount; track++)
                {
                    scratchRot[track] = Array.Empty<Quaternion>();
                    scratchPos[track] = Array.Empty<Vector3>();
                }
            }
            else if (liveHere < liveTracks)
            {
                // If a later pose has fewer rows, the tracks beyond it are dropped entirely below.
                // They are not kept with partial data.
                liveTracks = liveHere;
            }

            int at = liveFrames++;
            scratchTimes[at] = time;
            for (int track = 0; track < liveTracks; track++)
            {
                var q = new Quaternion(pose.BoneQuats[track * 4 + 0], pose.BoneQuats[track * 4 + 1], pose.BoneQuats[track * 4 + 2], pose.BoneQuats[track * 4 + 3]);
                if (q.LengthSquared() <= 1e-12f)
                    q = Quaternion.Identity;
                else if (!q.IsNormalized())
                    q = q.Normalized();
                scratchRot[track][at] = Engine_AnimSkeleton.ToYUp(q);
                scratchPos[track][at] = Engine_AnimSkeleton.ToYUp(new Vector3(pose.BoneTrans[track * 3 + 0], pose.BoneTrans[track * 3 + 1], pose.BoneTrans[track * 3 + 2]));
            }
        }

        // Length uses the full frame count, not liveFrames, so it equals Build's length even when
        // frames failed.
        var decoded = new DecodedKeys
        {
            Length = MathF.Max(frames - 1f, 1f) / clip.Fps,
            Times = new float[trackCount][],
            Rotations = scratchRot ?? new Quaternion[trackCount][],
            Positions = scratchPos ?? new Vector3[trackCount][],
        };
        // No frame decoded, so every row is returned empty while trackCount rows are kept.
        if (scratchRot == null)
        {
            for (int track = 0; track < trackCount; track++)
            {
                decoded.Times[track] = Array.Empty<float>();
                decoded.Rotations[track] = Array.Empty<Quaternion>();
                decoded.Positions[track] = Array.Empty<Vector3>();
            }
            return decoded;
        }

        if (liveFrames < frames)
        {
            // Trims the unused tail after failed frames. decoded.Rotations and decoded.Positions
            // are the scratch arrays, so resizing through them updates the returned rows.
            Array.Resize(ref scratchTimes, liveFrames);
            for (int track = 0; track < liveTracks; track++)
            {
                Array.Resize(ref decoded.Rotations[track], liveFrames);
                Array.Resize(ref decoded.Positions[track], liveFrames);
            }
        }

        for (int track = 0; track < trackCount; track++)
        {
            if (track < liveTracks)
                decoded.Times[track] = scratchTimes;
            else
            {
                decoded.Times[track] = Array.Empty<float>();
                decoded.Rotations[track] = Array.Empty<Quaternion>();
                decoded.Positions[track] = Array.Empty<Vector3>();
            }
        }
        return decoded;
    }

    /// <summary>
    /// The lookup a body can collapse to, keyed by normalized bone name.
    ///
    /// A body carries the same bone more than once, so every bare name keeps all its
    /// hits and <see cref="MapTracks(AnimClip, Skeleton3D, System.Collections.Generic.Dictionary{string, System.Collections.Generic.List{int}})"/>
    /// resolves hierarchy-aware. Building this is the one skeleton scan the batch needs.
    /// </summary>
    public static Dictionary<string, List<int>> BoneCandidates(Skeleton3D skeleton)
    {
        // Each bone is registered under three keys: its plain name, that name with the shadow form
        // removed, and "shadow_" plus that bare name. All three can lead back to the same index.
        // Keys that collide are stored only once for each bone, and empty keys are skipped.
        int boneCount = skeleton.GetBoneCount();
        var candidates = new Dictionary<string, List<int>>(boneCount * 2);
        void AddCandidate(string key, int index)
        {
            if (key.Length == 0)
                return;
            if (!candidates.TryGetValue(key, out List<int>? bones))
            {
                bones = new List<int>();
                candidates[key] = bones;
            }
            if (!bones.Contains(index))
                bones.Add(index);
        }

        for (int i = 0; i < boneCount; i++)
        {
            string plain = Engine_AnimNaming.Plain(skeleton.GetBoneName(i));
            string bare = Engine_AnimNaming.WithoutShadow(plain);
            AddCandidate(plain, i); // exact (non-shadow) name
            AddCandidate(bare, i); // promoted-shadow name
            AddCandidate("shadow_" + bare, i); // shadow name
        }
        return candidates;
    }

    private static int[] MapTracks(AnimClip clip, Skeleton3D skeleton)
        => MapTracks(clip, skeleton, BoneCandidates(skeleton));

    /// <summary>
    /// Resolves a clip's tracks against a pre-built candidate table, hierarchy-aware.
    /// </summary>
    public static int[] MapTracks(AnimClip clip, Skeleton3D skeleton, Dictionary<string, List<int>> candidates)
    {
        // Each entry resolves to a skeleton bone index, or -1 if none fits. Parent values refer to
        // earlier or later entries of the same track map.
        if (clip.TrackMap == null || clip.TrackMap.Count == 0)
            return Array.Empty<int>();

        var resolved = new int[clip.TrackMap.Count];
        for (int i = 0; i < resolved.Length; i++) resolved[i] = -1;

        int matched = 0;
        for (int track = 0; track < resolved.Length; track++)
        {
            AnimTrackBone entry = clip.TrackMap[track];
            string norm = Engine_AnimNaming.Plain(entry.Name);
            if (norm.Length == 0 || norm == "locator")
            {
                // An unnamed or "locator" entry maps only if it is a root, and then to the first
                // root bone no other track has taken yet.
                resolved[track] = entry.Parent < 0 ? FirstRoot(skeleton, resolved, track) : -1;
                if (resolved[track] >= 0) matched++;
                continue;
            }

            List<int> options = Options(candidates, norm);
            if (options.Count == 0)
            {
                // With no name match, only a root entry whose name starts with "0x" falls back to
                // a root bone.
                if (entry.Parent < 0 && norm.StartsWith("0x", StringComparison.Ordinal))
                {
                    resolved[track] = FirstRoot(skeleton, resolved, track);
                    if (resolved[track] >= 0) matched++;
                }
                continue;
            }
            if (options.Count == 1)
            {
                // A single candidate is taken even if another track already uses it.
                resolved[track] = options[0];
                matched++;
                continue;
            }

            // A bone repeated across a body is ambiguous by bare name. Resolve by the
            // track's parent first, then by the first candidate not yet used.
            int wantedParent = entry.Parent < 0 ? -1 : entry.Parent < resolved.Length && resolved[entry.Parent] >= 0 ? resolved[entry.Parent] : -2;
            int picked = -1;
            foreach (int c in options)
            {
                if (wantedParent != -2 && skeleton.GetBoneParent(c) == wantedParent && !AlreadyUsed(resolved, track, c))
                {
                    picked = c;
                    break;
                }
            }

            if (picked < 0)
            {
                foreach (int c in options)
                {
                    if (!AlreadyUsed(resolved, track, c))
                    {
                        picked = c;
                        break;
                    }
                }
            }

            if (picked < 0)
                picked = options[0];
            resolved[track] = picked;
            matched++;
        }
        // An empty result makes Build return null, so a clip with no matched track produces no
        // animation.
        return matched > 0 ? resolved : Array.Empty<int>();
    }

    /// <summary>
    /// Gathers candidates from the exact, bare and shadow keys in that order, without duplicates.
    /// Earlier keys therefore win ties in MapTracks.
    /// </summary>
    private static List<int> Options(Dictionary<string, List<int>> candidates, string norm)
    {
        var options = new List<int>();
        void Append(string key)
        {
            if (!candidates.TryGetValue(key, out List<int> bones))
                return;
            foreach (int c in bones)
                if (!options.Contains(c))
                    options.Add(c);
        }

        Append(norm); // exact (non-shadow) name 
        string bare = Engine_AnimNaming.WithoutShadow(norm);
        Append(bare); // promoted-shadow name
        Append("shadow_" + bare); // shadow name
        return options;
    }

    /// <summary>
    /// A linear scan of every other track, so resolving n tracks costs about n squared checks in
    /// the worst case.
    /// </summary>
    private static bool AlreadyUsed(int[] resolved, int track, int candidate)
    {
        for (int i = 0; i < resolved.Length; i++)
            if (i != track && resolved[i] == candidate)
                return true;
        return false;
    }

    /// <summary>
    /// Prefers a root bone no other track uses, falls back to the first root even if it is taken,
    /// and returns -1 only when the skeleton has no root.
    /// </summary>
    private static int FirstRoot(Skeleton3D skeleton, int[] resolved, int track)
    {
        for (int i = 0; i < skeleton.GetBoneCount(); i++)
            if (skeleton.GetBoneParent(i) < 0 && !AlreadyUsed(resolved, track, i))
                return i;
        for (int i = 0; i < skeleton.GetBoneCount(); i++)
            if (skeleton.GetBoneParent(i) < 0)
                return i;
        return -1;
    }
}
