using System;
using Godot;

namespace Peldelix.Lighting;

public static partial class Engine_LevelShadowMaps
{
    public sealed partial class BvhTree
    {
        /// <summary>
        /// The nearest triangle a ray meets between tMin and tMax. Only triangles carrying a
        /// flag of <paramref name="triangleMask"/> and none of <paramref name="excludeFlags"/>
        /// count, and only subtrees whose class bits meet <paramref name="subtreeMask"/> are
        /// entered. Triangles are two-sided unless <paramref name="cullBackFaces"/> is non-zero,
        /// which skips those facing away from the ray. The normal is the hit triangle's.
        /// </summary>
        public bool TraceClosestHit(Vector3 origin, Vector3 direction, float tMin, float tMax,
            out float hitT, out Vector3 hitNormal, uint triangleMask, uint subtreeMask, int cullBackFaces, uint excludeFlags)
        {
            hitT = tMax;
            hitNormal = Vector3.Zero;
            if (_nodeCount <= 0 || _triangles.Length == 0 || !(tMax > tMin)) return false;
            var inverse = new Vector3(1f / direction.X, 1f / direction.Y, 1f / direction.Z);
            bool hit = false;
            Span<int> stack = stackalloc int[64];
            int top = 0;
            stack[top++] = 0;
            while (top > 0)
            {
                ref readonly Node node = ref _nodes[stack[--top]];
                if (!IntersectAabb(origin, inverse.X, inverse.Y, inverse.Z, node.Min, node.Max, tMin, hitT, out _)) continue;
                if (node.Count > 0)
                {
                    int end = node.LeftOrFirst + node.Count;
                    for (int i = node.LeftOrFirst; i < end; i++)
                    {
                        ref readonly BvhTriangle tri = ref _triangles[i];
                        if ((tri.Flags & triangleMask) == 0u || (tri.Flags & excludeFlags) != 0u) continue;
                        if (!RayHitsTriangle(origin, direction, in tri, cullBackFaces != 0, out float t)) continue;
                        if (t < tMin || t > hitT) continue;
                        hitT = t;
                        hitNormal = tri.Normal;
                        hit = true;
                    }
                    continue;
                }
                // An inner node stores its subtree's class bits negated in Count.
                if (((uint)(-node.Count) & subtreeMask) == 0u) continue;
                // Deeper than the stack holds is not expected from the build; such a branch is dropped.
                if (top + 2 > stack.Length) continue;
                stack[top++] = node.LeftOrFirst + 1;
                stack[top++] = node.LeftOrFirst;
            }
            if (!hit) hitT = 0f;
            return hit;
        }

        // Möller–Trumbore.
        private static bool RayHitsTriangle(Vector3 origin, Vector3 direction, in BvhTriangle tri, bool cullBackFaces, out float t)
        {
            t = 0f;
            Vector3 e1 = tri.Edge1, e2 = tri.Edge2;
            Vector3 p = direction.Cross(e2);
            float det = e1.Dot(p);
            if (cullBackFaces ? det <= 1e-12f : MathF.Abs(det) <= 1e-12f) return false;
            float inv = 1f / det;
            Vector3 s = origin - tri.V0;
            float u = s.Dot(p) * inv;
            if (u < 0f || u > 1f) return false;
            Vector3 q = s.Cross(e1);
            float v = direction.Dot(q) * inv;
            if (v < 0f || u + v > 1f) return false;
            t = e2.Dot(q) * inv;
            return true;
        }
    }
}
