using System;
using System.Numerics;
using Godot;

namespace Peldelix.Physics
{
    /// <summary>
    /// The decisions made when a statue's cloth is drawn: which instance record a block
    /// uses, which two frames a draw blends between, and the blended pose in mesh space.
    /// </summary>
    public static class Engine_ClothStated
    {
        /// <param name="skinned">whether the block is skinned</param>
        /// <param name="slot">the block's slot</param>
        /// <param name="rigidRecords">instance records already tagged cloth-rigid</param>
        public static int Record(bool skinned, int slot, int rigidRecords)
        {
            // Rigid blocks use their slot directly, while skinned blocks' records come after all
            // the rigid ones. For example, rigidRecords 3 and slot 1 give record 4.
            if (!skinned) return slot;
            return rigidRecords + slot;
        }

        /// <summary>
        /// The two frames a draw blends between and the factor. A NaN draw tick, a first
        /// frame without data, or a draw at or past the first stamp all read frame 0 alone.
        /// Otherwise the first frame whose stamp the draw has reached is blended towards its
        /// predecessor; when none is reached, the last frame with data is read alone.
        /// </summary>
        /// <param name="stamps">per-frame stamps, newest first, NaN where a frame has no data</param>
        /// <param name="drawTick">the draw's measure along those frames</param>
        /// <returns>source, destination and t; (-1,-1,1) when there are no stamps</returns>
        public static (int A, int B, float T) Locate(ReadOnlySpan<double> stamps, double drawTick)
        {
            if (stamps.Length == 0) return (-1, -1, 1);
            // Stamps fall from newest to oldest, so a draw at or beyond stamps[0] is ahead of
            // every frame.
            if (double.IsNaN(drawTick) || double.IsNaN(stamps[0]) || drawTick >= stamps[0])
                return (0, 0, 1);

            for (int f = 1; f < stamps.Length; f++)
            {
                double stamp = stamps[f];
                // The search stops at the first frame without data, even if later frames have
                // stamps.
                if (double.IsNaN(stamp)) break;
                if (drawTick >= stamp)
                {
                    // Equal neighbouring stamps give span 0 and t 1, which reads the newer frame.
                    // For stamps 10, 8, 5 and drawTick 9: f is 1, span is 2 and t is 0.5, so the
                    // result is (1, 0, 0.5).
                    double span = stamps[f - 1] - stamp;
                    float t = span > 0 ? (float)Math.Clamp((drawTick - stamp) / span, 0, 1) : 1f;
                    return (f, f - 1, t);
                }
            }

            // No stamp was reached, so the last index that is not NaN (walking back from the end)
            // is held alone. For stamps 10, 8, 5 and drawTick 4 this gives (2, 2, 1).
            int last = stamps.Length - 1;
            while (last > 0 && double.IsNaN(stamps[last])) last--;
            return (last, last, 1);
        }

        /// <summary>
        /// One draw's pose: each vertex's position, normal and tangent blended from the
        /// previous frame to the current by t, then moved into mesh space. A vertex is twelve
        /// floats — position, normal, tangent with its w in the last. count is clipped to the
        /// output arrays and to the current frame; the previous frame is read only when t &lt; 1
        /// and it holds count vertices. Returns the positions' bounds, (MaxValue, MinValue)
        /// for an empty set.
        /// </summary>
        public static (PhysVec4 Lo, PhysVec4 Hi) Blend(ReadOnlySpan<float> previous,
            ReadOnlySpan<float> current, float t, int count,
            PhysVec4[] positions, PhysVec4[] normals, PhysVec4[] tangents)
        {
            count = Math.Min(count, Math.Min(positions.Length, Math.Min(normals.Length, tangents.Length)));
            count = Math.Min(count, current.Length / 12);
            // Blending needs the previous frame to cover every vertex drawn, otherwise the current
            // frame is used alone. A negative count draws nothing and leaves the bounds at their
            // start values.
            bool lerp = t < 1f && previous.Length >= count * 12;

            var lo = new PhysVec4(float.MaxValue, float.MaxValue, float.MaxValue, 0);
            var hi = new PhysVec4(float.MinValue, float.MinValue, float.MinValue, 0);

            for (int v = 0; v < count; v++)
            {
                var cur = current.Slice(v * 12, 12);
                // Positions carry w 1 and normals w 0, while the tangent keeps the w stored in its
                // float 11.
                var position = Lane(cur, 0, 1);
                var normal = Lane(cur, 4, 0);
                var tangent = Lane(cur, 8, cur[11]);
                if (lerp)
                {
                    var prev = previous.Slice(v * 12, 12);
                    // Lerp keeps the current frame's w, so the tangent's w is never blended.
                    position = Lerp(Lane(prev, 0, 1), position, t);
                    normal = Lerp(Lane(prev, 4, 0), normal, t);
                    tangent = Lerp(Lane(prev, 8, prev[11]), tangent, t);
                }

                position = Engine_ClothBuilder.ToMeshSpace(position);
                positions[v] = position;
                normals[v] = Engine_ClothBuilder.ToMeshSpace(normal);
                tangents[v] = Engine_ClothBuilder.ToMeshSpace(tangent);

                // Bounds are taken from the mesh-space positions with w 0. With no vertices, lo
                // stays above hi.
                lo = new(MathF.Min(lo.X, position.X), MathF.Min(lo.Y, position.Y), MathF.Min(lo.Z, position.Z), 0);
                hi = new(MathF.Max(hi.X, position.X), MathF.Max(hi.Y, position.Y), MathF.Max(hi.Z, position.Z), 0);
            }

            return (lo, hi);
        }

        private static PhysVec4 Lane(ReadOnlySpan<float> vertex, int at, float w)
        {
            return new(vertex[at], vertex[at + 1], vertex[at + 2], w);
        }

        private static PhysVec4 Lerp(in PhysVec4 a, in PhysVec4 b, float t)
        {
            return new(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t,
                       a.Z + (b.Z - a.Z) * t, b.W);
        }
    }
}
