/*
 * Runs ray-traced lighting bakes as compute passes on a local Godot RenderingDevice, and each bake
 * returns false when the GPU path cannot finish. The world BVH goes to the GPU as two storage
 * buffers, 32 bytes per node and 64 bytes per triangle. It is uploaded either once into a
 * GpuBakeSession by TryCreateSession, or per bake onto a device that the bake creates and frees
 * itself. TryBakeShadowAtlasGpu traces one octahedral depth tile per light, in batches, and copies
 * each tile into a ushort atlas. TryBakeGroundAoGpu runs a trace pass and a filter pass per row
 * strip and assembles an RGBA8 image. All device work runs under SyncRoot, SPIR-V bytecode is
 * cached per kernel, and both bake loops size each dispatch from the previous one's wall time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Buffers.Binary;
using System.Buffers;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Godot;
using Peldelix.Core;
using Peldelix.AndroidRuntime;
using Peldelix.Level;
using static Peldelix.Lighting.Engine_LevelShadowMaps;

namespace Peldelix.Lighting;

/// <summary>
/// GPU BVH baker. Uploads the world BVH (nodes + triangles) and bakes light shadow atlases
/// and ground AO with compute passes on a local RenderingDevice.
/// </summary>
public static class Engine_GpuBvhBaker
{
    /// <summary>
    /// Taken by session creation, by both bakes and by GpuBakeSession.Dispose. At most one of them
    /// touches a local device at a time, and a session cannot be disposed while a bake is using its
    /// buffers.
    /// </summary>
    private static readonly object SyncRoot = new();
    /// <summary>
    /// Guards only the three SPIR-V cache fields. It is held just long enough to read or set a
    /// field and never while compiling.
    /// </summary>
    private static readonly object SpirvCacheLock = new();
    /// <summary>
    /// Each cache field keeps the first non-empty bytecode compiled for its kernel. The ??= in
    /// CreateComputeShaderCached means a field is never replaced once it is set.
    /// </summary>
    private static byte[] _cachedShadowSpirv;
    private static byte[] _cachedGroundAoSpirv;
    private static byte[] _cachedGroundAoFilterSpirv;

    /// <summary>
    /// Counters are bumped with Interlocked and read through Volatile, so other threads can poll
    /// them during a bake. The fallback counter rises when device creation, shader, pipeline or
    /// uniform-set setup fails, or when an exception is caught. Cancellation, device loss and a
    /// short readback return false without counting.
    /// </summary>
    private static int _gpuShadowBakeCount;
    private static int _gpuAoBakeCount;
    private static int _cpuFallbackCount;

    public static int GpuShadowBakeCount => Volatile.Read(ref _gpuShadowBakeCount);

    public static int GpuAoBakeCount => Volatile.Read(ref _gpuAoBakeCount);

    public static int CpuFallbackCount => Volatile.Read(ref _cpuFallbackCount);

    // 4 MiB upload tiles: the BVH arrays are written to the GPU in chunks of this size.
    private const int BvhUploadChunkBytes = 4 * 1024 * 1024;

    /// <summary>
    /// Side length of the XZ subtree grid. The ground AO shader hard-codes the same 256 in cells[gz
    /// * 256 + gx], so the constant and the shader must change together.
    /// </summary>
    public const int XzGridResolution = 256;

    /// <summary>
    /// Uploads the world BVH to a long-lived local device once so later bakes can reuse it.
    /// The session owns both buffers and the device until <see cref="GpuBakeSession.Dispose"/>
    /// frees them.
    /// </summary>
    internal static GpuBakeSession TryCreateSession(BvhTree worldBvh)
    {
        // These cheap checks run before the lock is taken. An empty BVH, a test host, a lost
        // device or SharesLocalBakeDevice being false all yield no session. When the bake methods
        // receive a null session, each one creates its own device.
        if (worldBvh.TriangleCount <= 0
            || Engine_AppRoot.IsTestHost
            || Engine_RdHealth.IsDeviceLost
            || !AndroidBakedShadows.SharesLocalBakeDevice)
        {
            return null;
        }

        lock (SyncRoot)
        {
            // Device loss is checked again after SyncRoot is acquired, because it can change while
            // this thread waits for a running bake to release the lock.
            if (Engine_RdHealth.IsDeviceLost)
            {
                return null;
            }
            RenderingDevice rd = null;
            Rid nodeBuf = default;
            Rid triBuf = default;
            try
            {
                rd = RenderingServer.CreateLocalRenderingDevice();
                if (rd is null)
                {
                    return null;
                }
                UploadBvh(rd, worldBvh, out nodeBuf, out triBuf);
                // UploadBvh can return invalid RIDs without throwing. Whichever buffer is valid is
                // freed, together with the device, so a half-built session is never returned.
                if (!nodeBuf.IsValid || !triBuf.IsValid)
                {
                    FreeIfValid(rd, triBuf);
                    FreeIfValid(rd, nodeBuf);
                    rd.Free();
                    return null;
                }
                // Ownership of the device and both buffers moves to the session, and nothing here
                // frees them on success.
                return new GpuBakeSession(rd, nodeBuf, triBuf);
            }
            catch
            {
                // Any exception from device creation, buffer creation or the upload lands here.
                // Partial buffers are freed triangles first, then nodes, then the device, and
                // device teardown errors are swallowed so the method still returns null.
                if (rd is not null)
                {
                    FreeIfValid(rd, triBuf);
                    FreeIfValid(rd, nodeBuf);
                    try { rd.Free(); } catch { }
                }
                return null;
            }
        }
    }

    // Each batch dispatch is sized from how long the previous one took, and while
    // gameplay is live the bake yields drawn frames between batches (ComputeYieldFrames).

    /// <summary>
    /// Load-cover priority (process paused): dispatch units sized so each GPU
    /// dispatch stays near this target, maximizing bake speed.
    /// </summary>
    public const double LoadCoverTargetSliceMs = 160.0;

    /// <summary>
    /// Live-gameplay pacing (background rebakes while the game ticks): small
    /// slices with a frame yield between them.
    /// </summary>
    public const double LiveGameplayTargetSliceMs = 6.0;

    /// <summary>
    /// Scales the last unit count by target/elapsed. minUnits is first raised to at least 1,
    /// maxUnits to at least that, and currentUnits is clamped into the resulting range. Example: 16
    /// units with 320 ms elapsed against a 160 ms target gives ratio 0.5, so 8 units. With 40 ms
    /// elapsed the ratio is 4, clamped to 2, giving 32 units before the cap.
    /// </summary>
    public static int ComputeNextSliceUnits(int currentUnits, double elapsedMs, double targetSliceMs,
        int minUnits, int maxUnits)
    {
        int units = Math.Max(1, minUnits);
        int cap = Math.Max(units, maxUnits);
        int clamped = Math.Clamp(currentUnits, units, cap);
        // A target of 0.1 ms or less pins the count to the minimum.
        if (targetSliceMs <= 0.1)
        {
            return units;
        }
        // An elapsed time of 0.05 ms or less would make target/elapsed huge or divide by zero, so
        // the count just doubles within the range.
        if (elapsedMs <= 0.05)
        {
            return Math.Clamp(clamped * 2, units, cap);
        }
        // The ratio is bounded to 0.25..2, so one noisy timing can at most quarter or double the
        // next dispatch.
        double ratio = Math.Clamp(targetSliceMs / elapsedMs, 0.25, 2.0);
        return Math.Clamp((int)Math.Round(clamped * ratio), units, cap);
    }

    /// <summary>
    /// How many drawn frames to let elapse between GPU batches while gameplay
    /// is live; dispatches that overran the target yield more frames.
    /// </summary>
    public static int ComputeYieldFrames(double elapsedMs, double targetSliceMs = LiveGameplayTargetSliceMs)
    {
        // Targets under 1 ms are raised to 1 ms before comparing. With the 6 ms live target, up to
        // 9 ms yields 1 frame, up to 18 ms yields 2, and anything longer yields 3.
        double target = Math.Max(1.0, targetSliceMs);
        if (elapsedMs <= target * 1.5) return 1;
        if (elapsedMs <= target * 3.0) return 2;
        return 3;
    }

    private static void UploadBvh(RenderingDevice rd, BvhTree bvh,
        out Rid nodeBuf, out Rid triBuf)
    {
        // Node encoding read by the shaders: a positive count marks a leaf over triangles
        // first..first+count-1. Otherwise the children sit at left and left+1, and the
        // non-positive count holds a subtree mask as -count, which traversals test against the
        // mask they request.
        int nodeBytes = bvh.GpuNodeBytes;
        int triBytes = bvh.GpuTriangleBytes;
        // Both buffers are created empty and filled afterwards in chunks, so the whole tree never
        // has to exist as one managed byte array.
        nodeBuf = rd.StorageBufferCreate((uint)nodeBytes, null, 0, 0);
        triBuf = rd.StorageBufferCreate((uint)triBytes, null, 0, 0);
        // One scratch array serves both uploads. It is 4 MiB unless both arrays are smaller, in
        // which case it matches the larger one. Example: 10 MiB of nodes and 3 MiB of triangles
        // give a 4 MiB scratch.
        byte[] chunk = new byte[Math.Min(BvhUploadChunkBytes, Math.Max(nodeBytes, triBytes))];
        // Stride 32 is the shader's two vec4 per node: min plus left/first index in w, then max
        // plus count in w. Stride 64 is four vec4 per triangle: v0, edge1, edge2, then the normal
        // with flag bits in w.
        UploadInChunks(rd, nodeBuf, nodeBytes, 32, chunk, bvh.WriteGpuNodes);
        UploadInChunks(rd, triBuf, triBytes, 64, chunk, bvh.WriteGpuTriangles);
    }

    private delegate void ChunkWriter(int first, Span<byte> dest);

    private static void UploadInChunks(RenderingDevice rd, Rid buffer, int totalBytes, int stride,
        byte[] chunk, ChunkWriter write)
    {
        // Elements per BufferUpdate are as many as fit in the scratch, and at least one. Only
        // totalBytes / stride whole elements are transferred. Example: a 4 MiB scratch at stride
        // 32 holds 131072 nodes, so 10 MiB of nodes goes up as 4, 4 and 2 MiB.
        int elemsPerChunk = Math.Max(1, chunk.Length / stride);
        int totalElems = totalBytes / stride;
        // The element offset advances by a full chunk on each pass, and the final pass takes
        // whatever remains.
        for (int first = 0; first < totalElems; first += elemsPerChunk)
        {
            int count = Math.Min(elemsPerChunk, totalElems - first);
            int byteLength = count * stride;
            // The scratch is reused only when the byte length matches it exactly. Any shorter or
            // differently sized chunk gets a fresh array, so the span handed to write is always
            // exactly count elements long.
            byte[] data = byteLength == chunk.Length ? chunk : new byte[byteLength];
            // write fills the span starting at element first, and those bytes then go to byte
            // offset first * stride in the buffer.
            write(first, data);
            rd.BufferUpdate(buffer, (uint)(first * stride), (uint)byteLength, data);
        }
    }

    // SPIR-V bytecode is cached process-wide so later compiles of the same kernel reuse it.
    private static Rid CreateComputeShaderCached(RenderingDevice rd, string glslSource, string shaderName,
        ref byte[] bytecodeCache, out string compileError)
    {
        // compileError stays null unless GLSL compilation reports one. A default Rid returned with
        // a null error means shader creation itself failed.
        compileError = null;
        byte[] cached;
        // Only the field read is locked. Building a shader from the cached copy happens outside
        // SpirvCacheLock.
        lock (SpirvCacheLock) cached = bytecodeCache;
        if (cached is { Length: > 0 })
        {
            var cachedSpirv = new RDShaderSpirV { BytecodeCompute = cached };
            using (cachedSpirv)
            {
                Rid cachedShader = Engine_RdCalls.Shader(rd, cachedSpirv, shaderName);
                // If the cached bytecode does not produce a valid shader on this device, the code
                // falls through and recompiles from source instead of failing.
                if (cachedShader.IsValid)
                {
                    return cachedShader;
                }
            }
        }

        using RDShaderSpirV spirv = Engine_RdCalls.CompileSpirV(rd, new RDShaderSource
        {
            SourceCompute = glslSource,
            Language = RenderingDevice.ShaderLanguage.Glsl,
        });
        // A compile error leaves the cache untouched, so the next call compiles the source again.
        if (!string.IsNullOrEmpty(spirv.CompileErrorCompute))
        {
            compileError = spirv.CompileErrorCompute;
            return default;
        }

        byte[] bytecode = spirv.BytecodeCompute;
        if (bytecode is { Length: > 0 })
        {
            // ??= keeps whichever bytecode reached the cache first, and a later compile of the
            // same kernel never overwrites it.
            lock (SpirvCacheLock) bytecodeCache ??= bytecode;
        }

        // The freshly compiled spirv object is used directly, so this call does not depend on
        // whose bytecode ended up in the cache.
        return Engine_RdCalls.Shader(rd, spirv, shaderName);
    }

    // GLSL: single-pass closest-hit octahedral bake over the world BVH (shadow-only).
    // Output depth is a half-float in the low 16 bits of each result texel.
    public const string ShadowAtlasShaderSource = """
#version 450
layout(local_size_x = 8, local_size_y = 8, local_size_z = 1) in;

layout(set = 0, binding = 0, std430) restrict readonly buffer BvhNodes {
	vec4 nodes[];
} bvh_nodes;

layout(set = 0, binding = 1, std430) restrict readonly buffer BvhTris {
	vec4 tris[];
} bvh_tris;

layout(set = 0, binding = 2, std430) restrict readonly buffer LightSpecs {
	vec4 lights[];
} light_specs;

layout(set = 0, binding = 3, std430) restrict writeonly buffer OutDepth {
	uint depth_bits[];
} out_buf;

layout(push_constant, std430) uniform Push {
	int inner_size;
	int batch_count;
	int row_offset;
	int row_count;
	float inv_inner;
	float texel_angle;
	int pad0;
	int pad1;
} push;

vec3 direction_from_octahedral_uv(vec2 uv) {
	vec2 o = uv * 2.0 - 1.0;
	vec3 n = vec3(o.x, o.y, 1.0 - abs(o.x) - abs(o.y));
	if (n.z < 0.0) {
		float ox = (1.0 - abs(o.y)) * (o.x >= 0.0 ? 1.0 : -1.0);
		float oy = (1.0 - abs(o.x)) * (o.y >= 0.0 ? 1.0 : -1.0);
		n.x = ox;
		n.y = oy;
	}
	float len_sq = dot(n, n);
	return len_sq > 1e-12 ? n * inversesqrt(len_sq) : vec3(0.0, 0.0, 1.0);
}

bool intersect_aabb(vec3 origin, vec3 inv_dir, vec3 bmin, vec3 bmax, float t_min, float t_max, out float entry_t) {
	vec3 t1 = (bmin - origin) * inv_dir;
	vec3 t2 = (bmax - origin) * inv_dir;
	vec3 tmin3 = min(t1, t2);
	vec3 tmax3 = max(t1, t2);
	float tmin = max(max(t_min, tmin3.x), max(tmin3.y, tmin3.z));
	float tmax = min(min(t_max, tmax3.x), min(tmax3.y, tmax3.z));
	entry_t = tmin;
	return tmax >= tmin;
}

bool trace_closest_hit(int start_node, vec3 origin, vec3 dir, float t_min, float t_max, out float hit_dist, out vec3 hit_normal) {
	hit_dist = t_max;
	hit_normal = vec3(0.0, 1.0, 0.0);
	if (start_node < 0) {
		return false;
	}

	vec3 inv_dir = vec3(
		abs(dir.x) > 1e-8 ? 1.0 / dir.x : (dir.x >= 0.0 ? 1e8 : -1e8),
		abs(dir.y) > 1e-8 ? 1.0 / dir.y : (dir.y >= 0.0 ? 1e8 : -1e8),
		abs(dir.z) > 1e-8 ? 1.0 / dir.z : (dir.z >= 0.0 ? 1e8 : -1e8));

	float root_tmin;
	if (!intersect_aabb(origin, inv_dir, bvh_nodes.nodes[start_node * 2].xyz, bvh_nodes.nodes[start_node * 2 + 1].xyz, t_min, hit_dist, root_tmin)) {
		return false;
	}

	int stack[32];
	int sp = 0;
	int node_idx = start_node;
	bool any_hit = false;
	bool from_pop = false;

	while (true) {
		vec4 n0 = bvh_nodes.nodes[node_idx * 2];
		vec4 n1 = bvh_nodes.nodes[node_idx * 2 + 1];
		float pop_tmin;
		if (from_pop && any_hit && (!intersect_aabb(origin, inv_dir, n0.xyz, n1.xyz, t_min, hit_dist, pop_tmin) || pop_tmin >= hit_dist)) {
			if (sp <= 0) {
				break;
			}
			node_idx = stack[--sp];
			from_pop = true;
			continue;
		}
		from_pop = false;

		int left_or_first = floatBitsToInt(n0.w);
		int count = floatBitsToInt(n1.w);
		if (count > 0) {
			int end = left_or_first + count;
			for (int i = left_or_first; i < end; ++i) {
				int to = i * 4;
				vec4 n_and_flags = bvh_tris.tris[to + 3];
				if ((floatBitsToUint(n_and_flags.w) & 1u) == 0u) {
					continue;
				}
				vec3 v0 = bvh_tris.tris[to].xyz;
				vec3 e1 = bvh_tris.tris[to + 1].xyz;
				vec3 e2 = bvh_tris.tris[to + 2].xyz;
				vec3 pvec = cross(dir, e2);
				float det = dot(e1, pvec);
				if (abs(det) < 1e-8) {
					continue;
				}
				float inv_det = 1.0 / det;
				vec3 tvec = origin - v0;
				float u = dot(tvec, pvec) * inv_det;
				if (u < 0.0 || u > 1.0) {
					continue;
				}
				vec3 qvec = cross(tvec, e1);
				float v = dot(dir, qvec) * inv_det;
				if (v < 0.0 || (u + v) > 1.0) {
					continue;
				}
				float t = dot(e2, qvec) * inv_det;
				if (t > t_min && t < hit_dist) {
					hit_dist = t;
					hit_normal = n_and_flags.xyz;
					any_hit = true;
				}
			}
		} else {
			int left_idx = left_or_first;
			int right_idx = left_or_first + 1;
			vec4 ln0 = bvh_nodes.nodes[left_idx * 2];
			vec4 ln1 = bvh_nodes.nodes[left_idx * 2 + 1];
			vec4 rn0 = bvh_nodes.nodes[right_idx * 2];
			vec4 rn1 = bvh_nodes.nodes[right_idx * 2 + 1];
			int lc = floatBitsToInt(ln1.w);
			int rc = floatBitsToInt(rn1.w);
			bool mask_l = (lc > 0) || ((uint(-lc) & 1u) != 0u);
			bool mask_r = (rc > 0) || ((uint(-rc) & 1u) != 0u);
			float tmin_l = 0.0;
			float tmin_r = 0.0;
			bool hit_l = mask_l && intersect_aabb(origin, inv_dir, ln0.xyz, ln1.xyz, t_min, hit_dist, tmin_l);
			bool hit_r = mask_r && intersect_aabb(origin, inv_dir, rn0.xyz, rn1.xyz, t_min, hit_dist, tmin_r);
			if (hit_l && hit_r) {
				if (tmin_l <= tmin_r) {
					if (sp < 32) {
						stack[sp++] = right_idx;
					}
					node_idx = left_idx;
				} else {
					if (sp < 32) {
						stack[sp++] = left_idx;
					}
					node_idx = right_idx;
				}
				continue;
			}
			if (hit_l) {
				node_idx = left_idx;
				continue;
			}
			if (hit_r) {
				node_idx = right_idx;
				continue;
			}
		}

		if (sp <= 0) {
			break;
		}
		node_idx = stack[--sp];
		from_pop = true;
	}

	return any_hit;
}

vec2 wrap_octahedral_uv(vec2 uv) {
	float u = uv.x;
	float v = uv.y;
	if (u < 0.0) {
		u = -u;
		v = 1.0 - v;
	} else if (u > 1.0) {
		u = 2.0 - u;
		v = 1.0 - v;
	}
	if (v < 0.0) {
		v = -v;
		u = 1.0 - u;
	} else if (v > 1.0) {
		v = 2.0 - v;
		u = 1.0 - u;
	}
	return clamp(vec2(u, v), vec2(0.0), vec2(1.0));
}

void main() {
	int tx = int(gl_GlobalInvocationID.x);
	int local_ty = int(gl_GlobalInvocationID.y);
	int batch_idx = int(gl_GlobalInvocationID.z);
	int tile_total = push.pad0;
	if (tx >= tile_total || local_ty >= push.row_count || batch_idx >= push.batch_count) {
		return;
	}

	int ty = push.row_offset + local_ty;
	int out_idx = (batch_idx * push.row_count + local_ty) * tile_total + tx;
	vec4 l0 = light_specs.lights[batch_idx * 3];
	vec4 l1 = light_specs.lights[batch_idx * 3 + 1];
	vec4 l2 = light_specs.lights[batch_idx * 3 + 2];
	int start_node = floatBitsToInt(l2.x);
	if (start_node < 0) {
		out_buf.depth_bits[out_idx] = 0x7BFFu;
		return;
	}

	vec3 origin = l0.xyz;
	float max_range = l0.w;
	vec3 spot_fwd = l1.xyz;
	float spot_cos = l1.w;

	float raw_u = (float(tx - 1) + 0.5) * push.inv_inner;
	float raw_v = (float(ty - 1) + 0.5) * push.inv_inner;
	float u = raw_u;
	float v = raw_v;
	if (tx == 0 || tx == tile_total - 1 || ty == 0 || ty == tile_total - 1) {
		vec2 wrapped = wrap_octahedral_uv(vec2(raw_u, raw_v));
		float f_inner = float(push.inner_size);
		float src_ix = clamp(floor(wrapped.x * f_inner), 0.0, f_inner - 1.0);
		float src_iy = clamp(floor(wrapped.y * f_inner), 0.0, f_inner - 1.0);
		u = (src_ix + 0.5) * push.inv_inner;
		v = (src_iy + 0.5) * push.inv_inner;
	}

	vec3 dir = direction_from_octahedral_uv(vec2(u, v));

	if (spot_cos > -1.5 && dot(dir, spot_fwd) < spot_cos) {
		out_buf.depth_bits[out_idx] = 0x7BFFu;
		return;
	}

	float hit_dist;
	vec3 hit_normal;
	if (trace_closest_hit(start_node, origin, dir, 0.20, max_range, hit_dist, hit_normal)) {
		float cos_theta = abs(dot(hit_normal, dir));
		float sin_theta = sqrt(max(0.0, 1.0 - cos_theta * cos_theta));
		float tan_theta = min(sin_theta / max(cos_theta, 0.08), 8.0);
		float biased = min(hit_dist + 0.025 + hit_dist * push.texel_angle * (0.75 + tan_theta), 65504.0);
		out_buf.depth_bits[out_idx] = packHalf2x16(vec2(biased, 0.0)) & 0xFFFFu;
	} else {
		out_buf.depth_bits[out_idx] = 0x7BFFu;
	}
}

""";

    // GLSL: ground AO probe per terrain texel. An XZ grid of per-cell subtree roots narrows
    // each probe to a local part of the BVH instead of walking the full tree.
    public const string GroundAoShaderSource = """
#version 450
layout(local_size_x = 8, local_size_y = 8, local_size_z = 1) in;

layout(set = 0, binding = 0, std430) restrict readonly buffer BvhNodes {
	vec4 nodes[];
} bvh_nodes;

layout(set = 0, binding = 1, std430) restrict readonly buffer BvhTris {
	vec4 tris[];
} bvh_tris;

layout(set = 0, binding = 2, std430) restrict readonly buffer GhfHeightsBuf {
	float values[];
} ghf_buf;

layout(set = 0, binding = 3, std430) restrict writeonly buffer MidAo {
	vec4 samples[];
} out_buf;

layout(set = 0, binding = 4, std430) restrict readonly buffer XzGridBuf {
	ivec2 cells[];
} xz_grid;

layout(push_constant, std430) uniform Push {
	int terrain_w;
	int terrain_h;
	int row_offset;
	int halo_h;
	int ghf_w;
	int ghf_h;
	float ghf_origin_x;
	float ghf_origin_z;
	float ghf_spacing;
	float crop_origin_x;
	float crop_origin_z;
	float crop_span_x;
	float crop_span_z;
	float max_radius;
	float min_ao;
	int col_offset;
} push;

const vec3 HEMISPHERE_KERNEL[12] = vec3[12](
	vec3(0.07396608, 0.19025128, 0.97894501),
	vec3(-0.31707036, -0.15648128, 0.93541435),
	vec3(0.43825210, -0.12758565, 0.88975652),
	vec3(-0.28047316, 0.46153827, 0.84162541),
	vec3(-0.11906867, -0.60068515, 0.79056942),
	vec3(0.54718928, 0.39881150, 0.73598007),
	vec3(-0.73545516, 0.02779112, 0.67700320),
	vec3(0.52198574, -0.59365889, 0.61237244),
	vec3(0.01701476, 0.84145340, 0.54006172),
	vec3(-0.67103604, -0.58478926, 0.45643546),
	vec3(0.93334901, 0.06212582, 0.35355339),
	vec3(-0.62583606, 0.75263708, 0.20412415)
);

void build_orthonormal_basis(vec3 n, out vec3 tangent, out vec3 bitangent) {
	if (n.z < -0.999999) {
		tangent = vec3(0.0, -1.0, 0.0);
		bitangent = vec3(-1.0, 0.0, 0.0);
		return;
	}
	float a = 1.0 / (1.0 + n.z);
	float b = -n.x * n.y * a;
	tangent = vec3(1.0 - n.x * n.x * a, b, -n.x);
	bitangent = vec3(b, 1.0 - n.y * n.y * a, -n.y);
}

float read_ghf(int x, int z) {
	int cx = clamp(x, 0, push.ghf_w - 1);
	int cz = clamp(z, 0, push.ghf_h - 1);
	return ghf_buf.values[cz * push.ghf_w + cx];
}

void sample_height_and_normal(float local_x, float local_z, out float height, out vec3 world_normal) {
	float inv_span_x = 1.0 / max(float(push.ghf_w - 1) * push.ghf_spacing, 1e-5);
	float inv_span_z = 1.0 / max(float(push.ghf_h - 1) * push.ghf_spacing, 1e-5);
	float u = clamp((local_x - push.ghf_origin_x) * inv_span_x, 0.0, 1.0);
	float v = clamp((local_z - push.ghf_origin_z) * inv_span_z, 0.0, 1.0);

	float fx = u * float(push.ghf_w - 1);
	float fz = v * float(push.ghf_h - 1);
	int x0 = clamp(int(floor(fx)), 0, push.ghf_w - 1);
	int z0 = clamp(int(floor(fz)), 0, push.ghf_h - 1);
	int x1 = min(x0 + 1, push.ghf_w - 1);
	int z1 = min(z0 + 1, push.ghf_h - 1);
	float tx = fx - float(x0);
	float tz = fz - float(z0);

	float h00 = read_ghf(x0, z0);
	float h10 = read_ghf(x1, z0);
	float h01 = read_ghf(x0, z1);
	float h11 = read_ghf(x1, z1);
	height = mix(mix(h00, h10, tx), mix(h01, h11, tx), tz);

	int xm = max(x0 - 1, 0);
	int xp = min(x0 + 1, push.ghf_w - 1);
	int zm = max(z0 - 1, 0);
	int zp = min(z0 + 1, push.ghf_h - 1);
	float dhdx = (read_ghf(xp, z0) - read_ghf(xm, z0)) / (float(max(1, xp - xm)) * max(push.ghf_spacing, 1e-5));
	float dhdz = (read_ghf(x0, zp) - read_ghf(x0, zm)) / (float(max(1, zp - zm)) * max(push.ghf_spacing, 1e-5));

	vec3 n = vec3(dhdx, 1.0, -dhdz);
	world_normal = normalize(n);
}

bool overlaps_box(vec3 nmin, vec3 nmax, vec3 bmin, vec3 bmax) {
	return nmax.x >= bmin.x && nmin.x <= bmax.x &&
	       nmax.y >= bmin.y && nmin.y <= bmax.y &&
	       nmax.z >= bmin.z && nmin.z <= bmax.z;
}

int narrow_local_root(int start_node, vec3 box_min, vec3 box_max, uint req_mask) {
	if (start_node < 0) {
		return -1;
	}
	vec4 r0 = bvh_nodes.nodes[start_node * 2];
	vec4 r1 = bvh_nodes.nodes[start_node * 2 + 1];
	int r_count = floatBitsToInt(r1.w);
	if (!overlaps_box(r0.xyz, r1.xyz, box_min, box_max)) {
		return -1;
	}
	if (r_count <= 0 && (uint(-r_count) & req_mask) == 0u) {
		return -1;
	}

	int cur = start_node;
	for (int step = 0; step < 24; ++step) {
		vec4 n0 = bvh_nodes.nodes[cur * 2];
		vec4 n1 = bvh_nodes.nodes[cur * 2 + 1];
		int left_or_first = floatBitsToInt(n0.w);
		int count = floatBitsToInt(n1.w);
		if (count > 0) {
			int end = left_or_first + count;
			for (int i = left_or_first; i < end; ++i) {
				uint tf = floatBitsToUint(bvh_tris.tris[i * 4 + 3].w);
				uint tmask = ((tf & 1u) != 0u ? 1u : 0u) | ((tf & 4u) != 0u ? (((tf & 2u) != 0u) ? 2u : 4u) : 0u);
				if ((tmask & req_mask) != 0u) {
					return cur;
				}
			}
			return -1;
		}

		int left_idx = left_or_first;
		int right_idx = left_or_first + 1;
		vec4 ln0 = bvh_nodes.nodes[left_idx * 2];
		vec4 ln1 = bvh_nodes.nodes[left_idx * 2 + 1];
		vec4 rn0 = bvh_nodes.nodes[right_idx * 2];
		vec4 rn1 = bvh_nodes.nodes[right_idx * 2 + 1];
		int lc = floatBitsToInt(ln1.w);
		int rc = floatBitsToInt(rn1.w);
		bool hit_l = ((lc > 0) || ((uint(-lc) & req_mask) != 0u)) && overlaps_box(ln0.xyz, ln1.xyz, box_min, box_max);
		bool hit_r = ((rc > 0) || ((uint(-rc) & req_mask) != 0u)) && overlaps_box(rn0.xyz, rn1.xyz, box_min, box_max);
		if (hit_l && hit_r) {
			return cur;
		}
		if (hit_l) {
			cur = left_idx;
			continue;
		}
		if (hit_r) {
			cur = right_idx;
			continue;
		}
		return -1;
	}

	return cur;
}

bool intersect_aabb(vec3 origin, vec3 inv_dir, vec3 bmin, vec3 bmax, float t_min, float t_max, out float entry_t) {
	vec3 t1 = (bmin - origin) * inv_dir;
	vec3 t2 = (bmax - origin) * inv_dir;
	vec3 tmin3 = min(t1, t2);
	vec3 tmax3 = max(t1, t2);
	float tmin = max(max(t_min, tmin3.x), max(tmin3.y, tmin3.z));
	float tmax = min(min(t_max, tmax3.x), min(tmax3.y, tmax3.z));
	entry_t = tmin;
	return tmax >= tmin;
}

bool trace_any_hit(int start_node, uint req_subtree_mask, vec3 origin, vec3 dir, float t_min, float t_max, uint flag_mask, uint flag_expected) {
	if (start_node < 0) {
		return false;
	}

	vec3 inv_dir = vec3(
		abs(dir.x) > 1e-8 ? 1.0 / dir.x : (dir.x >= 0.0 ? 1e8 : -1e8),
		abs(dir.y) > 1e-8 ? 1.0 / dir.y : (dir.y >= 0.0 ? 1e8 : -1e8),
		abs(dir.z) > 1e-8 ? 1.0 / dir.z : (dir.z >= 0.0 ? 1e8 : -1e8));

	float root_tmin;
	if (!intersect_aabb(origin, inv_dir, bvh_nodes.nodes[start_node * 2].xyz, bvh_nodes.nodes[start_node * 2 + 1].xyz, t_min, t_max, root_tmin)) {
		return false;
	}

	int stack[32];
	int sp = 0;
	int node_idx = start_node;

	while (true) {
		vec4 n0 = bvh_nodes.nodes[node_idx * 2];
		vec4 n1 = bvh_nodes.nodes[node_idx * 2 + 1];
		int left_or_first = floatBitsToInt(n0.w);
		int count = floatBitsToInt(n1.w);
		if (count > 0) {
			int end = left_or_first + count;
			for (int i = left_or_first; i < end; ++i) {
				int to = i * 4;
				vec4 n_and_flags = bvh_tris.tris[to + 3];
				if ((floatBitsToUint(n_and_flags.w) & flag_mask) != flag_expected) {
					continue;
				}
				vec3 v0 = bvh_tris.tris[to].xyz;
				vec3 e1 = bvh_tris.tris[to + 1].xyz;
				vec3 e2 = bvh_tris.tris[to + 2].xyz;
				vec3 pvec = cross(dir, e2);
				float det = dot(e1, pvec);
				if (abs(det) < 1e-8) {
					continue;
				}
				float inv_det = 1.0 / det;
				vec3 tvec = origin - v0;
				float u = dot(tvec, pvec) * inv_det;
				if (u < 0.0 || u > 1.0) {
					continue;
				}
				vec3 qvec = cross(tvec, e1);
				float v = dot(dir, qvec) * inv_det;
				if (v < 0.0 || (u + v) > 1.0) {
					continue;
				}
				float t = dot(e2, qvec) * inv_det;
				if (t > t_min && t < t_max) {
					return true;
				}
			}
		} else {
			int left_idx = left_or_first;
			int right_idx = left_or_first + 1;
			vec4 ln0 = bvh_nodes.nodes[left_idx * 2];
			vec4 ln1 = bvh_nodes.nodes[left_idx * 2 + 1];
			vec4 rn0 = bvh_nodes.nodes[right_idx * 2];
			vec4 rn1 = bvh_nodes.nodes[right_idx * 2 + 1];
			int lc = floatBitsToInt(ln1.w);
			int rc = floatBitsToInt(rn1.w);
			bool mask_l = (lc > 0) || ((uint(-lc) & req_subtree_mask) != 0u);
			bool mask_r = (rc > 0) || ((uint(-rc) & req_subtree_mask) != 0u);
			float tmin_l = 0.0;
			float tmin_r = 0.0;
			bool hit_l = mask_l && intersect_aabb(origin, inv_dir, ln0.xyz, ln1.xyz, t_min, t_max, tmin_l);
			bool hit_r = mask_r && intersect_aabb(origin, inv_dir, rn0.xyz, rn1.xyz, t_min, t_max, tmin_r);
			if (hit_l && hit_r) {
				if (tmin_l <= tmin_r) {
					if (sp < 32) {
						stack[sp++] = right_idx;
					}
					node_idx = left_idx;
				} else {
					if (sp < 32) {
						stack[sp++] = left_idx;
					}
					node_idx = right_idx;
				}
				continue;
			}
			if (hit_l) {
				node_idx = left_idx;
				continue;
			}
			if (hit_r) {
				node_idx = right_idx;
				continue;
			}
		}

		if (sp <= 0) {
			break;
		}
		node_idx = stack[--sp];
	}

	return false;
}

bool trace_closest_hit(int start_node, uint req_subtree_mask, vec3 origin, vec3 dir, float t_min, float t_max, uint flag_mask, uint flag_expected, out float hit_dist, out vec3 hit_normal) {
	hit_dist = t_max;
	hit_normal = vec3(0.0, 1.0, 0.0);
	if (start_node < 0) {
		return false;
	}

	vec3 inv_dir = vec3(
		abs(dir.x) > 1e-8 ? 1.0 / dir.x : (dir.x >= 0.0 ? 1e8 : -1e8),
		abs(dir.y) > 1e-8 ? 1.0 / dir.y : (dir.y >= 0.0 ? 1e8 : -1e8),
		abs(dir.z) > 1e-8 ? 1.0 / dir.z : (dir.z >= 0.0 ? 1e8 : -1e8));

	float root_tmin;
	if (!intersect_aabb(origin, inv_dir, bvh_nodes.nodes[start_node * 2].xyz, bvh_nodes.nodes[start_node * 2 + 1].xyz, t_min, hit_dist, root_tmin)) {
		return false;
	}

	int stack[32];
	int sp = 0;
	int node_idx = start_node;
	bool any_hit = false;
	bool from_pop = false;

	while (true) {
		vec4 n0 = bvh_nodes.nodes[node_idx * 2];
		vec4 n1 = bvh_nodes.nodes[node_idx * 2 + 1];
		float pop_tmin;
		if (from_pop && any_hit && (!intersect_aabb(origin, inv_dir, n0.xyz, n1.xyz, t_min, hit_dist, pop_tmin) || pop_tmin >= hit_dist)) {
			if (sp <= 0) {
				break;
			}
			node_idx = stack[--sp];
			from_pop = true;
			continue;
		}
		from_pop = false;

		int left_or_first = floatBitsToInt(n0.w);
		int count = floatBitsToInt(n1.w);
		if (count > 0) {
			int end = left_or_first + count;
			for (int i = left_or_first; i < end; ++i) {
				int to = i * 4;
				vec4 n_and_flags = bvh_tris.tris[to + 3];
				if ((floatBitsToUint(n_and_flags.w) & flag_mask) != flag_expected) {
					continue;
				}
				vec3 v0 = bvh_tris.tris[to].xyz;
				vec3 e1 = bvh_tris.tris[to + 1].xyz;
				vec3 e2 = bvh_tris.tris[to + 2].xyz;
				vec3 pvec = cross(dir, e2);
				float det = dot(e1, pvec);
				if (abs(det) < 1e-8) {
					continue;
				}
				float inv_det = 1.0 / det;
				vec3 tvec = origin - v0;
				float u = dot(tvec, pvec) * inv_det;
				if (u < 0.0 || u > 1.0) {
					continue;
				}
				vec3 qvec = cross(tvec, e1);
				float v = dot(dir, qvec) * inv_det;
				if (v < 0.0 || (u + v) > 1.0) {
					continue;
				}
				float t = dot(e2, qvec) * inv_det;
				if (t > t_min && t < hit_dist) {
					hit_dist = t;
					hit_normal = n_and_flags.xyz;
					any_hit = true;
				}
			}
		} else {
			int left_idx = left_or_first;
			int right_idx = left_or_first + 1;
			vec4 ln0 = bvh_nodes.nodes[left_idx * 2];
			vec4 ln1 = bvh_nodes.nodes[left_idx * 2 + 1];
			vec4 rn0 = bvh_nodes.nodes[right_idx * 2];
			vec4 rn1 = bvh_nodes.nodes[right_idx * 2 + 1];
			int lc = floatBitsToInt(ln1.w);
			int rc = floatBitsToInt(rn1.w);
			bool mask_l = (lc > 0) || ((uint(-lc) & req_subtree_mask) != 0u);
			bool mask_r = (rc > 0) || ((uint(-rc) & req_subtree_mask) != 0u);
			float tmin_l = 0.0;
			float tmin_r = 0.0;
			bool hit_l = mask_l && intersect_aabb(origin, inv_dir, ln0.xyz, ln1.xyz, t_min, hit_dist, tmin_l);
			bool hit_r = mask_r && intersect_aabb(origin, inv_dir, rn0.xyz, rn1.xyz, t_min, hit_dist, tmin_r);
			if (hit_l && hit_r) {
				if (tmin_l <= tmin_r) {
					if (sp < 32) {
						stack[sp++] = right_idx;
					}
					node_idx = left_idx;
				} else {
					if (sp < 32) {
						stack[sp++] = left_idx;
					}
					node_idx = right_idx;
				}
				continue;
			}
			if (hit_l) {
				node_idx = left_idx;
				continue;
			}
			if (hit_r) {
				node_idx = right_idx;
				continue;
			}
		}

		if (sp <= 0) {
			break;
		}
		node_idx = stack[--sp];
		from_pop = true;
	}

	return any_hit;
}

float eval_hemisphere_ao(int cell_ao_root, int tx, int ty, vec3 world_pos, vec3 world_normal, out int hit_count) {
	hit_count = 0;
	if (cell_ao_root < 0) {
		return 1.0;
	}

	vec3 ray_origin = world_pos + world_normal * 0.03;
	vec3 r_vec = vec3(push.max_radius + 0.02);
	int ao_root = narrow_local_root(cell_ao_root, ray_origin - r_vec, ray_origin + r_vec, 6u);
	if (ao_root < 0) {
		return 1.0;
	}

	if (world_normal.y > 0.0) {
		float sin_tilt = sqrt(max(0.0, 1.0 - world_normal.y * world_normal.y));
		float min_ray_y = ray_origin.y - push.max_radius * sin_tilt;
		if (bvh_nodes.nodes[ao_root * 2 + 1].y < min_ray_y) {
			return 1.0;
		}
	}

	vec3 base_t;
	vec3 base_b;
	build_orthonormal_basis(world_normal, base_t, base_b);

	// 2x2 Bayer interleaved azimuth rotation (48 unique stratified directions per 2x2 quad, 12 rays/texel).
	int bx = tx & 1;
	int by = ty & 1;
	int bayer = (bx << 1) | (by ^ bx);
	float rot_angle = float(bayer) * 0.59999081;
	float cr = cos(rot_angle);
	float sr = sin(rot_angle);
	vec3 tangent = base_t * cr + base_b * sr;
	vec3 bitangent = -base_t * sr + base_b * cr;

	float inv_radius = 1.0 / max(push.max_radius, 0.1);
	float max_occ = (1.0 - push.min_ao) * 12.0;
	float occ_sum = 0.0;
	int far_roof_hits = 0;

	for (int r = 0; r < 12; ++r) {
		vec3 local_dir = HEMISPHERE_KERNEL[r];
		vec3 dir = normalize(tangent * local_dir.x + bitangent * local_dir.y + world_normal * local_dir.z);
		float hit_dist;
		vec3 hit_n;
		if (trace_closest_hit(ao_root, 6u, ray_origin, dir, 0.04, push.max_radius, 4u, 4u, hit_dist, hit_n)) {
			float falloff = max(0.0, 1.0 - hit_dist * inv_radius);
			occ_sum += falloff * falloff;
			hit_count++;
			if (local_dir.z > 0.70 && hit_dist > 2.25) {
				far_roof_hits++;
			}
			if (occ_sum >= max_occ && (r + 1 - hit_count) >= 2) {
				break;
			}
		}
	}

	float raw_ao = clamp(1.0 - occ_sum * (1.0 / 12.0), push.min_ao, 1.0);
	if (hit_count >= 11 && far_roof_hits >= 3) {
		raw_ao = mix(raw_ao, 0.85, 0.75);
	}
	return raw_ao;
}

bool probe_floor_at(int ao_root, float px, float pz, float cand_y) {
	float d;
	vec3 n;
	return trace_closest_hit(ao_root, 4u, vec3(px, cand_y + 0.16, pz), vec3(0.0, -1.0, 0.0), 0.0, 0.32, 6u, 4u, d, n) && abs(n.y) >= 0.62;
}

bool has_continuous_2d_floor(int ao_root, float wx, float wz, float cand_y) {
	if (ao_root < 0) {
		return false;
	}
	const float r1 = 0.32;
	const float r2 = 0.64;
	bool px1 = probe_floor_at(ao_root, wx + r1, wz, cand_y);
	bool nx1 = probe_floor_at(ao_root, wx - r1, wz, cand_y);
	bool span_x = (px1 && nx1)
		|| (px1 && probe_floor_at(ao_root, wx + r2, wz, cand_y))
		|| (nx1 && probe_floor_at(ao_root, wx - r2, wz, cand_y));
	if (!span_x) {
		return false;
	}
	bool pz1 = probe_floor_at(ao_root, wx, wz + r1, cand_y);
	bool nz1 = probe_floor_at(ao_root, wx, wz - r1, cand_y);
	return (pz1 && nz1)
		|| (pz1 && probe_floor_at(ao_root, wx, wz + r2, cand_y))
		|| (nz1 && probe_floor_at(ao_root, wx, wz - r2, cand_y));
}

void main() {
	int tx = int(gl_GlobalInvocationID.x) + push.col_offset;
	int local_y = int(gl_GlobalInvocationID.y);
	if (tx >= push.terrain_w || local_y >= push.halo_h) {
		return;
	}

	int ty = clamp(push.row_offset + local_y - 2, 0, push.terrain_h - 1);
	float u = push.terrain_w > 1 ? float(tx) / float(push.terrain_w - 1) : 0.0;
	float v = push.terrain_h > 1 ? float(ty) / float(push.terrain_h - 1) : 0.0;
	float local_x = push.crop_origin_x + u * push.crop_span_x;
	float local_z = push.crop_origin_z + v * push.crop_span_z;
	float world_x = -local_x;
	float world_z = local_z;

	int gx = clamp(int(u * 256.0), 0, 255);
	int gz = clamp(int(v * 256.0), 0, 255);
	ivec2 cell_roots = xz_grid.cells[gz * 256 + gx];
	int cell_ao_root = cell_roots.x;
	int cell_col_root = cell_roots.y;

	float bvh_min_y = bvh_nodes.nodes[0].y;
	float bvh_max_y = bvh_nodes.nodes[1].y;
	bool has_ghf = (push.ghf_w >= 2 && push.ghf_h >= 2);
	bool in_ghf = false;

	float ghf_y = bvh_min_y;
	vec3 ghf_normal = vec3(0.0, 1.0, 0.0);
	if (has_ghf) {
		float ghf_max_x = push.ghf_origin_x + float(push.ghf_w - 1) * push.ghf_spacing;
		float ghf_max_z = push.ghf_origin_z + float(push.ghf_h - 1) * push.ghf_spacing;
		in_ghf = (local_x >= push.ghf_origin_x - 0.5 && local_x <= ghf_max_x + 0.5 &&
		          local_z >= push.ghf_origin_z - 0.5 && local_z <= ghf_max_z + 0.5);
		sample_height_and_normal(local_x, local_z, ghf_y, ghf_normal);
	}

	float walk_y = ghf_y;
	float raw_walk_ao = 1.0;
	bool found_arch = false;
	bool has_sealed_floor = false;
	float sealed_floor_y = ghf_y;

	float cur_y = has_ghf ? (ghf_y - 0.60) : (bvh_min_y - 0.25);
	float max_scan_y = bvh_max_y + 0.50;
	vec3 up_dir = vec3(0.0, 1.0, 0.0);

	int prop_col_root = (cell_col_root >= 0 && cur_y <= max_scan_y)
		? narrow_local_root(cell_col_root, vec3(world_x - 0.01, cur_y, world_z - 0.01), vec3(world_x + 0.01, max_scan_y, world_z + 0.01), 4u)
		: -1;

	if (prop_col_root >= 0) {
		for (int step_idx = 0; step_idx < 8; ++step_idx) {
			if (cur_y > max_scan_y) {
				break;
			}
			float cand_dist;
			vec3 cand_n;
			if (!trace_closest_hit(prop_col_root, 4u, vec3(world_x, cur_y, world_z), up_dir, 0.0, max_scan_y - cur_y, 6u, 4u, cand_dist, cand_n)) {
				break;
			}
			float cand_y = cur_y + cand_dist;
			if (abs(cand_n.y) < 0.65) {
				cur_y = cand_y + 0.04;
				continue;
			}

			bool elevated_above_support = (has_ghf && in_ghf && cand_y > ghf_y + 0.45) ||
				(has_sealed_floor && cand_y > sealed_floor_y + 0.35);
			if (elevated_above_support && !has_continuous_2d_floor(cell_ao_root, world_x, world_z, cand_y)) {
				// Reject isolated crate lids, fence pillar caps, gravestone tops, and statue heads
				// so walk_y stays on the underlying terrain or architectural plaza support floor.
				cur_y = cand_y + 0.04;
				continue;
			}

			vec3 up_n = cand_n.y < 0.0 ? -cand_n : cand_n;
			int head_root = narrow_local_root(
				cell_ao_root,
				vec3(world_x - 0.01, cand_y + 0.03, world_z - 0.01),
				vec3(world_x + 0.01, cand_y + 1.83, world_z + 0.01),
				6u);
			bool any_head_hit = head_root >= 0 &&
				trace_any_hit(head_root, 6u, vec3(world_x, cand_y + 0.03, world_z), up_dir, 0.0, 1.80, 4u, 4u);
			if (!any_head_hit) {
				walk_y = cand_y;
				int arch_hits;
				raw_walk_ao = eval_hemisphere_ao(cell_ao_root, tx, ty, vec3(world_x, walk_y, world_z), up_n, arch_hits);
				found_arch = true;
				break;
			}

			float head_dist = 1.80;
			vec3 head_n = vec3(0.0, 1.0, 0.0);
			trace_closest_hit(head_root, 6u, vec3(world_x, cand_y + 0.03, world_z), up_dir, 0.0, 1.80, 4u, 4u, head_dist, head_n);
			if (head_dist < 0.22) {
				if (!has_sealed_floor) {
					has_sealed_floor = true;
					sealed_floor_y = cand_y;
				}
				cur_y = cand_y + 0.015 + head_dist;
				continue;
			}

			int cand_hits;
			float cand_ao = eval_hemisphere_ao(cell_ao_root, tx, ty, vec3(world_x, cand_y, world_z), up_n, cand_hits);
			if (cand_hits < 12) {
				walk_y = cand_y;
				raw_walk_ao = cand_ao;
				found_arch = true;
				break;
			}

			if (!has_sealed_floor) {
				has_sealed_floor = true;
				sealed_floor_y = cand_y;
			}
			cur_y = cand_y + 0.015 + head_dist;
		}
	}

	if (!found_arch && has_sealed_floor) {
		walk_y = sealed_floor_y;
		raw_walk_ao = push.min_ao;
		found_arch = true;
	}

	float raw_terrain_ao = 1.0;
	if (has_ghf && in_ghf) {
		if (found_arch && walk_y > ghf_y + 0.45 && prop_col_root >= 0 &&
		    trace_any_hit(prop_col_root, 4u, vec3(world_x, ghf_y + 0.05, world_z), up_dir, 0.0, min(walk_y - ghf_y + 0.15, 2.60), 6u, 4u)) {
			// Subterranean .ghf sealed beneath an architectural floor/building foundation: skip 12 hemisphere rays.
			raw_terrain_ao = push.min_ao;
		} else {
			int terrain_hits;
			raw_terrain_ao = eval_hemisphere_ao(cell_ao_root, tx, ty, vec3(world_x, ghf_y, world_z), ghf_normal, terrain_hits);
		}
	}

	if (!found_arch) {
		raw_walk_ao = raw_terrain_ao;
	} else if (!has_ghf) {
		ghf_y = walk_y;
		raw_terrain_ao = raw_walk_ao;
	}

	out_buf.samples[local_y * push.terrain_w + tx] = vec4(raw_terrain_ao, ghf_y, raw_walk_ao, walk_y);
}

""";

    // GLSL: Shepard 5x5 filter + normal head-height pack, writes RGBA8 strip directly (no Image.SetPixel).
    public const string GroundAoFilterShaderSource = """
#version 450
layout(local_size_x = 8, local_size_y = 8, local_size_z = 1) in;

layout(set = 0, binding = 0, std430) restrict readonly buffer MidAo {
	vec4 samples[];
} mid_buf;

layout(set = 0, binding = 1, std430) restrict writeonly buffer OutRgba8 {
	uint packed_rgba8[];
} out_buf;

layout(push_constant, std430) uniform Push {
	int terrain_w;
	int strip_h;
	int pad0;
	int pad1;
	float min_h;
	float inv_h_span;
	float pad2;
	float pad3;
} push;

float spatial_axis_weight(int d) {
	int ad = abs(d);
	return ad == 0 ? 1.0 : (ad == 1 ? 0.72 : 0.34);
}

void main() {
	int tx = int(gl_GlobalInvocationID.x);
	int out_y = int(gl_GlobalInvocationID.y);
	if (tx >= push.terrain_w || out_y >= push.strip_h) {
		return;
	}

	int mid_cy = out_y + 2;
	vec4 center = mid_buf.samples[mid_cy * push.terrain_w + tx];
	float center_terr_ao = center.x;
	float center_terr_h = center.y;
	float center_walk_ao = center.z;
	float center_walk_h = center.w;

	float sum_terr_ao = 0.0;
	float sum_terr_w = 0.0;
	float sum_walk_ao = 0.0;
	float sum_walk_w = 0.0;

	for (int dy = -2; dy <= 2; ++dy) {
		int ny = mid_cy + dy;
		int row_base = ny * push.terrain_w;
		float wy = spatial_axis_weight(dy);
		for (int dx = -2; dx <= 2; ++dx) {
			int nx = clamp(tx + dx, 0, push.terrain_w - 1);
			vec4 s = mid_buf.samples[row_base + nx];
			float spatial_w = wy * spatial_axis_weight(dx);

			float dt = s.y - center_terr_h;
			float dt2 = dt * dt * 2.5;
			float wt = spatial_w / (1.0 + dt2 + 0.5 * dt2 * dt2);
			sum_terr_ao += s.x * wt;
			sum_terr_w += wt;

			float dw = s.w - center_walk_h;
			float dw2 = dw * dw * 7.5;
			float ww = spatial_w / (1.0 + dw2 + 0.5 * dw2 * dw2);
			sum_walk_ao += s.z * ww;
			sum_walk_w += ww;
		}
	}

	float filt_terr = sum_terr_w > 1e-6 ? (sum_terr_ao / sum_terr_w) : center_terr_ao;
	float filt_walk = sum_walk_w > 1e-6 ? (sum_walk_ao / sum_walk_w) : center_walk_ao;
	float norm_h = clamp((center_walk_h - push.min_h) * push.inv_h_span, 0.0, 1.0);

	uint r_byte = uint(clamp(int(round(filt_terr * 255.0)), 0, 255));
	uint g_byte = uint(clamp(int(round(filt_walk * 255.0)), 0, 255));
	uint h16 = uint(clamp(int(round(norm_h * 65535.0)), 0, 65535));
	uint b_byte = h16 & 0xFFu;
	uint a_byte = (h16 >> 8) & 0xFFu;

	out_buf.packed_rgba8[out_y * push.terrain_w + tx] = r_byte | (g_byte << 8) | (b_byte << 16) | (a_byte << 24);
}

""";

    /// <summary>
    /// Bakes the octahedral shadow atlas for the given lights on the GPU. Bindings 0/1 hold
    /// the BVH, 2 the light specs and 3 the depth output; batch parameters ride a 32-byte
    /// push constant.
    /// </summary>
    /// <returns>True when the GPU path produced every batch; false triggers CPU fallback.</returns>
    public static bool TryBakeShadowAtlasGpu(
        BvhTree worldBvh,
        IReadOnlyList<BakeLightSpec> lights,
        int atlasResolution,
        int lightsPerMap,
        int tilesPerRow,
        int tileTotalSize,
        int innerSize,
        int sliceTexelCount,
        float texelAngle,
        ushort[] texels,
        Func<bool> isCancelled = null)
        => TryBakeShadowAtlasGpu(
            worldBvh, lights, atlasResolution, lightsPerMap, tilesPerRow,
            tileTotalSize, innerSize, sliceTexelCount, texelAngle, texels,
            isCancelled, liveGameplayPaced: false, gpuSession: null);

    /// <summary>
    /// Core shadow bake. Each light gets a 48-byte spec and a local BVH subtree root. One dispatch
    /// traces every texel of every active light's tile, and the readback is copied into texels at
    /// that light's tile in its layer. With a gpuSession the session's device and BVH buffers are
    /// borrowed; without one, a device is created, the BVH uploaded and everything freed at the
    /// end. Any setup failure, cancellation, device loss or short readback returns false.
    /// </summary>
    internal static bool TryBakeShadowAtlasGpu(
        BvhTree worldBvh,
        IReadOnlyList<BakeLightSpec> lights,
        int atlasResolution,
        int lightsPerMap,
        int tilesPerRow,
        int tileTotalSize,
        int innerSize,
        int sliceTexelCount,
        float texelAngle,
        ushort[] texels,
        Func<bool> isCancelled,
        bool liveGameplayPaced,
        GpuBakeSession gpuSession)
    {
        // An empty light list or BVH returns false just like an unusable device, so the return
        // value alone does not tell these cases apart.
        if (lights.Count == 0
            || worldBvh.TriangleCount == 0
            || Engine_AppRoot.IsTestHost
            || Engine_RdHealth.IsDeviceLost)
        {
            return false;
        }

        lock (SyncRoot)
        {
            // Cancellation and device loss are checked again after SyncRoot is acquired, because
            // another bake may have held the lock for some time.
            if ((isCancelled is not null && isCancelled.Invoke()) || Engine_RdHealth.IsDeviceLost)
            {
                return false;
            }
            // Batch size is capped so one batch's depth output stays within 32 MB.
            long tileTexelTotal = (long)tileTotalSize * tileTotalSize;
            // The batch size is the smallest of ShadowBatchLights(64), the number of tiles whose
            // 4-byte texels fit in 32 MiB, and the light count, with a minimum of 1. Example: a
            // 130-texel tile is 16900 texels, or 67600 bytes, so the memory cap allows 496 lights.
            int batchLights = (int)Math.Clamp(
                Math.Min(AndroidBakedShadows.ShadowBatchLights(64L),
                    (32L * 1024 * 1024) / Math.Max(1L, tileTexelTotal * 4)),
                1L, lights.Count);
            // Live-gameplay pacing dispatches small batches; the load cover bakes the whole mip in wide ones.
            int dispatchFloor = Math.Clamp(liveGameplayPaced && !Engine_ServerSyncs.LoadCoverActive ? Math.Min(4, batchLights) : batchLights, 1, batchLights);

            // Each spec is three vec4 read as lights[i*3..i*3+2]: origin and max range, spot
            // forward and cosine limit, then the subtree root as int bits in the x component. The
            // buffer is sized for batchLights because dispatchFloor never exceeds it, either at
            // the start or after ComputeNextSliceUnits.
            var lightSpecBuf = new byte[batchLights * 48];
            // Maps each packed spec slot back to its index in lights. Lights without a subtree
            // root are dropped, so later slots shift down.
            var activeLightIndices = new int[batchLights];
            // This counts output texels, not bytes. The output buffer is four times larger because
            // every texel is written as a uint.
            int outByteCount = (int)(batchLights * tileTexelTotal);
            float innerInv = 1f / innerSize;
            // Matches the shader's push block of eight 4-byte fields.
            byte[] pushBytes = new byte[32];

            // 8x8 workgroups cover the full tile including its border ring. Example: a 130-texel
            // tile needs 17 groups per axis, and the shader returns early for the overhanging
            // invocations.
            int wgX = (tileTotalSize + 7) / 8;
            int wgY = (tileTotalSize + 7) / 8;

            // A private device needs its own BVH upload and is freed at the end. A session's
            // device and BVH buffers are borrowed, and only resources this call creates are freed.
            bool ownDevice = gpuSession is null;
            RenderingDevice rd = gpuSession?.Device;
            Rid shader = default;
            Rid pipeline = default;
            // For a private device these stay default until UploadBvh fills them below.
            Rid nodeBuf = gpuSession?.NodeBuffer ?? default;
            Rid triBuf = gpuSession?.TriangleBuffer ?? default;
            Rid specBuf = default;
            Rid outBuf = default;
            Rid uniformSet = default;
            bool dispatchPending = false; // queued gpu work that must retire before cleanup
            try
            {
                if (ownDevice)
                {
                    rd = RenderingServer.CreateLocalRenderingDevice();
                }
                if (rd is null)
                {
                    Interlocked.Increment(ref _cpuFallbackCount);
                    return false;
                }

                // Per invocation (tx, ty, light), the shader first skips anything outside the
                // tile, rows or batch. Border texels mirror their octahedral UV and sample the
                // matching inner texel, so tile edges agree. The UV becomes a direction, and
                // texels outside a spot cone get the no-hit value. Otherwise the shader traces the
                // nearest triangle with flag bit 1 from 0.20 up to the light's range. A hit stores
                // the distance as a half float, plus a bias that grows with distance, texel angle
                // and surface slope.
                shader = CreateComputeShaderCached(rd, ShadowAtlasShaderSource, "gpu_shadow_atlas_baker",
                    ref _cachedShadowSpirv, out string shadowCompileError);
                if (!shader.IsValid)
                {
                    if (!string.IsNullOrEmpty(shadowCompileError) && !Engine_AppRoot.IsTestHost)
                    {
                        GD.PushWarning("[gpu-bake] shadow atlas compute shader compile error: " + shadowCompileError);
                    }
                    Interlocked.Increment(ref _cpuFallbackCount);
                    return false;
                }
                pipeline = Engine_RdCalls.ComputePipeline(rd, shader);
                if (!pipeline.IsValid)
                {
                    Interlocked.Increment(ref _cpuFallbackCount);
                    return false;
                }

                // The session path already holds the world BVH on the GPU, so only a private
                // device uploads it here.
                if (ownDevice)
                {
                    UploadBvh(rd, worldBvh, out nodeBuf, out triBuf);
                }
                // The spec buffer is created from the still-zeroed array and refreshed with
                // BufferUpdate before each dispatch.
                specBuf = rd.StorageBufferCreate((uint)lightSpecBuf.Length, lightSpecBuf, 0, 0);
                // Output is allocated once for the largest batch and reused. Each dispatch writes
                // only the first activeBatchCount tiles.
                outBuf = rd.StorageBufferCreate((uint)(outByteCount * 4), default, 0, 0);

                // Binding numbers must match the shader's set 0 layout: 0 nodes, 1 triangles, 2
                // light specs, 3 depth output.
                uniformSet = Engine_RdCalls.UniformSet(rd,
                [
                    CreateStorageUniform(nodeBuf, 0),
                    CreateStorageUniform(triBuf, 1),
                    CreateStorageUniform(specBuf, 2),
                    CreateStorageUniform(outBuf, 3),
                ], shader, 0);
                if (!uniformSet.IsValid)
                {
                    Interlocked.Increment(ref _cpuFallbackCount);
                    return false;
                }

                // lightStart advances by batchCount, the number of lights examined rather than the
                // number dispatched, so lights that found no root are not retried.
                for (int lightStart = 0; lightStart < lights.Count;)
                {
                    // Checked before every batch, so cancellation takes effect between dispatches.
                    // Tiles already copied stay in texels.
                    if ((isCancelled is not null && isCancelled.Invoke()) || Engine_RdHealth.IsDeviceLost)
                    {
                        return false;
                    }
                    // dispatchFloor is the adaptive batch size and is recomputed after each
                    // dispatch.
                    int batchCount = Math.Min(dispatchFloor, lights.Count - lightStart);
                    // Two views over the same bytes, both indexed in 4-byte slots with 12 per
                    // light: floats for positions, range and direction, ints for the root index
                    // and padding.
                    var batchSpecsSpan = MemoryMarshal.Cast<byte, float>(lightSpecBuf.AsSpan());
                    var activeLightSpecsSpan = MemoryMarshal.Cast<byte, int>(lightSpecBuf.AsSpan());
                    int activeBatchCount = 0;
                    for (int batchIndex = 0; batchIndex < batchCount; batchIndex++)
                    {
                        int lightIndex = lightStart + batchIndex;
                        BakeLightSpec spec = lights[lightIndex];
                        // The light's bounds select a BVH subtree with mask 1, and the shader
                        // starts traversal there instead of at the root. A negative root drops the
                        // light from the batch, and its atlas tile is not written by this call.
                        ComputeBakeLightBounds(in spec, out Vector3 bakeLightMin, out Vector3 bakeLightMax);
                        // From this root the shader walks a 32-entry stack, visits the nearer
                        // child first, and skips popped nodes that begin beyond the closest hit
                        // found so far.
                        int shadowRoot = worldBvh.FindLocalSubtreeRoot(bakeLightMin, bakeLightMax, 1u);
                        if (shadowRoot >= 0)
                        {
                            int sOff = activeBatchCount * 12;
                            batchSpecsSpan[sOff + 0] = spec.WorldOrigin.X;
                            batchSpecsSpan[sOff + 1] = spec.WorldOrigin.Y;
                            batchSpecsSpan[sOff + 2] = spec.WorldOrigin.Z;
                            batchSpecsSpan[sOff + 3] = spec.MaxRange;
                            batchSpecsSpan[sOff + 4] = spec.SpotForward.X;
                            batchSpecsSpan[sOff + 5] = spec.SpotForward.Y;
                            batchSpecsSpan[sOff + 6] = spec.SpotForward.Z;
                            // -2 turns off the cone test. The shader culls only when spot_cos >
                            // -1.5, and a cosine limit cannot be below -1.
                            batchSpecsSpan[sOff + 7] = spec.IsSpot ? spec.SpotCosLimit : -2f;
                            // Written through the int view, so the shader's floatBitsToInt
                            // recovers the exact node index.
                            activeLightSpecsSpan[sOff + 8] = shadowRoot;
                            activeLightSpecsSpan[sOff + 9] = 0;
                            activeLightSpecsSpan[sOff + 10] = 0;
                            activeLightSpecsSpan[sOff + 11] = 0;
                            activeLightIndices[activeBatchCount] = lightIndex;
                            activeBatchCount++;
                        }
                    }

                    // A batch in which no light found a root skips the GPU entirely and leaves
                    // dispatchFloor unchanged.
                    if (activeBatchCount == 0)
                    {
                        lightStart += batchCount;
                        continue;
                    }

                    var pushSpan = pushBytes.AsSpan();
                    // Push fields in shader order: inner_size, batch_count, row_offset, row_count,
                    // inv_inner, texel_angle, pad0, pad1. row_offset is 0 and row_count is the
                    // tile size, so each dispatch covers whole tiles. The shader reads pad0 as the
                    // tile's total width, so offset 24 also carries tileTotalSize.
                    BinaryPrimitives.WriteInt32LittleEndian(pushSpan[0..], innerSize);
                    BinaryPrimitives.WriteInt32LittleEndian(pushSpan[4..], activeBatchCount);
                    BinaryPrimitives.WriteInt32LittleEndian(pushSpan[8..], 0);
                    BinaryPrimitives.WriteInt32LittleEndian(pushSpan[12..], tileTotalSize);
                    BinaryPrimitives.WriteSingleLittleEndian(pushSpan[16..], innerInv);
                    BinaryPrimitives.WriteSingleLittleEndian(pushSpan[20..], texelAngle);
                    BinaryPrimitives.WriteInt32LittleEndian(pushSpan[24..], tileTotalSize);
                    BinaryPrimitives.WriteInt32LittleEndian(pushSpan[28..], 0);

                    // Only the active specs are uploaded. Slots past activeBatchCount keep older
                    // bytes, but batch_count bounds the shader's z index, so they are never read.
                    uint uploadBytes = (uint)(activeBatchCount * 48);
                    // The timer spans upload, dispatch, Sync and readback, so pacing reacts to the
                    // whole round trip.
                    var dispatchTimer = Stopwatch.StartNew();
                    rd.BufferUpdate(specBuf, 0, uploadBytes,
                        lightSpecBuf.AsSpan(0, activeBatchCount * 48).ToArray());

                    // Each batch records a fresh compute list: pipeline, uniform set, push
                    // constants, then one dispatch.
                    long computeList = rd.ComputeListBegin();
                    rd.ComputeListBindComputePipeline(computeList, pipeline);
                    rd.ComputeListBindUniformSet(computeList, uniformSet, 0);
                    rd.ComputeListSetPushConstant(computeList, pushBytes, (uint)pushBytes.Length);
                    // One layer of workgroups per active light along z. gl_GlobalInvocationID.z
                    // picks both the spec and the output tile.
                    rd.ComputeListDispatch(computeList, (uint)wgX, (uint)wgY, (uint)activeBatchCount);
                    rd.ComputeListEnd();
                    rd.Submit();
                    // Set right after Submit, so if Sync throws, the finally block still waits for
                    // the queued work before freeing anything.
                    dispatchPending = true;
                    rd.Sync(); // required before reading compute_list output on this backend
                    dispatchPending = false;

                    // Readback covers exactly the active tiles, stored one after another in
                    // row-major order, just as the shader indexes them.
                    uint readBytes = (uint)(activeBatchCount * tileTexelTotal * 4);
                    byte[] batchBytes = rd.BufferGetData(outBuf, 0, readBytes);
                    double gpuDispatchMs = dispatchTimer.Elapsed.TotalMilliseconds;
                    // A missing or short readback returns false without incrementing the fallback
                    // counter.
                    if (batchBytes is null || batchBytes.Length < readBytes)
                    {
                        return false;
                    }

                    int tileTexelTotalInt = tileTotalSize * tileTotalSize;
                    
                    // Parallelize write flush to pixel array to prevent serial CPU stalls on 16-core systems
                    Parallel.For(0, activeBatchCount, batchIndex =>
                    {
                        // Every active slot holds a distinct light index and so a distinct tile,
                        // which means the parallel iterations write disjoint texel ranges.
                        int lightIndex = activeLightIndices[batchIndex];
                        // Example with lightsPerMap 16 and tilesPerRow 4: light 21 is in layer 1,
                        // slot 5, column 1, row 1. Its tile starts one tile width right and one
                        // tile height down within that layer.
                        int mipLayer = lightIndex / lightsPerMap;
                        int slot = lightIndex % lightsPerMap;
                        int tileColumn = slot % tilesPerRow;
                        int tileRow = slot / tilesPerRow;
                        int tileBaseX = tileColumn * tileTotalSize;
                        int tileBaseY = tileRow * tileTotalSize;

                        // Layers are stacked in the flat array, each sliceTexelCount texels long,
                        // and rows inside a layer are atlasResolution texels apart.
                        int mipBase = mipLayer * sliceTexelCount;
                        var batchDepths = MemoryMarshal.Cast<byte, uint>(
                            batchBytes.AsSpan(batchIndex * tileTexelTotalInt * 4,
                                tileTexelTotalInt * 4));
                        for (int ty = 0; ty < tileTotalSize; ty++)
                        {
                            // Row start = layer base + (tile top + ty) * atlasResolution + tile
                            // left.
                            int globalAtlasRowStart = mipBase + ((tileBaseY + ty) * atlasResolution) + tileBaseX;
                            int localBatchRowIdx = ty * tileTotalSize;
                            for (int tx = 0; tx < tileTotalSize; tx++)
                            {
                                uint depthBits = batchDepths[localBatchRowIdx + tx];
                                // The low 16 bits hold the half-float depth bits; the shader has
                                // already masked to 0xFFFF.
                                texels[globalAtlasRowStart + tx] = (ushort)(depthBits & 0xFFFFu);
                            }
                        }
                    });

                    lightStart += batchCount;

                    // Size the next dispatch from this one's wall time so it stays near the
                    // target slice; under live gameplay, yield drawn frames between batches.
                    bool pacedGameplay = liveGameplayPaced && !Engine_ServerSyncs.LoadCoverActive;
                    // LoadCoverActive is read again after every batch, so pacing switches as soon
                    // as the load cover appears or goes away.
                    double targetMs = pacedGameplay
                        ? LiveGameplayTargetSliceMs
                        : LoadCoverTargetSliceMs;
                    // Outside live pacing the batch does not shrink below 8 lights, or below
                    // batchLights if that is smaller, which keeps load-cover dispatches wide.
                    int minUnits = pacedGameplay ? 1 : Math.Clamp(8, 1, batchLights);
                    // The next size is derived from batchCount and this round's elapsed time, and
                    // is capped at batchLights so the spec and output buffers always fit.
                    dispatchFloor = ComputeNextSliceUnits(
                        batchCount, gpuDispatchMs, targetMs, minUnits, batchLights);
                    // No frames are yielded after the last batch, and none at all outside live
                    // pacing.
                    if (pacedGameplay && lightStart < lights.Count)
                    {
                        Engine_ServerSyncs.WaitForNextDrawnFrame(
                            ComputeYieldFrames(gpuDispatchMs, LiveGameplayTargetSliceMs), 50, isCancelled);
                    }
                }

                // Reached only after every batch has been processed without cancellation or
                // failure.
                Interlocked.Increment(ref _gpuShadowBakeCount);
                return true;
            }
            catch (Exception ex)
            {
                // Any exception, including one from the tile copy, counts as a fallback and
                // returns false. texels may already hold tiles from earlier batches.
                Interlocked.Increment(ref _cpuFallbackCount);
                if (!Engine_AppRoot.IsTestHost)
                {
                    GD.PushWarning($"[gpu-bake] shadow atlas GPU bake fell back to CPU: {ex.Message}");
                }

                return false;
            }
            finally
            {
                // Cleanup first waits for pending GPU work. It then frees the uniform set before
                // the buffers it references and the pipeline before the shader. The BVH buffers
                // and the device are freed only when this call created the device, and
                // session-owned resources are left alone.
                if (rd is not null)
                {
                    if (dispatchPending)
                    {
                        try { rd.Sync(); } catch { }
                    }
                    FreeIfValid(rd, uniformSet);
                    FreeIfValid(rd, specBuf);
                    FreeIfValid(rd, outBuf);
                    FreeIfValid(rd, pipeline);
                    FreeIfValid(rd, shader);
                    if (ownDevice)
                    {
                        FreeIfValid(rd, triBuf);
                        FreeIfValid(rd, nodeBuf);
                        try { rd.Free(); } catch { }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Minimum and maximum finite .ghf height inside the crop rectangle; 0..1 when the
    /// height field is unusable or holds no finite sample there.
    /// </summary>
    public static void ComputeTerrainHeightBounds(in GhfHeights ghf,
        float cropOriginX, float cropOriginZ, float cropSpanX, float cropSpanZ,
        out float minH, out float maxH)
    {
        // Starts inverted, so the first finite sample sets both ends. If none is found the bounds
        // stay inverted, and the check at the end resets them to 0..1.
        minH = float.MaxValue;
        maxH = float.MinValue;
        if (ghf.Width < 2 || ghf.Height < 2 || ghf.Spacing <= 0f ||
            ghf.Values.Length < ghf.Width * ghf.Height)
        {
            minH = 0f;
            maxH = 1f;
            return;
        }

        float invSpacing = 1f / ghf.Spacing;
        // Grid index range of the crop: floor of the start and ceiling of the end, clamped into
        // the grid, so partly covered edge cells are included. Example: origin 0, spacing 2 and a
        // crop from x 3 to 11 scan columns 1 through 6.
        int x0 = Math.Clamp((int)MathF.Floor((cropOriginX - ghf.OriginX) * invSpacing), 0, ghf.Width - 1);
        int x1 = Math.Clamp((int)MathF.Ceiling((cropOriginX + cropSpanX - ghf.OriginX) * invSpacing), 0, ghf.Width - 1);
        int z0 = Math.Clamp((int)MathF.Floor((cropOriginZ - ghf.OriginZ) * invSpacing), 0, ghf.Height - 1);
        int z1 = Math.Clamp((int)MathF.Ceiling((cropOriginZ + cropSpanZ - ghf.OriginZ) * invSpacing), 0, ghf.Height - 1);
        float[] ghfData = ghf.Values;
        int ghfWidth = ghf.Width;
        for (int z = z0; z <= z1; z++)
        {
            int row = z * ghfWidth;
            for (int x = x0; x <= x1; x++)
            {
                float h = ghfData[row + x];
                // NaN and infinite heights are skipped rather than stretching the range.
                if (float.IsFinite(h))
                {
                    if (h < minH) minH = h;
                    if (h > maxH) maxH = h;
                }
            }
        }

        if (minH > maxH)
        {
            minH = 0f;
            maxH = 1f;
        }
    }

    public static bool TryBakeGroundAoGpu(
        BvhTree worldBvh,
        GhfHeights primaryTerrain,
        int terrainW,
        int terrainH,
        float cropOriginX,
        float cropOriginZ,
        float cropSpanX,
        float cropSpanZ,
        float maxRadius,
        float minAo,
        out byte[] terrainAoBytes,
        out float terrainMinH,
        out float terrainMaxH,
        Func<bool> isCancelled = null)
        => TryBakeGroundAoGpu(
            worldBvh, primaryTerrain, terrainW, terrainH, cropOriginX, cropOriginZ,
            cropSpanX, cropSpanZ, maxRadius, minAo, out terrainAoBytes,
            out terrainMinH, out terrainMaxH, isCancelled, liveGameplayPaced: false, gpuSession: null);

    /// <summary>
    /// Core ground AO bake. It builds colBvh for the crop, derives a height range, uploads the
    /// heights and an XZ grid of subtree roots, then walks the terrain in row strips. For each
    /// strip, the AO pass fills a mid buffer with the strip plus two halo rows on each side, and
    /// the filter pass packs the filtered strip as RGBA8. Strips are copied into the result top to
    /// bottom. The out values are set first, so every false return leaves them defined.
    /// </summary>
    internal static bool TryBakeGroundAoGpu(
        BvhTree worldBvh,
        GhfHeights primaryTerrain,
        int terrainW,
        int terrainH,
        float cropOriginX,
        float cropOriginZ,
        float cropSpanX,
        float cropSpanZ,
        float maxRadius,
        float minAo,
        out byte[] terrainAoBytes,
        out float terrainMinH,
        out float terrainMaxH,
        Func<bool> isCancelled,
        bool liveGameplayPaced,
        GpuBakeSession gpuSession)
    {
        terrainAoBytes = [];
        terrainMinH = 0f;
        terrainMaxH = 1f;

        // Unlike the shadow bake, a terrain with zero width or height is rejected up front.
        if (terrainW <= 0 || terrainH <= 0 || worldBvh.TriangleCount == 0
            || Engine_AppRoot.IsTestHost || Engine_RdHealth.IsDeviceLost)
        {
            return false;
        }

        lock (SyncRoot)
        {
            if ((isCancelled is not null && isCancelled.Invoke()) || Engine_RdHealth.IsDeviceLost)
            {
                return false;
            }
            // colBvh comes from the crop rectangle with a margin of maxRadius + 0.35. Every later
            // step (height bounds, XZ grid and upload) uses it rather than worldBvh.
            BvhTree colBvh = worldBvh.BuildCroppedAoBvh(
                cropOriginX, cropOriginZ, cropSpanX, cropSpanZ, maxRadius + 0.35f);

            // The height field is used only with at least 2x2 samples, positive spacing and enough
            // values. Otherwise the shader receives ghf_w = ghf_h = 0 and scans geometry alone.
            bool hasGhf = primaryTerrain is { Width: >= 2, Height: >= 2, Spacing: > 0f }
                && primaryTerrain.Values.Length >= primaryTerrain.Width * primaryTerrain.Height;
            GhfHeights ghfH = hasGhf ? primaryTerrain : new GhfHeights();
            if (hasGhf)
            {
                // With heights present, the range covers both the terrain inside the crop and the
                // Y extent of colBvh's root, so walk heights on elevated floors also map into
                // 0..1.
                ComputeTerrainHeightBounds(in ghfH, cropOriginX, cropOriginZ, cropSpanX, cropSpanZ, out terrainMinH, out terrainMaxH);
                if (float.IsFinite(colBvh.RootMin.Y))
                {
                    terrainMinH = MathF.Min(terrainMinH, colBvh.RootMin.Y);
                }
                if (float.IsFinite(colBvh.RootMax.Y))
                {
                    terrainMaxH = MathF.Max(terrainMaxH, colBvh.RootMax.Y);
                }
            }
            else
            {
                // Without heights, the root's Y extent is used, with 0 or 1 for a non-finite end
                // and a span forced to at least 1.
                terrainMinH = float.IsFinite(colBvh.RootMin.Y) ? colBvh.RootMin.Y : 0f;
                terrainMaxH = float.IsFinite(colBvh.RootMax.Y) ? colBvh.RootMax.Y : 1f;
                if (terrainMaxH <= terrainMinH)
                {
                    terrainMaxH = terrainMinH + 1f;
                }
            }
            // invH scales walk heights into 0..1 for the filter's 16-bit pack. A span under 0.0001
            // gives 0, so every texel packs height 0 instead of dividing by nearly zero.
            float invH = terrainMaxH - terrainMinH > 0.0001f ? 1f / (terrainMaxH - terrainMinH) : 0f;

            byte[] ghfBytes;
            if (hasGhf)
            {
                // Raw float bytes of the height grid in row-major order, matching the shader's
                // values[z * ghf_w + x].
                ghfBytes = new byte[ghfH.Values.Length * 4];
                Buffer.BlockCopy(ghfH.Values, 0, ghfBytes, 0, ghfBytes.Length);
            }
            else
            {
                // Without heights, a 4-byte buffer still backs binding 2. With ghf_w 0 the shader
                // never reads it.
                ghfBytes = new byte[4];
            }

            // One ivec2 per cell of a 256x256 grid over the crop, copied at four bytes per array
            // element. The shader picks a cell from the texel's normalized u, v. x is the root it
            // uses for AO and headroom checks, and y is the root for the upward floor scan.
            var xzCells = colBvh.BuildXzSubtreeGrid(
                cropOriginX, cropOriginZ, cropSpanX, cropSpanZ, maxRadius, XzGridResolution);
            var xzGridBytes = new byte[xzCells.Length * 4];
            Buffer.BlockCopy(xzCells, 0, xzGridBytes, 0, xzGridBytes.Length);

            // The strip ceiling passed to AoStripRows is 256 rows for terrains at least 7168
            // texels wide and 512 otherwise. The result is then clamped to 1..terrainH.
            int stripRows = terrainW >= 7168 ? XzGridResolution : 512;
            int batchRows = Math.Clamp(
                AndroidBakedShadows.AoStripRows(terrainW, stripRows), 1, terrainH);
            // AO rebakes that start while gameplay is live shrink their per-dispatch
            // window to a few rows; the startup bake takes the wide window.
            bool pacedGameplay = liveGameplayPaced && !Engine_ServerSyncs.LoadCoverActive;
            // Paced rebakes start at a quarter of batchRows with an 8-row floor. Load-cover bakes
            // start at the full batchRows with a 64-row floor, and both are capped at batchRows.
            int minBatchRows = pacedGameplay ? Math.Clamp(8, 1, batchRows) : Math.Clamp(64, 1, batchRows);
            int currentBatchRows = pacedGameplay
                ? Math.Clamp(batchRows / 4, minBatchRows, batchRows)
                : batchRows;
            // GPU buffers are sized for batchRows, the most rows any strip can have. The mid
            // buffer holds a vec4 (16 bytes) per texel for the strip plus 4 halo rows, and the
            // output holds 4 bytes per texel. Example: terrainW 1024 and batchRows 512 give 1024 x
            // 516 x 16 = 8,454,144 mid bytes and 2,097,152 output bytes.
            int fullHaloH = batchRows + 4;
            int midAoBytes = terrainW * fullHaloH * 16;
            int stripOutBytes = terrainW * batchRows * 4;

            // Without a height field the shader gets zero sizes and spacing 1. has_ghf in the
            // shader is false for sizes under 2.
            int ghfW = hasGhf ? ghfH.Width : 0;
            int ghfHeight = hasGhf ? ghfH.Height : 0;
            float ghfOx = hasGhf ? ghfH.OriginX : 0f;
            float ghfOz = hasGhf ? ghfH.OriginZ : 0f;
            float ghfSp = hasGhf ? ghfH.Spacing : 1f;

            bool ownDevice = gpuSession is null;
            // True when this call uploads its own BVH: always for a private device, and for a
            // session whenever colBvh is a different object from worldBvh. Buffers uploaded here
            // are freed in finally, while session buffers are bound directly and kept.
            bool sharedArrays = ownDevice || !ReferenceEquals(colBvh, worldBvh);
            RenderingDevice rd = gpuSession?.Device;
            Rid aoShader = default, filterShader = default;
            Rid aoPipeline = default, filterPipeline = default;
            Rid nodeBuf = sharedArrays ? default : gpuSession.NodeBuffer;
            Rid triBuf = sharedArrays ? default : gpuSession.TriangleBuffer;
            Rid ghfBuf = default, xzGridBuf = default;
            Rid midAoBuf = default, stripRawBuf = default;
            Rid aoUniformSet = default, filterUniformSet = default;
            bool dispatchPending = false;

            try
            {
                if (ownDevice)
                {
                    rd = RenderingServer.CreateLocalRenderingDevice();
                }
                if (rd is null)
                {
                    Interlocked.Increment(ref _cpuFallbackCount);
                    return false;
                }

                // Per texel of the strip plus halo, the AO shader maps the texel to crop
                // coordinates (world x is the negated local x), finds its XZ cell and samples the
                // heights. It scans upward from 0.6 below the terrain, over at most 8 hits. Steep
                // hits are skipped, and so are elevated tops without floor probes on both axes. It
                // accepts the first surface with 1.80 of clear headroom, or one whose hemisphere
                // has any unblocked ray; tight spots become a sealed floor. It then writes terrain
                // AO, terrain height, walk AO and walk height.
                aoShader = CreateComputeShaderCached(rd, GroundAoShaderSource, "gpu_ground_ao_baker",
                    ref _cachedGroundAoSpirv, out string aoCompileError);
                // For each output texel, the filter reads the mid buffer two rows down, past the
                // top halo. It averages a 5x5 window with axis weights 1, 0.72 and 0.34, damping
                // neighbours by height difference (scale 2.5 for terrain height, 7.5 for walk
                // height). It packs R = terrain AO, G = walk AO, and B/A = the low and high bytes
                // of walk height scaled to 0..65535. Columns clamp at the terrain edge, while rows
                // rely on the halo.
                filterShader = CreateComputeShaderCached(rd, GroundAoFilterShaderSource, "gpu_ground_ao_filter",
                    ref _cachedGroundAoFilterSpirv, out string filterCompileError);
                if (!aoShader.IsValid || !filterShader.IsValid)
                {
                    // Reports whichever compile error exists, preferring the AO kernel's.
                    string shaderCompileError = aoCompileError ?? filterCompileError;
                    if (!string.IsNullOrEmpty(shaderCompileError) && !Engine_AppRoot.IsTestHost)
                    {
                        GD.PushWarning("[gpu-bake] ground AO compute shader compile error: " + shaderCompileError);
                    }
                    Interlocked.Increment(ref _cpuFallbackCount);
                    return false;
                }
                aoPipeline = Engine_RdCalls.ComputePipeline(rd, aoShader);
                filterPipeline = Engine_RdCalls.ComputePipeline(rd, filterShader);
                if (!aoPipeline.IsValid || !filterPipeline.IsValid)
                {
                    Interlocked.Increment(ref _cpuFallbackCount);
                    return false;
                }

                if (sharedArrays)
                {
                    // Uploads colBvh rather than worldBvh, so the traces see only the geometry
                    // kept for the crop.
                    UploadBvh(rd, colBvh, out nodeBuf, out triBuf);
                }
                // Heights and the XZ grid are uploaded once and stay constant for all strips,
                // while the mid and strip buffers are rewritten for every strip.
                ghfBuf = rd.StorageBufferCreate((uint)ghfBytes.Length, ghfBytes, 0, 0);
                xzGridBuf = rd.StorageBufferCreate((uint)xzGridBytes.Length, xzGridBytes, 0, 0);
                midAoBuf = rd.StorageBufferCreate((uint)midAoBytes, null, 0, 0);
                stripRawBuf = rd.StorageBufferCreate((uint)stripOutBytes, null, 0, 0);

                // Bindings must match the AO shader: 0 nodes, 1 triangles, 2 heights, 3 mid
                // output, 4 XZ grid. The filter set binds the same mid buffer as its input, which
                // is how the two passes share data.
                aoUniformSet = Engine_RdCalls.UniformSet(rd,
                [
                    CreateStorageUniform(nodeBuf, 0),
                    CreateStorageUniform(triBuf, 1),
                    CreateStorageUniform(ghfBuf, 2),
                    CreateStorageUniform(midAoBuf, 3),
                    CreateStorageUniform(xzGridBuf, 4),
                ], aoShader, 0);
                filterUniformSet = Engine_RdCalls.UniformSet(rd,
                [
                    CreateStorageUniform(midAoBuf, 0),
                    CreateStorageUniform(stripRawBuf, 1),
                ], filterShader, 0);
                if (!aoUniformSet.IsValid || !filterUniformSet.IsValid)
                {
                    Interlocked.Increment(ref _cpuFallbackCount);
                    return false;
                }

                // Final image with 4 bytes per texel in terrain row order. Each strip lands at
                // byte offset strip * terrainW * 4.
                var terrainAoRgba = new byte[terrainW * terrainH * 4];
                // The 64-byte AO push and the 32-byte filter push are reused and overwritten for
                // every strip.
                var pushBytes = new byte[64];
                var filterPush = new byte[32];
                int filterWgX = (terrainW + 7) / 8;
                // AoTraceColumns decides the column width per AO dispatch, and anything narrower
                // than the terrain goes through TraceAoInPieces below.
                int aoColChunk = AndroidBakedShadows.AoTraceColumns(terrainW, batchRows + 4);
                // The filter normalizes against the whole bake's minimum, so all strips share one
                // height scale.
                float stripMinH = terrainMinH;

                // strip is the first terrain row of the current slice. It advances by the rows
                // just produced until every row is done.
                for (int strip = 0; strip < terrainH;)
                {
                    if ((isCancelled is not null && isCancelled.Invoke()) || Engine_RdHealth.IsDeviceLost)
                    {
                        return false;
                    }
                    // The last strip may be shorter than currentBatchRows.
                    int thisStrip = Math.Min(currentBatchRows, terrainH - strip);
                    // The AO pass runs two extra rows above and below, clamped to the terrain
                    // inside the shader, so the filter's 5x5 window has data at strip borders.
                    // Example: a 64-row strip traces 68 rows in 9 workgroups of 8.
                    int thisHalo = thisStrip + 4;
                    // AO groups cover the halo height, and filter groups cover only the strip
                    // rows.
                    int aoWgY = (thisHalo + 7) / 8;
                    int filterWgY = (thisStrip + 7) / 8;

                    var pushSpan = pushBytes.AsSpan();
                    // Push fields in shader order: terrain_w, terrain_h, row_offset (the strip
                    // start), halo_h, ghf_w, ghf_h, ghf origin x and z, ghf_spacing, crop origin x
                    // and z, crop span x and z, max_radius, min_ao, col_offset. The shader adds
                    // col_offset to the x invocation index, and it is 0 here.
                    BinaryPrimitives.WriteInt32LittleEndian(pushSpan[0..], terrainW);
                    BinaryPrimitives.WriteInt32LittleEndian(pushSpan[4..], terrainH);
                    BinaryPrimitives.WriteInt32LittleEndian(pushSpan[8..], strip);
                    BinaryPrimitives.WriteInt32LittleEndian(pushSpan[12..], thisHalo);
                    BinaryPrimitives.WriteInt32LittleEndian(pushSpan[16..], ghfW);
                    BinaryPrimitives.WriteInt32LittleEndian(pushSpan[20..], ghfHeight);
                    BinaryPrimitives.WriteSingleLittleEndian(pushSpan[24..], ghfOx);
                    BinaryPrimitives.WriteSingleLittleEndian(pushSpan[28..], ghfOz);
                    BinaryPrimitives.WriteSingleLittleEndian(pushSpan[32..], ghfSp);
                    BinaryPrimitives.WriteSingleLittleEndian(pushSpan[36..], cropOriginX);
                    BinaryPrimitives.WriteSingleLittleEndian(pushSpan[40..], cropOriginZ);
                    BinaryPrimitives.WriteSingleLittleEndian(pushSpan[44..], cropSpanX);
                    BinaryPrimitives.WriteSingleLittleEndian(pushSpan[48..], cropSpanZ);
                    // max_radius bounds every AO ray and the box used to narrow each probe's
                    // subtree. min_ao is the lower clamp of the hemisphere result and the value
                    // given to sealed floors and covered terrain.
                    BinaryPrimitives.WriteSingleLittleEndian(pushSpan[52..], maxRadius);
                    BinaryPrimitives.WriteSingleLittleEndian(pushSpan[56..], minAo);
                    BinaryPrimitives.WriteInt32LittleEndian(pushSpan[60..], 0);

                    var filterPushSpan = filterPush.AsSpan();
                    // Filter push fields: terrain_w, strip_h, two unused ints, min_h, inv_h_span,
                    // two unused floats.
                    BinaryPrimitives.WriteInt32LittleEndian(filterPushSpan[0..], terrainW);
                    BinaryPrimitives.WriteInt32LittleEndian(filterPushSpan[4..], thisStrip);
                    BinaryPrimitives.WriteInt32LittleEndian(filterPushSpan[8..], 0);
                    BinaryPrimitives.WriteInt32LittleEndian(filterPushSpan[12..], 0);
                    BinaryPrimitives.WriteSingleLittleEndian(filterPushSpan[16..], stripMinH);
                    BinaryPrimitives.WriteSingleLittleEndian(filterPushSpan[20..], invH);
                    BinaryPrimitives.WriteSingleLittleEndian(filterPushSpan[24..], 0f);
                    BinaryPrimitives.WriteSingleLittleEndian(filterPushSpan[28..], 0f);

                    int stripAoLength = terrainW * thisStrip * 4;
                    uint stripReadBytes = (uint)stripAoLength;
                    // Timed like the shadow bake: dispatch, Sync and readback together.
                    var aoTimer = Stopwatch.StartNew();

                    // Narrower column chunks than the terrain width are traced piecewise.
                    bool needChunk = aoColChunk < terrainW;
                    // dispatchPending is raised before TraceAoInPieces, so if that call throws,
                    // the finally block still syncs before freeing anything.
                    if (needChunk)
                    {
                        dispatchPending = true;
                        if (!AndroidBakedShadows.TraceAoInPieces(
                                rd,
                                aoPipeline,
                                aoUniformSet,
                                pushBytes,
                                aoColChunk,
                                terrainW,
                                aoWgY,
                                filterPipeline,
                                filterUniformSet,
                                filterPush,
                                filterWgX,
                                filterWgY))
                        {
                            // A false result from the piecewise trace ends the bake without
                            // counting a fallback.
                            dispatchPending = false;
                            return false;
                        }
                    }
                    else
                    {
                        // Both passes are recorded as separate compute lists in one submission.
                        // The filter list comes second and reads the mid buffer written by the AO
                        // list.
                        long computeList = rd.ComputeListBegin();
                        rd.ComputeListBindComputePipeline(computeList, aoPipeline);
                        rd.ComputeListBindUniformSet(computeList, aoUniformSet, 0);
                        rd.ComputeListSetPushConstant(computeList, pushBytes, (uint)pushBytes.Length);
                        // The x groups span the full width because no column chunking is needed on
                        // this path.
                        rd.ComputeListDispatch(computeList, (uint)((terrainW + 7) / 8), (uint)aoWgY, 1);
                        rd.ComputeListEnd();

                        long filterList = rd.ComputeListBegin();
                        rd.ComputeListBindComputePipeline(filterList, filterPipeline);
                        rd.ComputeListBindUniformSet(filterList, filterUniformSet, 0);
                        rd.ComputeListSetPushConstant(filterList, filterPush, (uint)filterPush.Length);
                        rd.ComputeListDispatch(filterList, (uint)filterWgX, (uint)filterWgY, 1);
                        rd.ComputeListEnd();

                        rd.Submit();
                        dispatchPending = true;
                    }
                    rd.Sync(); // required before reading compute_list output on this backend
                    dispatchPending = false;

                    byte[] stripBytes = rd.BufferGetData(stripRawBuf, 0, stripReadBytes);
                    double aoDispatchMs = aoTimer.Elapsed.TotalMilliseconds;
                    if (stripBytes is null || stripBytes.Length < stripReadBytes)
                    {
                        return false;
                    }

                    // Copies thisStrip rows of terrainW texels at 4 bytes each, placing them at
                    // the strip's starting row.
                    Buffer.BlockCopy(stripBytes, 0, terrainAoRgba, strip * terrainW * 4, stripAoLength);

                    strip += thisStrip;

                    // Keep the next AO strip slice within the target budget. Rebakes
                    // while gameplay is live use the small paced window and yield
                    // between strips; the startup bake keeps the wide one.
                    pacedGameplay = liveGameplayPaced && !Engine_ServerSyncs.LoadCoverActive;
                    // LoadCoverActive is checked again for every strip, so the bake switches
                    // pacing as soon as the cover state changes.
                    double targetMs = pacedGameplay
                        ? LiveGameplayTargetSliceMs
                        : LoadCoverTargetSliceMs;
                    int minRows = pacedGameplay
                        ? Math.Clamp(8, 1, batchRows)
                        : Math.Clamp(64, 1, batchRows);
                    // The next strip height comes from this strip's rows and elapsed time, clamped
                    // between minRows and batchRows, so it always fits the buffers sized above.
                    currentBatchRows = ComputeNextSliceUnits(
                        thisStrip, aoDispatchMs, targetMs, minRows, batchRows);
                    if (pacedGameplay && strip < terrainH)
                    {
                        Engine_ServerSyncs.WaitForNextDrawnFrame(
                            ComputeYieldFrames(aoDispatchMs, LiveGameplayTargetSliceMs), 50, isCancelled);
                    }
                }

                // The image is handed out only on full success; every false return leaves the
                // empty array set at the start.
                terrainAoBytes = terrainAoRgba;
                Interlocked.Increment(ref _gpuAoBakeCount);
                return true;
            }
            catch (Exception ex)
            {
                // An exception anywhere in setup or in the strip loop counts as a fallback and
                // returns false.
                Interlocked.Increment(ref _cpuFallbackCount);
                if (!Engine_AppRoot.IsTestHost)
                {
                    GD.PushWarning($"[gpu-bake] ground AO GPU bake fell back to CPU: {ex.Message}");
                }

                return false;
            }
            finally
            {
                if (rd is not null)
                {
                    if (dispatchPending)
                    {
                        try { rd.Sync(); } catch { }
                    }
                    // Uniform sets go first, then buffers, pipelines and shaders. BVH buffers are
                    // freed only when this call uploaded them, and the device only when this call
                    // created it.
                    FreeIfValid(rd, aoUniformSet);
                    FreeIfValid(rd, filterUniformSet);
                    FreeIfValid(rd, stripRawBuf);
                    FreeIfValid(rd, midAoBuf);
                    FreeIfValid(rd, xzGridBuf);
                    FreeIfValid(rd, ghfBuf);
                    FreeIfValid(rd, filterPipeline);
                    FreeIfValid(rd, aoPipeline);
                    FreeIfValid(rd, filterShader);
                    FreeIfValid(rd, aoShader);
                    if (sharedArrays)
                    {
                        FreeIfValid(rd, triBuf);
                        FreeIfValid(rd, nodeBuf);
                    }
                    if (ownDevice)
                    {
                        try { rd.Free(); } catch { }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Wraps one storage buffer at the given binding number, which must match the shader's
    /// layout(binding = n).
    /// </summary>
    private static RDUniform CreateStorageUniform(Rid buffer, int binding)
    {
        var u = new RDUniform
        {
            UniformType = RenderingDevice.UniformType.StorageBuffer,
            Binding = binding,
        };
        u.AddId(buffer);
        return u;
    }

    /// <summary>
    /// Skips invalid RIDs and swallows errors from FreeRid, so cleanup can call it for every handle
    /// no matter how far setup got.
    /// </summary>
    private static void FreeIfValid(RenderingDevice rd, Rid rid)
    {
        if (rid.IsValid)
        {
            try { rd.FreeRid(rid); }
            catch { }
        }
    }

    /// <summary>
    /// World BVH buffers uploaded to a session-owned local device;
    /// <see cref="Dispose"/> frees them and the device.
    /// </summary>
    internal sealed class GpuBakeSession : IDisposable
    {
        /// <summary>
        /// Takes ownership of the device and both buffers as built by TryCreateSession.
        /// </summary>
        internal GpuBakeSession(RenderingDevice device, Rid nodeBuffer, Rid triangleBuffer)
        {
            Device = device;
            NodeBuffer = nodeBuffer;
            TriangleBuffer = triangleBuffer;
        }

        /// <summary>
        /// The bakes read these under SyncRoot and never free them.
        /// </summary>
        public RenderingDevice Device { get; }
        public Rid NodeBuffer { get; }
        public Rid TriangleBuffer { get; }
        /// <summary>
        /// Guarded by SyncRoot; it makes Dispose idempotent.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Takes SyncRoot, so disposal waits for any running bake that borrows this session. It
        /// then frees triangles, nodes and the device, in that order.
        /// </summary>
        public void Dispose()
        {
            lock (SyncRoot)
            {
                if (_disposed)
                {
                    return;
                }
                _disposed = true;
                FreeIfValid(Device, TriangleBuffer);
                FreeIfValid(Device, NodeBuffer);
                try { Device.Free(); } catch { }
            }
        }
    }
}
