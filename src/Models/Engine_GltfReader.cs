/*
 * Reads a glTF 2.0 document, either a binary GLB or JSON with base64-embedded buffers, into a
 * GltfModel of triangle primitives. TryRead splits the container with TrySplit, parses the JSON
 * and hands the root to Read. Read gathers buffers, buffer views and accessors into a Context,
 * works out each node's world matrix, names each skin's joints, then sends every primitive of
 * every mesh through ReadPrimitive. ReadPrimitive pulls attributes through Context.TryFloats and
 * TryInts, turns strips and fans into triangle lists, and bakes the mesh node's transform into
 * positions, normals and tangents with Mat4. The first failure stops the whole read with an error
 * string, and primitives already added stay in the model.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;

namespace Peldelix.Models;

/// The other side of Engine_GltfWriter: a glTF 2.0 file into the GltfModel
/// Engine_MeshIo flattens into a model.
///
/// GLB and glTF both: a .glb's binary chunk, or a .gltf with its buffers as
/// data URIs. Node transforms are baked in with normals and tangents carried
/// along; triangles, triangle strips and triangle fans are read, and a
/// skinned mesh keeps its joints and weights with the names of its skin's
/// bones.
public static class Engine_GltfReader
{
    private const uint GlbMagic = 0x46546C67; // "glTF"
    /// <summary>
    /// Chunk-type values matched against each GLB chunk header in TrySplit.
    /// </summary>
    private const uint JsonChunk = 0x4E4F534A;
    private const uint BinChunk = 0x004E4942;

    /// Everything the accessors reach: the buffers (a .glb's BIN chunk, or
    /// each buffer's data URI) and the views into them.
    private sealed class Context
    {
        /// <summary>
        /// Indexed by a view's buffer number, because Read fills it in the order of the glTF's
        /// buffers array.
        /// </summary>
        public List<byte[]> Buffers = new();
        /// <summary>
        /// One entry per bufferView, in document order. A byteStride of 0, as when it is absent,
        /// means the elements are packed tightly.
        /// </summary>
        public List<(int buffer, int byteOffset, int byteLength, int byteStride)> Views = new();
        /// <summary>
        /// Raw accessor objects, read only when TryLocate is asked for one by an attribute or an
        /// index list.
        /// </summary>
        public List<JsonElement> Accessors = new();

        /// <summary>
        /// Numbers per element for an accessor type. An unknown type gives 0, which no caller asks
        /// for, so TryLocate rejects it as a mismatch.
        /// </summary>
        private static int Components(string type) => type switch
        {
            "SCALAR" => 1,
            "VEC2" => 2,
            "VEC3" => 3,
            "VEC4" => 4,
            "MAT2" => 4,
            "MAT3" => 9,
            "MAT4" => 16,
            _ => 0,
        };

        /// <summary>
        /// Bytes per component. A 0 for any other component type makes TryLocate fail.
        /// </summary>
        private static int ComponentSize(int componentType) => componentType switch
        {
            5120 or 5121 => 1, // byte, unsigned byte
            5122 or 5123 => 2, // short, unsigned short
            5125 or 5126 => 4, // unsigned int, float
            _ => 0,
        };

        /// Where an accessor's numbers live: the bytes, where they start,
        /// how far apart they are, how many there are, and their component
        /// type - or why not. Sparse accessors are rejected.
        private bool TryLocate(
            int accessor,
            int wantComponents,
            out byte[] data,
            out int offset,
            out int stride,
            out int count,
            out int componentType,
            out bool normalized,
            out string error)
        {
            // Every out is set first, so each failure path returns with defined values.
            data = Array.Empty<byte>();
            offset = stride = count = componentType = 0;
            normalized = false;
            error = string.Empty;

            if (accessor < 0 || accessor >= Accessors.Count)
            {
                error = $"accessor {accessor} does not exist";
                return false;
            }

            JsonElement el = Accessors[accessor];
            // Sparse accessors are refused before anything else is looked at.
            if (el.TryGetProperty("sparse", out _))
            {
                error = $"accessor {accessor} is sparse, which this does not read";
                return false;
            }

            // The type must match exactly. A POSITION stored as VEC4 fails here instead of being
            // truncated.
            int components = Components(Str(el, "type"));
            if (components != wantComponents)
            {
                error = $"accessor {accessor} is {Str(el, "type")}; expected {wantComponents} component(s)";
                return false;
            }

            componentType = Int(el, "componentType", 0);
            int size = ComponentSize(componentType);
            if (size == 0)
            {
                error = $"accessor {accessor} has component type {componentType}";
                return false;
            }

            // A missing count reads as 0, which passes and yields an empty array. ReadPrimitive
            // then reports no vertices for POSITION, or a count mismatch for other attributes.
            count = Int(el, "count", 0);
            if (count < 0)
            {
                error = $"accessor {accessor} has count {count}";
                return false;
            }
            // Only a JSON true counts. An absent flag or any other value leaves integers unscaled.
            normalized = el.TryGetProperty("normalized", out JsonElement norm) && norm.ValueKind == JsonValueKind.True;

            // A bufferView that is absent or not an integer falls into the zero-filled case.
            if (!el.TryGetProperty("bufferView", out JsonElement bv) || !bv.TryGetInt32(out int viewIndex))
            {
                // No buffer view: the accessor reads as zeros.
                long zeroBytes = (long)count * components * size;
                // The size is computed in long so a huge count times the element size cannot wrap
                // before this check. For example, count 10 of VEC3 float needs 120 bytes.
                if (zeroBytes > Array.MaxLength)
                {
                    error = $"accessor {accessor} has count {count}, more than can be held";
                    return false;
                }
                data = new byte[zeroBytes];
                // The offset stays 0 and the stride is the packed element size, so the readers
                // walk the new zeros like any tight buffer.
                stride = components * size;
                return true;
            }

            if (viewIndex < 0 || viewIndex >= Views.Count)
            {
                error = $"accessor {accessor} names bufferView {viewIndex}, which does not exist";
                return false;
            }

            // Read stores views without checking them, so the buffer number is validated here on
            // first use.
            var (buf, viewOffset, viewLength, viewStride) = Views[viewIndex];
            if (buf < 0 || buf >= Buffers.Count)
            {
                error = $"bufferView {viewIndex} names buffer {buf}, which does not exist";
                return false;
            }
            data = Buffers[buf];
            // The packed stride for VEC3 float is 3 * 4 = 12 bytes. A view's stated stride wins,
            // so readers step over data interleaved between elements.
            stride = viewStride > 0 ? viewStride : components * size;
            // The accessor's byteOffset is relative to its view, so the two add up to a position
            // in the whole buffer.
            offset = viewOffset + Int(el, "byteOffset", 0);

            // This is the end of the last element's own bytes, not of its stride slot. With offset
            // 8, count 2, stride 12 and VEC3 float, 8 + 12 + 12 = 32, and 32 must fit inside both
            // the buffer and the view's end.
            long last = offset + (long)(count - 1) * stride + (long)components * size;
            // With count 0 nothing is read, so the bounds are not tested. The negative test
            // catches offsets below zero.
            if (count > 0 && (offset < 0 || last > data.Length || last > viewOffset + viewLength))
            {
                error = $"accessor {accessor} runs past its buffer";
                return false;
            }
            return true;
        }

        /// The accessor's numbers as plain floats - unsigned integers land as
        /// whole floats and normalized integers are divided back out, so a
        /// glTF that stored normals as signed bytes reads as normals.
        public bool TryFloats(int accessor, int components, out float[] values, out string error)
        {
            values = Array.Empty<float>();
            if (!TryLocate(accessor, components, out var data, out int offset, out int stride, out int count, out int componentType, out bool normalized, out error))
                return false;

            int size = ComponentSize(componentType);
            // The result is flat and element-major: component c of element i sits at i *
            // components + c.
            values = new float[count * components];
            for (int i = 0; i < count; i++)
            {
                // Each element starts one stride after the last one, and its components sit back
                // to back at component-size steps.
                int at = offset + i * stride;
                for (int c = 0; c < components; c++)
                    values[i * components + c] = ReadComponent(data, at + c * size, componentType, normalized);
            }
            return true;
        }

        /// The accessor's numbers as integers - indices, and joint indices,
        /// which must be whole.
        public bool TryInts(int accessor, int components, out int[] values, out string error)
        {
            values = Array.Empty<int>();
            if (!TryLocate(accessor, components, out var data, out int offset, out int stride, out int count, out int componentType, out _, out error))
                return false;
            // Float components are refused, not truncated. Every other type ComponentSize accepts
            // is an integer type that ReadInt handles.
            if (componentType == 5126) // float
            {
                error = $"accessor {accessor} holds floats where integers are expected";
                return false;
            }

            int size = ComponentSize(componentType);
            values = new int[count * components];
            for (int i = 0; i < count; i++)
            {
                int at = offset + i * stride;
                for (int c = 0; c < components; c++)
                    values[i * components + c] = ReadInt(data, at + c * size, componentType);
            }
            return true;
        }

        /// <summary>
        /// Reads are little-endian, as in the glTF binary layout, and signed types are
        /// sign-extended. An unsigned int above int.MaxValue wraps negative, and the index range
        /// check in ReadPrimitive rejects it.
        /// </summary>
        private static int ReadInt(byte[] d, int at, int componentType) => componentType switch
        {
            5120 => unchecked((sbyte)d[at]),
            5121 => d[at],
            5122 => BinaryPrimitives.ReadInt16LittleEndian(d.AsSpan(at, 2)),
            5123 => BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(at, 2)),
            5125 => (int)BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(at, 4)),
            _ => 0,
        };

        private static float ReadComponent(byte[] d, int at, int componentType, bool normalized)
        {
            // Floats are taken from their little-endian bits and never scaled, whatever the
            // normalized flag says.
            if (componentType == 5126) // float
                return BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32LittleEndian(d.AsSpan(at, 4)));

            int i = ReadInt(d, at, componentType);
            if (!normalized) return i;
            // Signed types divide by their positive maximum and clamp at -1, because the most
            // negative value overshoots: sbyte -128 / 127 is about -1.008 and reads as -1.
            // Unsigned types map 0..max onto 0..1, so byte 255 reads as 1.
            return componentType switch
            {
                5120 => MathF.Max(i / 127f, -1f),
                5121 => i / 255f,
                5122 => MathF.Max(i / 32767f, -1f),
                5123 => i / 65535f,
                _ => i,
            };
        }
    }

    /// A glTF into the model, or an error saying plainly what this reader
    /// does not take - in which case the model is already partly written and
    /// must not be used.
    public static bool TryRead(byte[] bytes, out GltfModel model, out string error)
    {
        // Assigned before any check, so the out is never null, even when the input is empty.
        model = new GltfModel();
        error = string.Empty;
        if (bytes == null || bytes.Length == 0)
        {
            error = "the glTF is empty";
            return false;
        }

        // Fails only on a bad GLB header or chunk. Plain JSON input always passes here and is
        // parsed below.
        if (!TrySplit(bytes, out string json, out byte[] bin, out error))
            return false;

        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            return Read(doc.RootElement, bin, model, out error);
        }
        catch (JsonException e)
        {
            error = "the glTF's JSON could not be read: " + e.Message;
            return false;
        }
    }

    /// The JSON document and the BIN chunk, whichever container it came in.
    private static bool TrySplit(byte[] bytes, out string json, out byte[] bin, out string error)
    {
        json = string.Empty;
        bin = null;
        error = string.Empty;

        // Input counts as GLB only if it is at least the 12-byte header long and starts with the
        // magic. Anything else is treated as the JSON text of a .gltf.
        if (bytes.Length >= 12 && BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(0, 4)) == GlbMagic)
        {
            uint version = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(4, 4));
            if (version != 2)
            {
                error = $"GLB version {version}; only version 2 is read";
                return false;
            }

            // The header's declared length is capped at the real byte count, so an overstated
            // length cannot send the chunk walk past the array.
            int total = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(8, 4)), bytes.Length);
            int at = 12;
            // Each chunk is an 8-byte header, length then type, followed by its data. The loop
            // stops once fewer than 8 bytes remain.
            while (at + 8 <= total)
            {
                uint len = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(at, 4));
                uint type = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(at + 4, 4));
                at += 8;
                // Compared against the bytes left before any cast, so an oversized length fails
                // cleanly instead of turning negative as an int.
                if (len > total - at)
                {
                    error = "a GLB chunk runs past the end of the file";
                    return false;
                }
                // Only the first JSON chunk and the first BIN chunk are kept. Repeats and chunks
                // of any other type are skipped by their length.
                if (type == JsonChunk && json.Length == 0)
                    json = Encoding.UTF8.GetString(bytes, at, (int)len);
                else if (type == BinChunk && bin == null)
                {
                    bin = new byte[len];
                    Array.Copy(bytes, at, bin, 0, (int)len);
                }
                at += (int)len;
            }
            // A BIN chunk is optional, but without JSON there is nothing to read.
            if (json.Length == 0)
            {
                error = "the GLB has no JSON chunk";
                return false;
            }
            return true;
        }

        // Not a GLB: the whole input is taken as UTF-8 JSON, and bin stays null so no buffer can
        // fall back on it.
        json = Encoding.UTF8.GetString(bytes);
        return true;
    }

    private static bool Read(JsonElement root, byte[] bin, GltfModel model, out string error)
    {
        error = string.Empty;

        // Buffers: each buffer's data URI, else the BIN chunk for the first.
        List<byte[]> buffers = new();
        // Buffers are added in document order, so a view's buffer number indexes this list
        // directly.
        if (root.TryGetProperty("buffers", out JsonElement bufs) && bufs.ValueKind == JsonValueKind.Array)
        {
            int i = 0;
            foreach (JsonElement buf in bufs.EnumerateArray())
            {
                if (buf.TryGetProperty("uri", out JsonElement uri) && uri.ValueKind == JsonValueKind.String)
                {
                    string u = uri.GetString() ?? string.Empty;
                    // Only base64 data URIs are decoded. A file name, or a data URI that does not
                    // decode as base64, ends the read.
                    if (!TryDataUri(u, out byte[] raw))
                    {
                        error = $"buffer {i} is the external file '{u}'; ship a .glb, or a .gltf with its buffers embedded";
                        return false;
                    }
                    buffers.Add(raw);
                }
                else if (i == 0 && bin != null)
                    buffers.Add(bin);
                else
                {
                    error = $"buffer {i} states no uri and there is no binary chunk for it";
                    return false;
                }
                i++;
            }
        }

        var views = new List<(int buffer, int byteOffset, int byteLength, int byteStride)>();
        if (root.TryGetProperty("bufferViews", out JsonElement viewsEl) && viewsEl.ValueKind == JsonValueKind.Array)
        {
            // Absent fields read as 0 through Int. A view without byteOffset starts at the start
            // of its buffer, and one without byteStride is packed.
            foreach (JsonElement view in viewsEl.EnumerateArray())
                views.Add((Int(view, "buffer"), Int(view, "byteOffset"), Int(view, "byteLength"), Int(view, "byteStride")));
        }

        var accessors = new List<JsonElement>();
        if (root.TryGetProperty("accessors", out JsonElement acc) && acc.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement a in acc.EnumerateArray())
                accessors.Add(a);
        }

        var ctx = new Context { Buffers = buffers, Views = views, Accessors = accessors };

        // Materials, first, because primitives index them.
        if (root.TryGetProperty("materials", out JsonElement mats) && mats.ValueKind == JsonValueKind.Array)
        {
            // Names keep material index order, with an empty string for an unnamed material, so
            // ReadPrimitive can look up a primitive's material number directly.
            var names = new List<string>();
            foreach (JsonElement m in mats.EnumerateArray())
                names.Add(Str(m, "name"));
            model.MaterialNames = names.ToArray();
        }

        // Nodes, and each node's own transform.
        var nodes = new List<JsonElement>();
        if (root.TryGetProperty("nodes", out JsonElement nodesEl) && nodesEl.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement n in nodesEl.EnumerateArray())
                nodes.Add(n);
        }

        // The parentless walk: each root's transform is its own, each
        // child's is its parent's times its own.
        var worlds = new double[nodes.Count][];
        // Marks every node that another node lists as a child. Child entries that are out of range
        // or not integers are ignored.
        var childOf = new bool[nodes.Count];
        for (int i = 0; i < nodes.Count; i++)
        {
            JsonElement n = nodes[i];
            if (n.TryGetProperty("children", out JsonElement ch) && ch.ValueKind == JsonValueKind.Array)
                foreach (JsonElement c in ch.EnumerateArray())
                    if (c.TryGetInt32(out int ci) && ci >= 0 && ci < nodes.Count)
                        childOf[ci] = true;
        }

        var stack = new Stack<(int node, double[] world)>();
        // Every unmarked node starts the walk with the identity as its parent matrix.
        for (int i = 0; i < nodes.Count; i++)
            if (!childOf[i]) stack.Push((i, Mat4.Identity()));
        // The walk ends after a million pops even if the stack is not empty, and any node not
        // reached by then keeps a null world.
        int guard = 0;
        while (stack.Count > 0 && guard++ < 1_000_000)
        {
            var (node, parent) = stack.Pop();
            // A node reached a second time keeps its first world matrix and does not push its
            // children again, which also ends cycles. A node that lies only on a cycle with no
            // parentless entry is never pushed and keeps a null world.
            if (worlds[node] != null) continue;
            double[] local = LocalTransform(nodes[node]);
            // Parent times local: the local transform acts first, then the parent's, with
            // column-major vectors multiplied on the right.
            worlds[node] = Mat4.Multiply(parent, local);
            JsonElement n = nodes[node];
            if (n.TryGetProperty("children", out JsonElement ch) && ch.ValueKind == JsonValueKind.Array)
                foreach (JsonElement c in ch.EnumerateArray())
                    if (c.TryGetInt32(out int ci) && ci >= 0 && ci < nodes.Count)
                        stack.Push((ci, worlds[node]));
        }

        // Skins: each skin's joint names, in its own joint-array order,
        // which is what a primitive's JOINTS_0 index names.
        var skinJointNames = new List<string[]>();
        if (root.TryGetProperty("skins", out JsonElement skins) && skins.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement skin in skins.EnumerateArray())
            {
                var names = new List<string>();
                if (skin.TryGetProperty("joints", out JsonElement joints) && joints.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement j in joints.EnumerateArray())
                    {
                        // A joint entry that is not an integer or is out of range keeps its slot
                        // with an empty name, so later joint numbers still line up.
                        int ji = j.TryGetInt32(out int ji2) ? ji2 : -1;
                        names.Add(ji >= 0 && ji < nodes.Count ? Str(nodes[ji], "name") : string.Empty);
                    }
                }
                skinJointNames.Add(names.ToArray());
            }
        }

        // Which node hangs each mesh, and through which skin.
        var meshNode = new Dictionary<int, int>();
        for (int i = 0; i < nodes.Count; i++)
        {
            JsonElement n = nodes[i];
            // Only the first node by index that names a mesh is kept. Later nodes hanging the same
            // mesh do not cause it to be read again.
            if (n.TryGetProperty("mesh", out JsonElement me) && me.TryGetInt32(out int mi) && !meshNode.ContainsKey(mi))
                meshNode[mi] = i;
        }

        // Meshes, primitive by primitive.
        if (!root.TryGetProperty("meshes", out JsonElement meshesEl) || meshesEl.ValueKind != JsonValueKind.Array)
        {
            error = "the glTF has no meshes";
            return false;
        }

        int meshIndex = 0;
        foreach (JsonElement mesh in meshesEl.EnumerateArray())
        {
            string meshName = Str(mesh, "name");

            // A mesh that no node hangs keeps the identity and is read in its own space.
            double[] xform = Mat4.Identity();
            int skin = -1;
            if (meshNode.TryGetValue(meshIndex, out int node))
            {
                // A skinned mesh keeps the identity, so its node's world matrix is not baked in.
                // Only an unskinned node that has a computed world matrix is applied.
                if (nodes[node].TryGetProperty("skin", out JsonElement s) && s.TryGetInt32(out int si) && si >= 0 && si < skinJointNames.Count)
                    skin = si;
                else if (worlds[node] != null)
                    xform = worlds[node];
            }

            if (mesh.TryGetProperty("primitives", out JsonElement prims) && prims.ValueKind == JsonValueKind.Array)
            {
                int primIndex = 0;
                foreach (JsonElement prim in prims.EnumerateArray())
                {
                    // A null joint-name list makes ReadPrimitive skip JOINTS_0 and WEIGHTS_0. The
                    // first primitive that fails stops the whole read.
                    if (!ReadPrimitive(ctx, prim, meshIndex, primIndex, meshName, xform, skin >= 0 ? skinJointNames[skin] : null, model, out error))
                        return false;
                    primIndex++;
                }
            }
            meshIndex++;
        }

        // Every mesh may have an empty or missing primitives array. A model with nothing added is
        // refused.
        if (model.Primitives.Count == 0)
        {
            error = "the glTF holds no primitive with vertices";
            return false;
        }
        return true;
    }

    /// One primitive's document into the model, its indices flattened to
    /// triangles and its node transform baked in.
    private static bool ReadPrimitive(
        Context ctx,
        JsonElement prim,
        int meshIndex,
        int primIndex,
        string meshName,
        double[] xform,
        string[] jointNames,
        GltfModel model,
        out string error)
    {
        error = string.Empty;
        // Prefixed to every error so the message names the primitive that failed.
        string where = $"mesh {meshIndex} primitive {primIndex}";

        // Mode defaults to 4, triangles, when absent. Modes 5 and 6 are strips and fans, and any
        // other value is refused.
        int mode = Int(prim, "mode", 4);
        if (mode != 4 && mode != 5 && mode != 6)
        {
            error = $"{where} is mode {mode} (points or lines); a model is written from triangles";
            return false;
        }

        if (!prim.TryGetProperty("attributes", out JsonElement attributes) || attributes.ValueKind != JsonValueKind.Object)
        {
            error = where + " has no attributes";
            return false;
        }

        var parts = new GltfPrimitive
        {
            Mesh = meshIndex,
            Primitive = primIndex,
            MeshName = meshName,
            Material = Int(prim, "material", -1),
        };
        // The name is filled only when materials were read first and the number is in range.
        if (parts.Material >= 0 && parts.Material < model.MaterialNames.Length)
            parts.MaterialName = model.MaterialNames[parts.Material];

        if (!attributes.TryGetProperty("POSITION", out JsonElement posEl) || !posEl.TryGetInt32(out int posAccessor))
        {
            error = where + " has no POSITION";
            return false;
        }
        if (!ctx.TryFloats(posAccessor, 3, out parts.Positions, out error))
        {
            error = where + " POSITION: " + error;
            return false;
        }
        // This is the vertex count every other attribute is checked against: 12 position floats
        // make 4 vertices.
        int count = parts.Positions.Length / 3;
        if (count == 0)
        {
            error = where + " has no vertices";
            return false;
        }

        if (attributes.TryGetProperty("NORMAL", out JsonElement nEl) && nEl.TryGetInt32(out int nAccessor))
        {
            // When TryFloats succeeds but the length is wrong, error is still empty, so the
            // message falls back to the count mismatch.
            if (!ctx.TryFloats(nAccessor, 3, out parts.Normals, out error) || parts.Normals.Length != count * 3)
            {
                error = where + " NORMAL: " + (error.Length != 0 ? error : "count differs from POSITION");
                return false;
            }
        }
        if (attributes.TryGetProperty("TANGENT", out JsonElement tEl) && tEl.TryGetInt32(out int tAccessor))
        {
            if (!ctx.TryFloats(tAccessor, 4, out parts.Tangents, out error) || parts.Tangents.Length != count * 4)
            {
                error = where + " TANGENT: " + (error.Length != 0 ? error : "count differs from POSITION");
                return false;
            }
        }
        if (attributes.TryGetProperty("TEXCOORD_0", out JsonElement uvEl) && uvEl.TryGetInt32(out int uvAccessor))
        {
            if (!ctx.TryFloats(uvAccessor, 2, out parts.Uvs, out error) || parts.Uvs.Length != count * 2)
            {
                error = where + " TEXCOORD_0: " + (error.Length != 0 ? error : "count differs from POSITION");
                return false;
            }
        }
        // Joints and weights are read only for a skinned mesh and only as a pair. If either is
        // missing, both are dropped without an error.
        if (jointNames != null
            && attributes.TryGetProperty("JOINTS_0", out JsonElement jEl) && jEl.TryGetInt32(out int jAccessor)
            && attributes.TryGetProperty("WEIGHTS_0", out JsonElement wEl) && wEl.TryGetInt32(out int wAccessor))
        {
            if (!ctx.TryInts(jAccessor, 4, out parts.Joints, out error) || parts.Joints.Length != count * 4)
            {
                error = where + " JOINTS_0: " + (error.Length != 0 ? error : "count differs from POSITION");
                return false;
            }
            if (!ctx.TryFloats(wAccessor, 4, out parts.Weights, out error) || parts.Weights.Length != count * 4)
            {
                error = where + " WEIGHTS_0: " + (error.Length != 0 ? error : "count differs from POSITION");
                return false;
            }
            // The skin's whole name array is shared, so a joint index of 2 means the third name in
            // it.
            parts.JointNames = jointNames;
        }

        // Indices: the accessor's, or - where the primitive names none -
        // the vertices in order.
        uint[] indices;
        if (prim.TryGetProperty("indices", out JsonElement iEl) && iEl.TryGetInt32(out int iAccessor))
        {
            // Indices come from a SCALAR accessor, and TryInts refuses float ones.
            if (!ctx.TryInts(iAccessor, 1, out int[] idx, out error))
            {
                error = where + " indices: " + error;
                return false;
            }
            indices = new uint[idx.Length];
            for (int i = 0; i < idx.Length; i++)
            {
                // Catches indices past the vertex count, and also unsigned 32-bit values that
                // wrapped negative in ReadInt.
                if (idx[i] < 0 || idx[i] >= count)
                {
                    error = $"{where}: an index reaches vertex {idx[i]}, past the {count} it has";
                    return false;
                }
                indices[i] = (uint)idx[i];
            }
        }
        else
        {
            // For non-indexed geometry the order is 0, 1, 2, ..., so the strip and fan conversion
            // below works on vertex order the same way.
            indices = new uint[count];
            for (int i = 0; i < count; i++)
                indices[i] = (uint)i;
        }

        // Strips and fans become the triangles they spell.
        parts.Indices = mode switch
        {
            4 => indices,
            5 => StripToList(indices),
            _ => FanToList(indices),
        };
        // Strips and fans always yield whole triangles, so this only trips on a triangle list
        // whose index count is not a multiple of 3.
        if (parts.Indices.Length % 3 != 0)
        {
            error = $"{where}: {parts.Indices.Length} indices is not a whole number of triangles";
            return false;
        }

        // The node's transform, with normals carried along by the inverse
        // transpose of the same matrix and tangents by its upper 3x3.
        if (!Mat4.IsIdentity(xform))
        {
            // Positions take the full matrix, translation included. The direction transforms below
            // do not.
            Mat4.ApplyPoints(xform, parts.Positions);
            double[] normal = Mat4.NormalMatrix(xform);
            // Stride 3 walks each normal. ApplyDirections renormalises each result, because scale
            // in the matrix changes their length.
            Mat4.ApplyDirections(normal, parts.Normals, 3);
            // Tangents have stride 4; their xyz goes through the upper 3x3, read as rows.
            Mat4.ApplyDirections(new[] { xform[0], xform[4], xform[8], xform[1], xform[5], xform[9], xform[2], xform[6], xform[10] }, parts.Tangents, 4);
            // A reflection turns the winding inside out: flip it, or the
            // faces are back-face culled by every importer. It flips the
            // tangents' handedness (their w) too.
            if (Mat4.Determinant3(xform) < 0)
            {
                // Swapping the second and third corner of each triangle reverses its winding:
                // (0,1,2) becomes (0,2,1).
                for (int t = 0; t + 2 < parts.Indices.Length; t += 3)
                    (parts.Indices[t + 1], parts.Indices[t + 2]) = (parts.Indices[t + 2], parts.Indices[t + 1]);
                // Index 3 and every fourth index after it are the w components.
                for (int t = 3; t < parts.Tangents.Length; t += 4)
                    parts.Tangents[t] = -parts.Tangents[t];
            }
        }

        model.Primitives.Add(parts);
        return true;
    }

    /// A triangle strip, as the triangles it draws: each triangle keeps its
    /// winding (the alternate triangles are flipped to undo the spine
    /// crossing) and degenerate ones - which restart a strip - are dropped.
    private static uint[] StripToList(uint[] strip)
    {
        // Fewer than 3 indices draw nothing.
        if (strip.Length < 3) return Array.Empty<uint>();
        var list = new List<uint>((strip.Length - 2) * 3);
        // Triangle i is strip[i..i+2], and odd triangles swap their first two corners. For
        // example, 0,1,2,3 gives (0,1,2) and then (2,1,3).
        for (int i = 0; i + 2 < strip.Length; i++)
        {
            uint a = strip[i], b = strip[i + 1], c = strip[i + 2];
            // Any repeated corner makes a zero-area triangle, so a strip 0,1,2,2,3 keeps only
            // (0,1,2). The parity of later triangles still follows i.
            if (a == b || b == c || a == c) continue;
            if ((i & 1) == 0) { list.Add(a); list.Add(b); list.Add(c); }
            else { list.Add(b); list.Add(a); list.Add(c); }
        }
        return list.ToArray();
    }

    /// A triangle fan: the shared corner first, as every triangle is laid.
    private static uint[] FanToList(uint[] fan)
    {
        if (fan.Length < 3) return Array.Empty<uint>();
        // n fan indices make exactly n - 2 triangles, because none are dropped here.
        uint[] list = new uint[(fan.Length - 2) * 3];
        for (int i = 0; i + 2 < fan.Length; i++)
        {
            // For example, 0,1,2,3 becomes (0,1,2) and (0,2,3). Degenerate triangles are kept.
            list[i * 3] = fan[0];
            list[i * 3 + 1] = fan[i + 1];
            list[i * 3 + 2] = fan[i + 2];
        }
        return list;
    }

    /// A node's own transform: its matrix if it states one, else the TRS
    /// decomposition (translation, rotation as a quaternion, scale).
    private static double[] LocalTransform(JsonElement node)
    {
        // A matrix is used only when it has exactly 16 entries, taken in stored column-major
        // order. Otherwise the TRS properties apply.
        if (node.TryGetProperty("matrix", out JsonElement m) && m.ValueKind == JsonValueKind.Array && m.GetArrayLength() == 16)
        {
            double[] mat = new double[16];
            int i = 0;
            foreach (JsonElement v in m.EnumerateArray())
                mat[i++] = v.GetDouble();
            return mat;
        }

        // Each missing or wrong-length property falls back to the identity part: zero translation,
        // the quaternion (0,0,0,1) and unit scale.
        double[] t = Doubles(node, "translation", new[] { 0d, 0d, 0d });
        double[] r = Doubles(node, "rotation", new[] { 0d, 0d, 0d, 1d });
        double[] s = Doubles(node, "scale", new[] { 1d, 1d, 1d });
        return Mat4.FromTrs(t, r, s);
    }

    private static double[] Doubles(JsonElement node, string name, double[] fallback)
    {
        // The array length must equal the fallback's, so a 3-element rotation is ignored and no
        // rotation is used.
        if (!node.TryGetProperty(name, out JsonElement e) || e.ValueKind != JsonValueKind.Array || e.GetArrayLength() != fallback.Length)
            return fallback;
        double[] values = new double[fallback.Length];
        int i = 0;
        foreach (JsonElement v in e.EnumerateArray())
            values[i++] = v.GetDouble();
        return values;
    }

    /// A base64 data URI into its bytes. An external file is not readable
    /// (returns false).
    private static bool TryDataUri(string uri, out byte[] data)
    {
        data = Array.Empty<byte>();
        // Anything that does not start with data: is taken as an external file.
        if (!uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            return false;
        int comma = uri.IndexOf(',');
        // Requires a comma and, before it, a ;base64 marker. Data URIs with any other encoding are
        // refused.
        if (comma < 0 || !uri.AsSpan(0, comma).Contains(";base64", StringComparison.OrdinalIgnoreCase))
            return false;
        try
        {
            data = Convert.FromBase64String(uri.Substring(comma + 1));
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// The fallback covers both a missing property and one that is not an integer fitting in 32
    /// bits.
    /// </summary>
    private static int Int(JsonElement e, string name, int fallback = 0) =>
        e.TryGetProperty(name, out JsonElement v) && v.TryGetInt32(out int i) ? i : fallback;

    /// <summary>
    /// Missing, null and non-string values all read as an empty string.
    /// </summary>
    private static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? string.Empty : string.Empty;

    // ------------------------------------------------------------- maths ---

    private static class Mat4
    {
        // Column-major, like glTF.

        public static double[] Identity() =>
            new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };

        /// <summary>
        /// Compares entry by entry within 1e-9, so a matrix that is the identity up to rounding
        /// skips the baking step.
        /// </summary>
        public static bool IsIdentity(double[] m)
        {
            double[] id = Identity();
            for (int i = 0; i < 16; i++)
                if (Math.Abs(m[i] - id[i]) > 1e-9) return false;
            return true;
        }

        /// <summary>
        /// Column-major product r = a * b: entry (row, col) sums a's row times b's column. Applied
        /// to a vector, b acts first and then a.
        /// </summary>
        public static double[] Multiply(double[] a, double[] b)
        {
            double[] r = new double[16];
            for (int col = 0; col < 4; col++)
                for (int row = 0; row < 4; row++)
                {
                    double s = 0;
                    for (int k = 0; k < 4; k++)
                        s += a[k * 4 + row] * b[col * 4 + k];
                    r[col * 4 + row] = s;
                }
            return r;
        }

        /// <summary>
        /// Builds T * R * S in column-major order: each rotation column is scaled by its axis
        /// scale, and the translation fills the last column. The quaternion is used as given,
        /// whether or not it has unit length.
        /// </summary>
        public static double[] FromTrs(double[] t, double[] q, double[] s)
        {
            double x = q[0], y = q[1], z = q[2], w = q[3];
            double xx = x * x, yy = y * y, zz = z * z;
            double xy = x * y, xz = x * z, yz = y * z;
            double wx = w * x, wy = w * y, wz = w * z;
            return new[]
            {
                (1 - 2 * (yy + zz)) * s[0], 2 * (xy + wz) * s[0],       2 * (xz - wy) * s[0],       0,
                2 * (xy - wz) * s[1],       (1 - 2 * (xx + zz)) * s[1], 2 * (yz + wx) * s[1],       0,
                2 * (xz + wy) * s[2],       2 * (yz - wx) * s[2],       (1 - 2 * (xx + yy)) * s[2], 0,
                t[0], t[1], t[2], 1,
            };
        }

        /// <summary>
        /// Determinant of the upper 3x3, the linear part of the transform. A negative value means
        /// the transform mirrors.
        /// </summary>
        public static double Determinant3(double[] m) =>
            m[0] * (m[5] * m[10] - m[9] * m[6])
            - m[4] * (m[1] * m[10] - m[9] * m[2])
            + m[8] * (m[1] * m[6] - m[5] * m[2]);

        /// The inverse transpose of a matrix's upper 3x3 - what carries
        /// normals through a transform. Singular matrices give
        /// the identity rather than raising.
        public static double[] NormalMatrix(double[] m)
        {
            double a = m[0], b = m[4], c = m[8];
            double d = m[1], e = m[5], f = m[9];
            double g = m[2], h = m[6], i = m[10];

            double det = a * (e * i - f * h) - b * (d * i - f * g) + c * (d * h - e * g);
            // A near-zero determinant, such as a scale of 0 on one axis, has no inverse. Normals
            // then pass through unchanged apart from renormalising.
            if (Math.Abs(det) < 1e-18)
                return new[] { 1d, 0, 0, 0, 1, 0, 0, 0, 1 };
            double k = 1.0 / det;
            // The cofactor matrix divided by the determinant equals the inverse transpose. It is
            // laid out row-major, as ApplyDirections reads it.
            return new[]
            {
                (e * i - f * h) * k, (f * g - d * i) * k, (d * h - e * g) * k,
                (c * h - b * i) * k, (a * i - c * g) * k, (b * g - a * h) * k,
                (b * f - c * e) * k, (c * d - a * f) * k, (a * e - b * d) * k,
            };
        }

        /// <summary>
        /// Each triple is treated as a point with w = 1, so the translation m[12..14] is added. The
        /// matrix is read column-major.
        /// </summary>
        public static void ApplyPoints(double[] m, float[] points)
        {
            for (int i = 0; i + 2 < points.Length; i += 3)
            {
                double x = points[i], y = points[i + 1], z = points[i + 2];
                points[i] = (float)(m[0] * x + m[4] * y + m[8] * z + m[12]);
                points[i + 1] = (float)(m[1] * x + m[5] * y + m[9] * z + m[13]);
                points[i + 2] = (float)(m[2] * x + m[6] * y + m[10] * z + m[14]);
            }
        }

        /// Directions through a 3x3; a tangent's handedness (its w) is no
        /// direction and is left as it is.
        public static void ApplyDirections(double[] n, float[] directions, int stride)
        {
            // n is row-major, so n[0..2] is the first row. Stride 3 walks normals, and stride 4
            // walks tangents while skipping their w.
            for (int i = 0; i + 2 < directions.Length; i += stride)
            {
                double x = directions[i], y = directions[i + 1], z = directions[i + 2];
                double rx = n[0] * x + n[1] * y + n[2] * z;
                double ry = n[3] * x + n[4] * y + n[5] * z;
                double rz = n[6] * x + n[7] * y + n[8] * z;
                double len = Math.Sqrt(rx * rx + ry * ry + rz * rz);
                // A zero-length result is written back as it is instead of being divided by zero.
                if (len > 1e-12) { rx /= len; ry /= len; rz /= len; }
                directions[i] = (float)rx;
                directions[i + 1] = (float)ry;
                directions[i + 2] = (float)rz;
            }
        }
    }
}
