namespace Peldelix.Models;

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

// Adds a model's further LOD levels to the surfaces the loader kept. Each level's triangles are
// deduplicated against the vertices already there rather than appended whole: a level vertex whose
// source vertex is already present is shared, and only the others are added.
public static class Engine_MdlLods {

    public const float LodScreenFraction = 0.05f;

    public const float ReferenceHeight = 720f;

    // Adds the LOD levels as extra index levels on the surfaces the loader kept.
    // Returns the number of surfaces given more detail and the number left as they were.
    public static (int Applied, int Skipped) Attach(byte[] data, MdlInfo info, List<MdlGeometry> surfaces) {
        if (info.Lods.Count == 0 || surfaces.Count == 0) return (0, 0);

        // The model body, when present, replaces the caller's bytes for all decoding below.
        data = info.Body ?? data;
        var targets = new List<Target>(surfaces.Count);
        var bySurfaceKey = new Dictionary<string, Target>();
        // Lightmapping only applies to a model that has lightmap UVs and no skinned geometry.
        bool lightmapped = info.LightmapUvs.Length > 0 && info.SkinnedCount == 0;
        foreach (var surface in surfaces) {
            // With a positive reference, levels are keyed by switch fraction instead of mean edge
            // length.
            var target = new Target(surface, lightmapped, info.LodReference > 0);
            targets.Add(target);

            // Every fragment of one surface carries the same key; the first geometry that names it wins.
            bySurfaceKey.TryAdd(Engine_MdlMerge.SurfaceKey(surface), target);
        }

        int applied = 0, skipped = 0;
        var shared = new SharedVertices(data);
        Dictionary<string, int> boneByName = null;
        int level = 0;
        foreach (var lod in info.Lods) {
            // The level counter advances even for levels dropped below, so a dropped level still
            // uses up its key.
            level++;

            // With a positive reference the key grows with the level number, so each later level
            // gets a larger key. For example, a reference of 9 gives 0.25 at level 1 and 1.0 at
            // level 4.
            float switchAtScreenFraction = info.LodReference > 0 ? info.LodReference * level / 36f : 0;
            // The bone name table is passed by ref so it is built on the first level that needs it
            // and reused after.
            int[] map = RemapBones(lod, info, ref boneByName);
            if (map == null) {
                // A dropped level counts once against every surface.
                skipped += targets.Count;
                continue;
            }

            // Decode the level's parts and only then bake that shape into the Geometry.
            if (!Engine_MdlGeometry.TryBuild(data, lod.MeshBuffers, lod.Meshes, lod.HideRegions, lod.Bones.Count, out var parts)) {
                skipped += targets.Count;
                continue;
            }
            // Every surface is reset, even those no part reaches, so nothing staged for the
            // previous level carries over.
            foreach (var target in targets) target.BeginLevel();
            foreach (var part in parts) {
                if (part.VertexCount == 0 || part.TriangleCount == 0) continue;

                // A part that names none of the kept surfaces carries no detail for any of them.
                if (!bySurfaceKey.TryGetValue(Engine_MdlMerge.SurfaceKey(part), out var target)) continue;
                target.Take(part, map, shared);
            }
            foreach (var target in targets) {
                // Only surfaces that gathered triangles but were refused or not coarser count as
                // skipped. Surfaces that got nothing count in neither total.
                if (target.CommitLevel(switchAtScreenFraction)) applied++;
                else if (target.LevelHadTriangles) skipped++;
            }
        }
        // Vertex arrays are rebuilt once, after every level. The decoded buffers are released last
        // because staging copied out of them.
        foreach (var target in targets) target.Finish();
        shared.Release();
        return (applied, skipped);
    }

    // Maps each of a level's bones to the layout's bone of the same name. Null when a name has no
    // match: an unmapped level is dropped, never drawn on the wrong bones. The name table is built
    // once and cached.
    private static int[] RemapBones(MdlLod lod, MdlInfo info, ref Dictionary<string, int> boneByName) {
        var map = new int[lod.Bones.Count];
        // A level with no bones gets an empty map, not null, so it is still kept. The name table
        // is not built for it.
        if (lod.Bones.Count == 0) return map;
        var byName = boneByName;
        if (byName == null) {
            byName = new Dictionary<string, int>(info.Bones.Count);
            // When names repeat, the first bone index wins.
            for (int i = 0; i < info.Bones.Count; i++) byName.TryAdd(info.Bones[i].Name, i);
            boneByName = byName;
        }
        for (int i = 0; i < lod.Bones.Count; i++) {
            // The first unmatched name abandons the whole level.
            if (!byName.TryGetValue(lod.Bones[i].Name, out map[i])) return null;
        }
        return map;
    }

    // Decodes each mesh buffer at most once across the surfaces drawn from it, and returns the
    // rented arrays once the LODs have been attached.
    private sealed class SharedVertices {
        private readonly byte[] _data;
        private readonly List<Decoded> _decoded = [];

        public SharedVertices(byte[] data) { _data = data; }

        /// <summary>
        /// Buffers are matched by vertex offset, so two buffer records at one offset share a single
        /// decode.
        /// </summary>
        public Decoded Of(MdlMeshBuffer buffer) {
            foreach (var entry in _decoded) {
                if (entry.Offset == buffer.VertexOffset) return entry;
            }
            Engine_MdlGeometry.TryRentRigidVertices(_data, buffer,
                out float[] positions, out float[] uvs, out float[] normals, out float[] tangents);
            var decoded = new Decoded(buffer.VertexOffset, positions, uvs, normals, tangents);
            _decoded.Add(decoded);
            return decoded;
        }

        public void Release() {
            foreach (var entry in _decoded) {
                Engine_MdlGeometry.ReturnRigidVertices(entry.Positions, entry.Uvs, entry.Normals, entry.Tangents);
            }
            _decoded.Clear();
        }

        internal sealed record Decoded(int Offset, float[] Positions, float[] Uvs, float[] Normals, float[] Tangents);
    }

    // A draw range's geometry being given more levels; packed float arrays stay packed.
    private sealed class Target {
        private readonly MdlGeometry _geo;
        private readonly bool _lightmapped;
        /// <summary>
        /// Local indices below this count name the geometry's own vertices. Appended vertices
        /// follow, then the current level's staged ones.
        /// </summary>
        private readonly int _baseCount;

        // The slot (plus one) each of the geometry's own vertices occupies, indexed by source value
        // minus the smallest one; 0 means no slot. Rented at first use.
        private int[] _baseLocals;
        private int _baseSourceMin;
        private int _baseSourceRange;

        private readonly List<float> _positions = [];
        private readonly List<float> _normals = [];
        private readonly List<float> _uvs = [];
        private readonly List<float> _tangents = [];
        private readonly List<int> _boneIds = [];
        private readonly List<float> _boneWeights = [];
        private readonly List<int> _source = [];

        // Where each appended vertex sits in combined-index space, by source value, so a later level
        // lands on vertices an earlier level already added.
        private readonly Dictionary<int, int> _localOfSource = [];
        private readonly List<uint> _level = [];

        // A level's vertices are staged and only kept once the level itself is committed.
        private bool _levelRefused;
        private float _lastEdge;
        private readonly List<float> _stagedPositions = [];
        private readonly List<float> _stagedNormals = [];
        private readonly List<float> _stagedUvs = [];
        private readonly List<float> _stagedTangents = [];
        private readonly List<int> _stagedBoneIds = [];
        private readonly List<float> _stagedBoneWeights = [];
        private readonly List<int> _stagedSource = [];
        private readonly Dictionary<int, int> _stagedLocalOfSource = [];

        public Target(MdlGeometry geo, bool lightmapped, bool guestKeyed) {
            _geo = geo;
            _lightmapped = lightmapped;
            _baseCount = geo.VertexCount;
            // A key of 0 lets any positive switch fraction win. Otherwise the first kept level
            // must be coarser than the geometry's own triangles.
            _lastEdge = guestKeyed ? 0 : MeanEdge(geo.Indices.AsSpan());
        }

        // Whether the current level gathered at least one triangle for this surface.
        public bool LevelHadTriangles => _level.Count >= 3;

        private void RentBaseLocals() {
            int min = int.MaxValue, max = -1;
            var sources = _geo.SourceVertices;
            // When the source table does not match the vertex count, no own vertex is mapped, and
            // the range stays 0.
            bool matching = sources.Length == _baseCount;
            for (int i = 0; matching && i < _baseCount; i++) {
                if (sources[i] < 0) continue;
                min = Math.Min(min, sources[i]);
                max = Math.Max(max, sources[i]);
            }
            _baseSourceMin = min;
            // For example, sources 100 to 104 give min 100 and range 5.
            _baseSourceRange = max < 0 ? 0 : max - min + 1;
            _baseLocals = System.Buffers.ArrayPool<int>.Shared.Rent(_baseSourceRange);

            // Rented arrays arrive dirty, and 0 must mean "no slot", so the span in use is cleared
            // before it is filled.
            Array.Clear(_baseLocals, 0, _baseSourceRange);
            for (int i = 0; matching && i < _baseCount; i++) {
                // The first vertex carrying a source value keeps it, and later duplicates are not
                // mapped.
                if (sources[i] >= 0 && _baseLocals[sources[i] - min] == 0) _baseLocals[sources[i] - min] = i + 1;
            }
        }

        // A source value may name one of the geometry's own vertices, one appended by an earlier
        // level, or one staged by this level's earlier pieces.
        private bool TryLocal(int source, out int local) {
            if (_baseLocals == null) RentBaseLocals();
            // The unsigned cast turns a source below the minimum into a huge value, so one
            // comparison checks both bounds. For example, source 99 against min 100 gives
            // 0xFFFFFFFF.
            uint span = (uint)(source - _baseSourceMin);
            if (span < (uint)_baseSourceRange && _baseLocals[(int)span] != 0) {
                local = _baseLocals[(int)span] - 1;
                return true;
            }
            return _localOfSource.TryGetValue(source, out local)
                || _stagedLocalOfSource.TryGetValue(source, out local);
        }

        public void BeginLevel() {
            _level.Clear();
            _stagedPositions.Clear();
            _stagedNormals.Clear();
            _stagedUvs.Clear();
            _stagedTangents.Clear();
            _stagedBoneIds.Clear();
            _stagedBoneWeights.Clear();
            _stagedSource.Clear();
            _stagedLocalOfSource.Clear();
            _levelRefused = false;
        }

        public void Take(MdlGeometry piece, int[] boneRemap, SharedVertices shared) {
            // Once one piece is refused, the rest of the level is ignored for this surface.
            if (_levelRefused) return;

            // Vertex layouts must agree between the surface and the level piece, and a lightmapped
            // surface only takes pieces that share its LOD 0 vertices.
            if (piece.HasTangents != _geo.HasTangents
                || piece.HasBones != _geo.HasBones
                || !piece.SharesLod0Vertices && _lightmapped) {
                _levelRefused = true;
                return;
            }

            int count = piece.VertexCount;
            // The rented array may be longer than count. Only the first count entries are written
            // and read.
            uint[] remap = System.Buffers.ArrayPool<uint>.Shared.Rent(count);
            for (int i = 0; i < count; i++) {
                // Only a piece that shares LOD 0's vertices offers a source to match. Every other
                // vertex is staged fresh.
                int source = piece.SharesLod0Vertices && i < piece.SourceVertices.Length ? piece.SourceVertices[i] : -1;

                if (source >= 0 && TryLocal(source, out int existing)) {
                    remap[i] = (uint)existing;
                    continue;
                }
                remap[i] = (uint)Stage(piece, i, source, boneRemap, shared);
            }

            // An index outside the piece's own vertices is read as 0.
            var indices = piece.Indices;
            int keep = _level.Count;
            // Capacity is reserved up front so appending this piece's indices grows the list at
            // most once.
            _level.Capacity = keep + indices.Length;
            for (int i = 0; i < indices.Length; i++) {
                uint index = indices[i];
                _level.Add(index < (uint)count ? remap[index] : 0);
            }
            System.Buffers.ArrayPool<uint>.Shared.Return(remap);
        }

        // Stages a vertex the level does not share with what is already there.
        private int Stage(MdlGeometry piece, int v, int source, int[] boneRemap, SharedVertices shared) {
            // The new vertex lands after the own, committed and already-staged vertices. For
            // example, 100 own, 20 committed and 3 staged give index 123, matching the ranges
            // Position reads.
            int index = _baseCount + _source.Count + _stagedSource.Count;
            float[] positions = piece.Positions, normals = piece.Normals, uvs = piece.Uvs, tangents = piece.Tangents;
            if (piece.VerticesIn is { } own) {
                // A vertex that lives in a shared buffer reads its attributes from that buffer,
                // indexed from the buffer's own base.
                var decoded = shared.Of(own);
                float[] p = decoded.Positions, n = decoded.Normals, t = decoded.Uvs, g = decoded.Tangents;
                uvs = t;
                tangents = g;
                normals = n;
                positions = p;
                // For example, source 5010 in a buffer based at 5000 reads entry 10.
                v = source - own.SharedVertexBase;
            }
            _stagedPositions.Add(positions[v * 3]);
            _stagedPositions.Add(positions[v * 3 + 1]);
            _stagedPositions.Add(positions[v * 3 + 2]);
            _stagedNormals.Add(normals[v * 3]);
            _stagedNormals.Add(normals[v * 3 + 1]);
            _stagedNormals.Add(normals[v * 3 + 2]);
            _stagedUvs.Add(uvs[v * 2]);
            _stagedUvs.Add(uvs[v * 2 + 1]);

            if (_geo.HasTangents) {
                // Four floats per tangent. Take already refused layout mismatches, so the piece
                // has tangents here.
                for (int c = 0; c < 4; c++) _stagedTangents.Add(tangents[v * 4 + c]);
            }
            if (_geo.HasBones) {
                for (int c = 0; c < 4; c++) {
                    int bone = piece.BoneIds[v * 4 + c];

                    // A piece that shares LOD 0's vertices already uses LOD 0's bone indices; any
                    // other piece is remapped through its level's table, falling back to bone 0.
                    int local = piece.SharesLod0Vertices
                        ? bone
                        : bone >= 0 && bone < boneRemap.Length ? boneRemap[bone] : 0;
                    _stagedBoneIds.Add(local);
                    _stagedBoneWeights.Add(piece.BoneWeights[v * 4 + c]);
                }
            }
            // A vertex without a source is recorded as -1.
            _stagedSource.Add(source);

            // Only a source value can ever match again, so a vertex without one never earns a map entry.
            if (source >= 0) _stagedLocalOfSource[source] = index;
            return index;
        }

        // Commits a level that was not refused and is coarser than the last one kept; otherwise its
        // staged vertices are dropped with it.
        public bool CommitLevel(float guestKey) {
            // A level with fewer than 3 indices is not kept and, per LevelHadTriangles, not
            // counted as skipped.
            if (_levelRefused || _level.Count < 3) return false;

            // Drop a trailing partial triangle.
            int triangles = _level.Count - _level.Count % 3;
            // For example, 10 indices keep 9.
            if (triangles < _level.Count) _level.RemoveRange(triangles, _level.Count - triangles);

            // A given switch distance is used as the level's key; otherwise its mean edge length.
            float edge = guestKey > 0 ? guestKey : MeanEdge(CollectionsMarshal.AsSpan(_level));
            // Written as a negation so a NaN key is rejected as well.
            if (!(edge > _lastEdge)) return false;

            _positions.AddRange(_stagedPositions);
            _normals.AddRange(_stagedNormals);
            _uvs.AddRange(_stagedUvs);
            _tangents.AddRange(_stagedTangents);
            _boneIds.AddRange(_stagedBoneIds);
            _boneWeights.AddRange(_stagedBoneWeights);
            _source.AddRange(_stagedSource);
            foreach (var staged in _stagedLocalOfSource) _localOfSource.TryAdd(staged.Key, staged.Value);
            // The level's indices already point past the base into vertices that Finish appends.
            _geo.Lods.Add((edge, _level.ToArray()));
            _lastEdge = edge;
            return true;
        }

        // Writes the accumulated vertices back once, not per level.
        public void Finish() {
            // The base table is returned even when nothing was appended.
            if (_baseLocals != null) {
                System.Buffers.ArrayPool<int>.Shared.Return(_baseLocals);
                _baseLocals = null;
            }
            // Levels built only from existing vertices leave the arrays as they are, though their
            // indices were still added.
            if (_source.Count == 0) return;

            _geo.Positions = Concat(_geo.Positions, _positions);
            _geo.Normals = Concat(_geo.Normals, _normals);
            _geo.Uvs = Concat(_geo.Uvs, _uvs);
            if (_geo.HasTangents) _geo.Tangents = Concat(_geo.Tangents, _tangents);
            if (_geo.HasBones) {
                _geo.BoneIds = Concat(_geo.BoneIds, _boneIds);
                _geo.BoneWeights = Concat(_geo.BoneWeights, _boneWeights);
            }

            // The geometry's own vertices keep their source values (or -1 when it had none); the
            // appended ones carry the source values they were staged with.
            var sources = new int[_baseCount + _source.Count];
            // If the source table does not match the vertex count, the own vertices get -1.
            if (_geo.SourceVertices.Length == _baseCount) Array.Copy(_geo.SourceVertices, 0, sources, 0, _baseCount);
            else Array.Fill(sources, -1, 0, _baseCount);
            _source.CopyTo(sources, _baseCount);
            _geo.SourceVertices = sources;
        }

        private static T[] Concat<T>(T[] head, List<T> tail) {
            var combined = new T[head.Length + tail.Count];
            Array.Copy(head, combined, head.Length);
            tail.CopyTo(combined, head.Length);
            return combined;
        }

        // Mean edge length of the triangles, used to rank levels by fineness.
        private float MeanEdge(ReadOnlySpan<uint> indices) {
            double sum = 0;
            int edges = 0;
            // A trailing partial triangle is ignored. For example, one triangle with sides 3, 4
            // and 5 gives 4.
            for (int t = 0, end = indices.Length - indices.Length % 3; t < end; t += 3) {
                sum += Distance(indices[t], indices[t + 1]);
                sum += Distance(indices[t + 1], indices[t + 2]);
                sum += Distance(indices[t + 2], indices[t]);
                edges += 3;
            }
            return edges == 0 ? 0 : (float)(sum / edges);
        }

        private double Distance(uint a, uint b) {
            Position(a, out float ax, out float ay, out float az);
            Position(b, out float bx, out float by, out float bz);
            double dx = ax - bx, dy = ay - by, dz = az - bz;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        // A local index names one of the geometry's own vertices, an appended one, or one staged by
        // the current level.
        private void Position(uint local, out float x, out float y, out float z) {
            int i = (int)local;
            if (i < _baseCount) {
                x = _geo.Positions[i * 3];
                y = _geo.Positions[i * 3 + 1];
                z = _geo.Positions[i * 3 + 2];
            } else if ((i -= _baseCount) < _source.Count) {
                x = _positions[i * 3];
                y = _positions[i * 3 + 1];
                z = _positions[i * 3 + 2];
            } else if ((i -= _source.Count) < _stagedSource.Count) {
                x = _stagedPositions[i * 3];
                y = _stagedPositions[i * 3 + 1];
                z = _stagedPositions[i * 3 + 2];
            } else {
                // An index outside all three ranges reads as the origin.
                x = y = z = 0;
            }
        }
    }
}
