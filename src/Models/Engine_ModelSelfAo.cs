using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using Godot;

namespace Peldelix.Models
{
    /// <summary>
    /// Ambient occlusion a model casts on itself, per vertex: 1 is open sky, 0 fully enclosed.
    /// Each vertex traces a cosine-weighted hemisphere of rays against the model's own triangles.
    /// Results are kept in memory and, under CacheModelsAoDirectory, as .selfao files.
    /// </summary>
    public static class Engine_ModelSelfAo
    {
        /// <summary>One surface of a composite: its positions, normals (may be empty) and triangle
        /// indices.</summary>
        public readonly record struct CompositeSurfaceInput(Vector3[] Positions, Vector3[] Normals, int[] Indices);

        private const int RayCount = 32;
        private const int FileVersion = 1;
        private const uint FileMagic = 0x4F414C53u; // "SLAO"

        /// <summary>Rays start this far along the normal and ignore hits closer than RayStart, as a
        /// fraction of the mesh's bounding diagonal, so a vertex does not hit its own faces.</summary>
        private const float RayOffset = 0.002f;
        private const float RayStart = 0.001f;
        /// <summary>Occluders past this fraction of the bounding diagonal do not count.</summary>
        private const float RayReach = 0.5f;

        private static readonly Vector3[] Kernel = BuildCosineFibonacciHemisphere(RayCount);
        private static readonly ConcurrentDictionary<string, float[]> Memory = new(StringComparer.Ordinal);

        public static string CacheModelsAoDirectory =>
            Path.Combine(Peldelix.Core.Engine_Title.Active.CacheDirectory, "models_ao");

        public static void ClearMemoryCache() => Memory.Clear();

        /// <summary>
        /// Directions in tangent space (Z along the normal), spread on a Fibonacci spiral and
        /// weighted by the cosine to the normal.
        /// </summary>
        public static Vector3[] BuildCosineFibonacciHemisphere(int count)
        {
            var dirs = new Vector3[Math.Max(count, 0)];
            float golden = MathF.PI * (3f - MathF.Sqrt(5f));
            for (int i = 0; i < dirs.Length; i++)
            {
                float u = (i + 0.5f) / dirs.Length;
                float r = MathF.Sqrt(u);
                float phi = i * golden;
                dirs[i] = new Vector3(r * MathF.Cos(phi), r * MathF.Sin(phi), MathF.Sqrt(1f - u));
            }
            return dirs;
        }

        /// <summary>Two unit vectors that with the normal make a right-handed orthonormal basis.</summary>
        public static void BuildOrthonormalBasis(Vector3 normal, out Vector3 tangent, out Vector3 bitangent)
        {
            float sign = normal.Z >= 0f ? 1f : -1f;
            float a = -1f / (sign + normal.Z);
            float b = normal.X * normal.Y * a;
            tangent = new Vector3(1f + sign * normal.X * normal.X * a, sign * b, -sign * normal.X);
            bitangent = new Vector3(b, sign + normal.Y * normal.Y * a, -normal.Y);
        }

        /// <summary>
        /// Gathers the model's vertices by source vertex index (the model's LOD0 numbering).
        /// Vertices no shape carries with positions stay unset and are flagged false.
        /// </summary>
        public static bool TryExtractCanonicalSourceVertices(List<MdlGeometry> shapes, int vertexTotal,
            out Vector3[] positions, out Vector3[] normals, out bool[] hasVertex)
        {
            positions = new Vector3[Math.Max(vertexTotal, 0)];
            normals = new Vector3[positions.Length];
            hasVertex = new bool[positions.Length];
            int found = 0;
            foreach (var shape in shapes)
            {
                int count = Math.Min(shape.SourceVertices.Length, shape.Positions.Length / 3);
                for (int v = 0; v < count; v++)
                {
                    int source = shape.SourceVertices[v];
                    if ((uint)source >= (uint)positions.Length || hasVertex[source])
                        continue;
                    positions[source] = new Vector3(shape.Positions[v * 3], shape.Positions[v * 3 + 1], shape.Positions[v * 3 + 2]);
                    if (shape.Normals.Length >= (v + 1) * 3)
                        normals[source] = new Vector3(shape.Normals[v * 3], shape.Normals[v * 3 + 1], shape.Normals[v * 3 + 2]);
                    hasVertex[source] = true;
                    found++;
                }
            }
            return found > 0;
        }

        /// <summary>
        /// Self-occlusion per source vertex of a model, read from the caches or traced. Unset
        /// vertices read 1.
        /// </summary>
        public static float[] GetOrComputeModelSelfAo(byte[] mdl, MdlInfo info, List<MdlGeometry> shapes,
            int vertexTotal, string path)
        {
            string key = $"model|{path}|{vertexTotal}|{ContentHash(mdl)}";
            return GetOrCompute(key, true, () =>
            {
                var positions = new Vector3[Math.Max(vertexTotal, 0)];
                var normals = new Vector3[positions.Length];
                var has = new bool[positions.Length];
                var tris = new List<Vector3>();
                foreach (var shape in shapes)
                {
                    if (!ShapeVertices(mdl, info, shape, out float[] p, out float[] n, out bool rented))
                        continue;
                    try
                    {
                        int count = Math.Min(shape.SourceVertices.Length, shape.VertexCount);
                        for (int v = 0; v < count; v++)
                        {
                            int source = shape.SourceVertices[v];
                            if ((uint)source >= (uint)positions.Length || has[source])
                                continue;
                            positions[source] = new Vector3(p[v * 3], p[v * 3 + 1], p[v * 3 + 2]);
                            if (n.Length >= (v + 1) * 3)
                                normals[source] = new Vector3(n[v * 3], n[v * 3 + 1], n[v * 3 + 2]);
                            has[source] = true;
                        }
                        AddTriangles(tris, p, shape.Indices, count);
                    }
                    finally
                    {
                        if (rented)
                            Engine_MdlGeometry.ReturnRigidVertices(p, Array.Empty<float>(), n, Array.Empty<float>());
                    }
                }
                var ao = new float[positions.Length];
                Array.Fill(ao, 1f);
                var bvh = new Bvh(tris);
                for (int v = 0; v < positions.Length; v++)
                    if (has[v])
                        ao[v] = Visibility(bvh, positions[v], normals[v]);
                return ao;
            });
        }

        /// <summary>
        /// Self-occlusion per vertex of each merged surface, every surface occluding every other.
        /// </summary>
        public static float[][] GetOrComputeSurfaceSelfAo(MdlInfo info, List<MdlGeometry> physical, string virtualPath)
        {
            var inputs = new List<CompositeSurfaceInput>(physical.Count);
            foreach (var group in physical)
            {
                int count = Math.Min(group.VertexCount, group.Positions.Length / 3);
                var positions = new Vector3[count];
                var normals = new Vector3[group.Normals.Length >= count * 3 ? count : 0];
                for (int v = 0; v < count; v++)
                    positions[v] = new Vector3(group.Positions[v * 3], group.Positions[v * 3 + 1], group.Positions[v * 3 + 2]);
                for (int v = 0; v < normals.Length; v++)
                    normals[v] = new Vector3(group.Normals[v * 3], group.Normals[v * 3 + 1], group.Normals[v * 3 + 2]);
                var indices = new int[group.Indices.Length];
                for (int i = 0; i < indices.Length; i++)
                    indices[i] = (int)group.Indices[i];
                inputs.Add(new CompositeSurfaceInput(positions, normals, indices));
            }
            return ComputeCompositeSelfAo(inputs, "surfaces|" + virtualPath + "|" + info.MeshBuffers.Count, true);
        }

        /// <summary>
        /// Occlusion of each surface by all the surfaces given, in input order. With cache false
        /// nothing is read from or written to the caches.
        /// </summary>
        public static float[][] ComputeCompositeSelfAo(List<CompositeSurfaceInput> inputs, string ownerKey, bool cache)
        {
            var counts = new int[inputs.Count];
            int total = 0;
            for (int i = 0; i < inputs.Count; i++)
                total += counts[i] = inputs[i].Positions.Length;

            var sizes = new System.Text.StringBuilder();
            foreach (int c in counts) sizes.Append(c).Append(',');
            float[] flat = GetOrCompute($"composite|{ownerKey}|{sizes}", cache, () =>
            {
                var tris = new List<Vector3>();
                foreach (var input in inputs)
                    for (int t = 0; t + 2 < input.Indices.Length; t += 3)
                    {
                        int a = input.Indices[t], b = input.Indices[t + 1], c = input.Indices[t + 2];
                        if ((uint)a >= (uint)input.Positions.Length || (uint)b >= (uint)input.Positions.Length
                            || (uint)c >= (uint)input.Positions.Length)
                            continue;
                        tris.Add(input.Positions[a]);
                        tris.Add(input.Positions[b]);
                        tris.Add(input.Positions[c]);
                    }
                var bvh = new Bvh(tris);
                var all = new float[total];
                int o = 0;
                foreach (var input in inputs)
                {
                    Vector3[] normals = input.Normals.Length == input.Positions.Length
                        ? input.Normals
                        : FaceNormals(input.Positions, input.Indices);
                    for (int v = 0; v < input.Positions.Length; v++)
                        all[o + v] = Visibility(bvh, input.Positions[v], normals[v]);
                    o += input.Positions.Length;
                }
                return all;
            });

            var results = new float[inputs.Count][];
            int offset = 0;
            for (int i = 0; i < inputs.Count; i++)
            {
                results[i] = flat.Length == total ? flat.AsSpan(offset, counts[i]).ToArray() : Array.Empty<float>();
                offset += counts[i];
            }
            return results;
        }

        private static float[] GetOrCompute(string key, bool cache, Func<float[]> compute)
        {
            if (!cache)
                return compute();
            if (Memory.TryGetValue(key, out var known))
                return known;
            string file = Path.Combine(CacheModelsAoDirectory, KeyHash(key).ToString("x16") + ".selfao");
            float[]? values = ReadFile(file);
            if (values == null)
            {
                values = compute();
                WriteFile(file, values);
            }
            Memory[key] = values;
            return values;
        }

        private static float[]? ReadFile(string file)
        {
            try
            {
                if (!File.Exists(file))
                    return null;
                using var reader = new BinaryReader(File.OpenRead(file));
                if (reader.ReadUInt32() != FileMagic || reader.ReadInt32() != FileVersion)
                    return null;
                int count = reader.ReadInt32();
                if (count < 0 || count > (reader.BaseStream.Length - 12) / 4)
                    return null;
                var values = new float[count];
                for (int i = 0; i < count; i++)
                    values[i] = reader.ReadSingle();
                return values;
            }
            catch (IOException)
            {
                return null;
            }
        }

        private static void WriteFile(string file, float[] values)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                string temp = file + ".tmp";
                using (var writer = new BinaryWriter(File.Create(temp)))
                {
                    writer.Write(FileMagic);
                    writer.Write(FileVersion);
                    writer.Write(values.Length);
                    foreach (float v in values)
                        writer.Write(v);
                }
                File.Move(temp, file, true);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                GD.PushWarning($"[selfao] cache write failed for {file}: {exception.Message}");
            }
        }

        private static bool ShapeVertices(byte[] mdl, MdlInfo info, MdlGeometry shape,
            out float[] positions, out float[] normals, out bool rented)
        {
            rented = false;
            positions = shape.Positions;
            normals = shape.Normals;
            if (shape.VerticesIn is { } buffer && positions.Length < shape.VertexCount * 3)
            {
                if (!Engine_MdlGeometry.TryRentRigidVertices(info.Body ?? mdl, buffer,
                        out positions, out float[] uvs, out normals, out float[] tangents))
                    return false;
                System.Buffers.ArrayPool<float>.Shared.Return(uvs);
                System.Buffers.ArrayPool<float>.Shared.Return(tangents);
                rented = true;
            }
            return positions.Length >= shape.VertexCount * 3;
        }

        private static void AddTriangles(List<Vector3> tris, float[] p, uint[] indices, int vertexCount)
        {
            for (int t = 0; t + 2 < indices.Length; t += 3)
            {
                uint a = indices[t], b = indices[t + 1], c = indices[t + 2];
                if (a >= vertexCount || b >= vertexCount || c >= vertexCount)
                    continue;
                tris.Add(new Vector3(p[a * 3], p[a * 3 + 1], p[a * 3 + 2]));
                tris.Add(new Vector3(p[b * 3], p[b * 3 + 1], p[b * 3 + 2]));
                tris.Add(new Vector3(p[c * 3], p[c * 3 + 1], p[c * 3 + 2]));
            }
        }

        private static Vector3[] FaceNormals(Vector3[] positions, int[] indices)
        {
            var normals = new Vector3[positions.Length];
            for (int t = 0; t + 2 < indices.Length; t += 3)
            {
                int a = indices[t], b = indices[t + 1], c = indices[t + 2];
                if ((uint)a >= (uint)positions.Length || (uint)b >= (uint)positions.Length || (uint)c >= (uint)positions.Length)
                    continue;
                Vector3 n = (positions[b] - positions[a]).Cross(positions[c] - positions[a]);
                normals[a] += n;
                normals[b] += n;
                normals[c] += n;
            }
            return normals;
        }

        /// <summary>The share of the hemisphere rays that leave without hitting a triangle.</summary>
        private static float Visibility(Bvh bvh, Vector3 position, Vector3 normal)
        {
            if (bvh.Empty || normal.LengthSquared() < 1e-12f)
                return 1f;
            normal = normal.Normalized();
            BuildOrthonormalBasis(normal, out Vector3 tangent, out Vector3 bitangent);
            float scale = bvh.Diagonal;
            Vector3 origin = position + normal * (RayOffset * scale);
            int hits = 0;
            foreach (Vector3 k in Kernel)
            {
                Vector3 dir = tangent * k.X + bitangent * k.Y + normal * k.Z;
                if (bvh.AnyHit(origin, dir, RayStart * scale, RayReach * scale))
                    hits++;
            }
            return 1f - (float)hits / Kernel.Length;
        }

        private static ulong ContentHash(byte[] bytes)
        {
            ulong h = 14695981039346656037ul;
            foreach (byte b in bytes)
                h = (h ^ b) * 1099511628211ul;
            return h;
        }

        private static ulong KeyHash(string key) => ContentHash(System.Text.Encoding.UTF8.GetBytes(key));

        /// <summary>A bounding-volume tree over a triangle soup, for any-hit ray queries.</summary>
        private sealed class Bvh
        {
            private readonly Vector3[] _tris;
            private readonly int[] _order;
            private readonly List<Node> _nodes = new();

            private struct Node
            {
                public Vector3 Min, Max;
                public int Left, Right, First, Count;
            }

            public bool Empty => _order.Length == 0;
            public float Diagonal { get; }

            public Bvh(List<Vector3> soup)
            {
                _tris = soup.ToArray();
                _order = new int[_tris.Length / 3];
                for (int i = 0; i < _order.Length; i++) _order[i] = i;
                if (_order.Length == 0)
                    return;
                int root = Build(0, _order.Length);
                Diagonal = MathF.Max((_nodes[root].Max - _nodes[root].Min).Length(), 1e-4f);
            }

            private Vector3 Centre(int tri) => (_tris[tri * 3] + _tris[tri * 3 + 1] + _tris[tri * 3 + 2]) / 3f;

            private int Build(int first, int count)
            {
                Vector3 min = new(float.MaxValue, float.MaxValue, float.MaxValue);
                Vector3 max = -min;
                for (int i = first; i < first + count; i++)
                    for (int c = 0; c < 3; c++)
                    {
                        min = min.Min(_tris[_order[i] * 3 + c]);
                        max = max.Max(_tris[_order[i] * 3 + c]);
                    }
                int index = _nodes.Count;
                _nodes.Add(new Node { Min = min, Max = max, Left = -1, Right = -1, First = first, Count = count });
                if (count <= 4)
                    return index;
                Vector3 size = max - min;
                int axis = size.X >= size.Y && size.X >= size.Z ? 0 : size.Y >= size.Z ? 1 : 2;
                Array.Sort(_order, first, count, Comparer<int>.Create((a, b) => Centre(a)[axis].CompareTo(Centre(b)[axis])));
                int half = count / 2;
                int left = Build(first, half);
                int right = Build(first + half, count - half);
                var node = _nodes[index];
                node.Left = left;
                node.Right = right;
                node.Count = 0;
                _nodes[index] = node;
                return index;
            }

            public bool AnyHit(Vector3 origin, Vector3 dir, float tMin, float tMax)
            {
                Vector3 inv = new(1f / dir.X, 1f / dir.Y, 1f / dir.Z);
                var stack = new Stack<int>();
                stack.Push(0);
                while (stack.Count > 0)
                {
                    var node = _nodes[stack.Pop()];
                    if (!HitsBox(node.Min, node.Max, origin, inv, tMax))
                        continue;
                    if (node.Left < 0)
                    {
                        for (int i = node.First; i < node.First + node.Count; i++)
                        {
                            int t = _order[i] * 3;
                            if (HitsTriangle(origin, dir, _tris[t], _tris[t + 1], _tris[t + 2], tMin, tMax))
                                return true;
                        }
                        continue;
                    }
                    stack.Push(node.Left);
                    stack.Push(node.Right);
                }
                return false;
            }

            private static bool HitsBox(Vector3 min, Vector3 max, Vector3 origin, Vector3 inv, float tMax)
            {
                float t0 = 0f, t1 = tMax;
                for (int axis = 0; axis < 3; axis++)
                {
                    float near = (min[axis] - origin[axis]) * inv[axis];
                    float far = (max[axis] - origin[axis]) * inv[axis];
                    if (near > far) (near, far) = (far, near);
                    if (float.IsNaN(near) || float.IsNaN(far)) continue;
                    t0 = MathF.Max(t0, near);
                    t1 = MathF.Min(t1, far);
                    if (t0 > t1) return false;
                }
                return true;
            }

            // Möller–Trumbore, both faces.
            private static bool HitsTriangle(Vector3 origin, Vector3 dir, Vector3 a, Vector3 b, Vector3 c, float tMin, float tMax)
            {
                Vector3 e1 = b - a, e2 = c - a;
                Vector3 p = dir.Cross(e2);
                float det = e1.Dot(p);
                if (MathF.Abs(det) < 1e-12f)
                    return false;
                float invDet = 1f / det;
                Vector3 s = origin - a;
                float u = s.Dot(p) * invDet;
                if (u < 0f || u > 1f)
                    return false;
                Vector3 q = s.Cross(e1);
                float v = dir.Dot(q) * invDet;
                if (v < 0f || u + v > 1f)
                    return false;
                float t = e2.Dot(q) * invDet;
                return t > tMin && t < tMax;
            }
        }
    }
}
