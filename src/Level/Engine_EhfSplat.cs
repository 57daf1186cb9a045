using System;
using System.Collections.Generic;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;

namespace Peldelix.Level;

/// <summary>
/// EHF terrain splat build: bakes the per-texel material weights on the CPU and prepares
/// the per-material diffuse and normal slices.
/// </summary>
public static class Engine_EhfSplat {
	public const int CommonLodSize = 1024;
	public const int MaxMaterials = 32;
	public const int MaxLayers = 16;

	private const int WeightPerChunk = 32;
	private const float DefaultTileScale = 0.125f;

	/// <summary>One normal slice per material at <see cref="CommonLodSize"/>, from the materials'
	/// normal maps; missing or zero-sized normals become the neutral up-vector.</summary>
	private static byte[][] BuildNormalSlices(IReadOnlyList<SplatMaterial> materials, bool detail)
	{
		// Slices are capped at MaxMaterials, so materials past that get no normal slice here.
		byte[][] slices = new byte[Math.Min(materials.Count, MaxMaterials)][];
		byte[] neutral = null;
		for (int i = 0; i < slices.Length; i++)
		{
			SplatMaterial material = materials[i];
			byte[] normal = detail ? material.DetailNormalRgba : material.BaseNormalRgba;
			int normalWidth = detail ? material.DetailNormalWidth : material.BaseNormalWidth;
			int normalHeight = detail ? material.DetailNormalHeight : material.BaseNormalHeight;
			if (normal.Length > 0 && normalWidth > 0 && normalHeight > 0)
			{
				slices[i] = ResizeRgba8(normal, normalWidth, normalHeight, CommonLodSize, CommonLodSize);
				continue;
			}
			// One neutral buffer is shared by every material lacking a normal map, so writing into
			// one of those slices changes them all.
			neutral ??= FlatNormal();
			slices[i] = neutral;
		}

		return slices;
	}

	private static byte[] FlatNormal()
	{
		byte[] pixels = new byte[CommonLodSize * CommonLodSize * 4];
		for (int i = 0; i < pixels.Length; i += 4)
		{
			// 128, 128, 255 encodes the unit vector (0, 0, 1), straight up in tangent space.
			pixels[i + 0] = 128;
			pixels[i + 1] = 128;
			pixels[i + 2] = 255;
			pixels[i + 3] = 255;
		}

		return pixels;
	}

	/// <summary>
	/// Fills the vec4 material rows, derives the bounds from the chunk origins/extents, seeds
	/// the slices and bakes the weights from the pf99 splat map in <c>parsed.SplatIndices</c>;
	/// there is no flat fallback when that map is missing or mis-sized.
	/// <c>normalSlices</c> also builds the base and detail normal slices; pass <c>false</c>
	/// when the caller discards them.
	/// </summary>
	public static bool TryBuild(EhfParsedBody parsed, IReadOnlyList<SplatMaterial> materials,
		out TerrainSplatData data, out string error, bool normalSlices = true)
	{
		data = null;
		error = string.Empty;
		if (parsed.Chunks.Count == 0 || materials.Count == 0)
		{
			error = "no chunks or no materials";
			return false;
		}

		int materialCount = materials.Count;
		float[] materialParams = new float[MaxMaterials * 4];
		float tileScale = DefaultTileScale;
		// All MaxMaterials rows start from defaults (base and detail scale 0.125, no detail,
		// intensity 1); rows past the material count keep them.
		for (int material = 0; material < MaxMaterials; ++material)
		{
			materialParams[material * 4 + 0] = DefaultTileScale;
			materialParams[material * 4 + 1] = DefaultTileScale;
			materialParams[material * 4 + 2] = 0;
			materialParams[material * 4 + 3] = 1;
		}

		for (int material = 0; material < materialCount && material < MaxMaterials; ++material)
		{
			SplatMaterial src = materials[material];
			// Only scales in (0, 16) are accepted: one corrupt tile scale must not stretch
			// the whole material (and its TileScale).
			float baseScale = src.BaseTileScale > 0 && src.BaseTileScale < 16 ? src.BaseTileScale : DefaultTileScale;
			float detailSource = src.DetailTileScale;
			// A rejected detail scale falls back to this material's accepted base scale, not to
			// the default. A NaN fails both comparisons and is rejected too.
			float detailScale = detailSource > 0 && detailSource < 16 ? detailSource : baseScale;
			materialParams[material * 4 + 0] = baseScale;
			materialParams[material * 4 + 1] = detailScale;
			materialParams[material * 4 + 2] = src.HasDetail ? 1 : 0;
			float detailIntensity = src.DetailIntensity;
			materialParams[material * 4 + 3] = detailIntensity > 0 && detailIntensity < 16
				? src.DetailIntensity
				: 1;
			// TileScale is material 0's accepted base scale.
			if (material == 0)
			{
				tileScale = baseScale;
			}
		}

		// Bounds start from chunk 0. Extent is used as a far-corner coordinate, not a size, since
		// it feeds the max and the span below.
		float minX = parsed.Chunks[0].Origin[0];
		float minZ = parsed.Chunks[0].Origin[1];
		float maxX = parsed.Chunks[0].Extent[0];
		float maxZ = parsed.Chunks[0].Extent[1];
		foreach (EhfChunk chunk in parsed.Chunks)
		{
			minX = MathF.Min(minX, chunk.Origin[0]);
			minZ = MathF.Min(minZ, chunk.Origin[1]);
			maxX = MathF.Max(maxX, chunk.Extent[0]);
			maxZ = MathF.Max(maxZ, chunk.Extent[1]);
		}

		byte[][] baseSlices = BuildSlices(materials, false, out int seededBase);
		// No color texture at any LOD is a dead terrain: never ship such a dataset.
		if (seededBase == 0)
		{
			error = "no base diffuse slices seeded";
			return false;
		}
		byte[][] detailSlices = BuildSlices(materials, true, out int seededDetail);
		if (seededDetail == 0)
		{
			error = "no detail diffuse slices seeded";
			return false;
		}

		if (parsed.ChunkWidth == 0 || parsed.ChunkHeight == 0)
		{
			error = "empty EHF chunk grid";
			return false;
		}
		int chunkWidth = (int)parsed.ChunkWidth;
		int chunkHeight = (int)parsed.ChunkHeight;
		// The weight bake needs the pf99 splat map, one byte per splat texel, sized exactly
		// SplatWidth x SplatHeight; without it there is no fallback.
		if (parsed.SplatIndices.Length == 0 || parsed.SplatWidth == 0 || parsed.SplatHeight == 0
			|| parsed.SplatIndices.Length != (long)parsed.SplatWidth * parsed.SplatHeight)
		{
			error = "cannot build material weights without a pf99 mask";
			return false;
		}

		int planes = Math.Min(Math.Max(0, materialCount), MaxMaterials);
		if (planes == 0)
		{
			error = "no material planes";
			return false;
		}

		// Adjacent chunks share their edge row and column, hence the +1: a 4x3 chunk grid gives a
		// 129x97 weight grid.
		int weightWidth = chunkWidth * WeightPerChunk + 1;
		int weightHeight = chunkHeight * WeightPerChunk + 1;
		float[] weights = BakeWeights(parsed, chunkWidth, chunkHeight, planes, weightWidth, weightHeight,
			out float[] cliffShares, out long paintedTexels, out long fallbackTexels, out long contributions);

		// The chunk extent splits the world span evenly, e.g. 512 units over 4 chunks gives 128
		// each. With normalSlices false both normal arrays are empty.
		data = new TerrainSplatData
		{
			ChunkWidth = chunkWidth,
			ChunkHeight = chunkHeight,
			WorldOriginX = minX,
			WorldOriginZ = minZ,
			ChunkExtentX = (maxX - minX) / Math.Max(1, chunkWidth),
			ChunkExtentZ = (maxZ - minZ) / Math.Max(1, chunkHeight),
			MaterialCount = materialCount,
			TileScale = tileScale,
			MaterialParams = materialParams,
			WeightWidth = weightWidth,
			WeightHeight = weightHeight,
			Weights = weights,
			CliffShares = cliffShares,
			SliceSize = CommonLodSize,
			BaseSlices = baseSlices,
			DetailSlices = detailSlices,
			BaseNormalSlices = normalSlices ? BuildNormalSlices(materials, false) : Array.Empty<byte[]>(),
			DetailNormalSlices = normalSlices ? BuildNormalSlices(materials, true) : Array.Empty<byte[]>(),
			SeededBase = seededBase,
			SeededDetail = seededDetail,
			PaintedTexels = paintedTexels,
			FallbackTexels = fallbackTexels,
			Contributions = contributions,
		};
		return true;
	}

	/// <summary>
	/// CPU weight-mask bake. Per material every layer is scatter-added over its 33x33
	/// chunk-lattice samples on a (chunks·32 + 1)-wide grid; neighbouring chunks share
	/// boundary samples, so those texels fold several mask contributions in.
	/// Texels with no contribution snap to material 0 whole.
	/// Cliff shares record, per texel and material, how much of the material's weight came
	/// from cliff-blend layers, clamped to [0, 1].
	/// </summary>
	private static float[] BakeWeights(EhfParsedBody parsed, int chunkWidth, int chunkHeight, int planes,
		int weightWidth, int weightHeight, out float[] cliffShares,
		out long painted, out long fallback, out long contributions)
	{
		painted = 0;
		fallback = 0;
		contributions = 0;
		long area = (long)weightWidth * weightHeight;
		// Both arrays are plane-major: plane m occupies [m·area, (m+1)·area). cliffWeights is
		// later handed out as the cliff-share array.
		float[] weights = new float[planes * area];
		float[] cliffWeights = new float[planes * area];

		long totalChunks = (long)chunkWidth * chunkHeight;
		// Chunks past ChunkWidth·ChunkHeight are ignored, as are layers past MaxLayers within a
		// chunk.
		int limit = (int)Math.Min(parsed.Chunks.Count, totalChunks);
		// layers[material] = (chunkX, chunkY, layer) — sequential partition in chunk order.
		List<(int ChunkX, int ChunkY, EhfChunkLayer Layer)>[] layersOf = new List<(int, int, EhfChunkLayer)>[planes];
		for (int c = 0; c < limit; c++)
		{
			EhfChunk chunk = parsed.Chunks[c];
			int layerCount = Math.Min(chunk.Layers.Count, MaxLayers);
			for (int layer = 0; layer < layerCount; layer++)
			{
				EhfChunkLayer src = chunk.Layers[layer];
				// An out-of-range material index folds into plane 0 or the last plane.
				int material = Math.Clamp((int)src.MaterialIndex, 0, planes - 1);
				layersOf[material] ??= [];
				// Chunks are walked column by column: with chunkHeight 3, chunk 4 lands at (1, 1).
				layersOf[material].Add((c / chunkHeight, c % chunkHeight, src));
			}
		}

		long contributed = 0;
		// Each material's plane is disjoint, so materials scatter concurrently.
		Parallel.For(0, planes, material =>
		{
			// A material no layer refers to keeps an all-zero plane.
			List<(int ChunkX, int ChunkY, EhfChunkLayer Layer)> layers = layersOf[material];
			if (layers == null)
			{
				return;
			}

			long localContributions = 0;
			foreach ((int chunkX, int chunkY, EhfChunkLayer layer) in layers)
			{
				// A layer counts as cliff when bit value 2 is set in any of its four blend bytes.
				bool isCliff = ((layer.Blend[0] | layer.Blend[1] | layer.Blend[2] | layer.Blend[3]) & 2) != 0;
				LayerMask mask = MaskOf(parsed, layer);
				for (int ly = 0; ly <= WeightPerChunk; ly++)
				{
					for (int lx = 0; lx <= WeightPerChunk; lx++)
					{
						// Remap of the mask value: (m - 1/15) * 15/14, clamped at 0.
						float contribution = MathF.Max((mask.Sample(lx, ly) - 0.06666667f) * (15f / 14f), 0);
						// The remap sends a mask of 17/255 (1/15) to 0 and 1 to 1; 0.5 becomes
						// about 0.464. Near-zero results add no weight and are not counted.
						if (contribution <= 0.0001f)
						{
							continue;
						}

						int wx = chunkX * WeightPerChunk + lx;
						int wy = chunkY * WeightPerChunk + ly;
						if (wx < 0 || wy < 0 || wx >= weightWidth || wy >= weightHeight)
						{
							continue;
						}

						long index = (long)material * area + (long)wy * weightWidth + wx;
						weights[index] += contribution;
						if (isCliff)
						{
							cliffWeights[index] += contribution;
						}

						++localContributions;
					}
				}
			}

			// Each task tallies locally and publishes once, so the shared count takes one atomic
			// add per material.
			Interlocked.Add(ref contributed, localContributions);
		});
		contributions = contributed;

		// Each grid texel is disjoint too, so the normalise/underpaint passes split by row;
		// the atomic tallies keep the bake's diagnostics exact.
		long underOne = 0;
		long paintedTexels = 0;
		long fallbackTexels = 0;
		// cliffShares shares storage with cliffWeights; the pass below overwrites the raw cliff
		// sums with ratios in place.
		cliffShares = cliffWeights;
		Parallel.For(0, weightHeight, y =>
		{
			long localPainted = 0;
			long localFallback = 0;
			long localUnderOne = 0;
			long rowBase = (long)y * weightWidth;
			for (long index = rowBase; index < rowBase + weightWidth; ++index)
			{
				float sum = 0;
				for (int material = 0; material < planes; ++material)
				{
					long at = material * area + index;
					sum += weights[at];
					// A plane with no weight at this texel gets a share of 0.
					cliffWeights[at] = weights[at] > 0
						? Math.Clamp(cliffWeights[at] / weights[at], 0, 1)
						: 0;
				}

				// Painted texels keep their raw sums; nothing here rescales them. Sums under 0.9
				// are only counted.
				if (sum > 0.00001f)
				{
					++localPainted;
					if (sum < 0.9f)
					{
						++localUnderOne;
					}
					continue;
				}

				// index is below area, so this writes plane 0: an unpainted texel becomes entirely
				// material 0 with cliff share 0.
				weights[index] = 1;
				++localFallback;
			}

			Interlocked.Add(ref paintedTexels, localPainted);
			Interlocked.Add(ref fallbackTexels, localFallback);
			Interlocked.Add(ref underOne, localUnderOne);
		});
		painted = paintedTexels;
		fallback = fallbackTexels;
		// Guarded so the percentage never divides by zero.
		if (painted != 0)
		{
			Godot.GD.Print($"[terrain] splat paint: {100.0 * underOne / painted:0.#}% of painted texels sum under 0.9 after the title's remap");
		}

		return weights;
	}

	// A layer's mask window: samples are offset by the origin and clamped to the map.
	// A default (mapless) mask covers its chunk fully.
	private readonly record struct LayerMask(byte[] Map, int Width, int Height, int OriginX, int OriginY)
	{
		public float Sample(int px, int py)
		{
			// A default LayerMask has no map, so every sample is 1, which the remap turns into
			// full weight.
			if (Map == null)
			{
				return 1;
			}

			// Samples past the map edge repeat the edge texel. MaskOf only builds a map-backed
			// mask with positive Width and Height.
			int x = Math.Clamp(OriginX + px, 0, Width - 1);
			int y = Math.Clamp(OriginY + py, 0, Height - 1);
			return Map[(long)y * Width + x] / 255f;
		}
	}

	/// <summary>
	/// Per-chunk layer mask: the origin texel is <c>floor(tile · size)</c> clamped, into the
	/// layer's paint resource when its name index resolves to a non-empty one, else into the
	/// splat map.
	/// </summary>
	private static LayerMask MaskOf(EhfParsedBody parsed, EhfChunkLayer layer)
	{
		byte[] data = parsed.SplatIndices;
		int width = (int)parsed.SplatWidth;
		int height = (int)parsed.SplatHeight;

		uint nameIndex = layer.NameIndex;
		// An index past the paint list, or an empty paint resource, leaves the splat map in use.
		if (nameIndex < (uint)parsed.PaintResources.Count)
		{
			EhfPaintResource paint = parsed.PaintResources[(int)nameIndex];
			if (paint.Data.Length > 0 && paint.Width > 0 && paint.Height > 0)
			{
				data = paint.Data;
				width = (int)paint.Width;
				height = (int)paint.Height;
			}
		}

		// If neither source holds exactly width·height bytes, the layer covers its chunk fully.
		if (data.Length == 0 || width <= 0 || height <= 0 || data.Length != (long)width * height)
		{
			return default;
		}

		// TileU 0.25 on a 512-wide map puts the window origin at texel 128.
		int originX = Math.Clamp((int)MathF.Floor(layer.TileU * width), 0, width - 1);
		int originY = Math.Clamp((int)MathF.Floor(layer.TileV * height), 0, height - 1);
		return new LayerMask(data, width, height, originX, originY);
	}

	/// <summary>Per-material diffuse slice, resized to the common LOD size. A material without
	/// a base stage uses its detail diffuse for the base slice; a missing detail diffuse becomes
	/// mid-gray; a base stage without pixels borrows the first seeded base slice.</summary>
	private static byte[][] BuildSlices(IReadOnlyList<SplatMaterial> materials, bool detail, out int seeded)
	{
		seeded = 0;
		int materialCount = materials.Count;
		// Unlike the normal slices, this array is not capped at MaxMaterials.
		byte[][] slices = new byte[materialCount][];
		byte[] neutral = null; // mid-gray detail for materials without a detail diffuse
		byte[] firstBase = null; // first seeded base slice
		byte[] opaque = null; // opaque black for materials without any diffuse
		for (int material = 0; material < materialCount; ++material)
		{
			SplatMaterial src = materials[material];
			byte[] pixels;
			int sourceWidth;
			int sourceHeight;
			if (detail)
			{
				pixels = src.DetailRgba;
				sourceWidth = src.DetailWidth;
				sourceHeight = src.DetailHeight;
			}
			else if (src.HasBase)
			{
				pixels = src.BaseRgba;
				sourceWidth = src.BaseWidth;
				sourceHeight = src.BaseHeight;
			}
			else
			{
				// No base stage: the detail diffuse stands in.
				pixels = src.DetailRgba;
				sourceWidth = src.DetailWidth;
				sourceHeight = src.DetailHeight;
			}

			if (pixels.Length > 0 && sourceWidth > 0 && sourceHeight > 0)
			{
				byte[] resized = ResizeRgba8(pixels, sourceWidth, sourceHeight, CommonLodSize, CommonLodSize);
				slices[material] = resized;
				// Only base slices are borrowed, and only from earlier materials: if material 0
				// has an empty base stage and material 1 a real one, material 0 ends up opaque
				// black.
				firstBase ??= detail ? null : resized;
				seeded++;
			}
			else if (detail)
			{
				neutral ??= NeutralDetail();
				slices[material] = neutral;
				// Neutral and borrowed slices count as seeded; the black fill-ins below do not.
				seeded++;
			}
			else if (firstBase != null)
			{
				slices[material] = firstBase;
				seeded++;
			}
		}

		// Every material gets a slice: any still without one gets opaque black.
		opaque = null;
		for (int material = 0; material < materialCount; ++material)
		{
			if (slices[material] == null)
			{
				opaque ??= OpaqueBlack();
				slices[material] = opaque;
			}
		}

		return slices;
	}

	private static byte[] NeutralDetail()
	{
		byte[] pixels = new byte[CommonLodSize * CommonLodSize * 4];
		for (int i = 0; i < pixels.Length; i += 4)
		{
			pixels[i + 0] = 128;
			pixels[i + 1] = 128;
			pixels[i + 2] = 128;
			pixels[i + 3] = 255;
		}

		return pixels;
	}

	private static byte[] OpaqueBlack()
	{
		// RGB 0 with alpha 255.
		byte[] pixels = new byte[CommonLodSize * CommonLodSize * 4];
		for (int i = 3; i < pixels.Length; i += 4)
		{
			pixels[i] = 255;
		}

		return pixels;
	}

	/// <summary>
	/// Bilinear RGBA8 resize in 8.8 fixed point: each axis's floor index and frac are
	/// row-invariant, so they are tabled per output column, and the per-row vertical weights
	/// hoist every source-row offset out of the inner loop. Output pixels are independent,
	/// so rows run concurrently.
	/// </summary>
	public static byte[] ResizeRgba8(byte[] source, int sourceWidth, int sourceHeight, int width, int height)
	{
		// Bad sizes or a short source give an all-zero, fully transparent image of the requested
		// size instead of throwing.
		if (sourceWidth <= 0 || sourceHeight <= 0 || width <= 0 || height <= 0
			|| source.Length < (long)sourceWidth * sourceHeight * 4)
		{
			return new byte[(long)width * height * 4];
		}

		// A same-size input returns the caller's array itself, so the slice aliases the material's
		// pixels.
		if (sourceWidth == width && sourceHeight == height && source.Length == (long)width * height * 4)
		{
			return source;
		}

		byte[] destination = new byte[(long)width * height * 4];
		int[] x0 = new int[width];
		int[] x1 = new int[width];
		int[] wx = new int[width]; // fraction weight, 0..256
		float scaleX = (float)sourceWidth / width;
		for (int x = 0; x < width; ++x)
		{
			// Pixel-centre mapping: for 512 to 1024, x=1 gives fx=0.25, so x0=0 with weight 64;
			// x=0 gives -0.25, clamped to weight 0.
			float fx = (x + 0.5f) * scaleX - 0.5f;
			int x0i = Math.Clamp((int)MathF.Floor(fx), 0, sourceWidth - 1);
			x0[x] = x0i * 4;
			// The right neighbour clamps at the last column, so edge pixels blend with themselves.
			x1[x] = Math.Min(x0i + 1, sourceWidth - 1) * 4;
			wx[x] = (int)(Math.Clamp(fx - x0i, 0f, 1f) * 256f + 0.5f);
		}

		float scaleY = (float)sourceHeight / height;
		Parallel.For(0, height, y =>
		{
			float fy = (y + 0.5f) * scaleY - 0.5f;
			int y0 = Math.Clamp((int)MathF.Floor(fy), 0, sourceHeight - 1);
			int y1 = Math.Min(y0 + 1, sourceHeight - 1);
			int wy1 = (int)(Math.Clamp(fy - y0, 0f, 1f) * 256f + 0.5f);
			int wy0 = 256 - wy1;

			ReadOnlySpan<byte> row0 = source.AsSpan(y0 * sourceWidth * 4, sourceWidth * 4);
			ReadOnlySpan<byte> row1 = source.AsSpan(y1 * sourceWidth * 4, sourceWidth * 4);
			Span<byte> dst = destination.AsSpan(y * width * 4, width * 4);
			for (int x = 0; x < width; ++x)
			{
				int fx = wx[x];
				int w00 = 256 - fx;
				int w01 = fx;
				int w00y0 = w00 * wy0;
				int w01y0 = w01 * wy0;
				int w00y1 = w00 * wy1;
				int w01y1 = w01 * wy1;
				int p0 = x0[x];
				int p1 = x1[x];
				int at = x * 4;
				for (int channel = 0; channel < 4; ++channel)
				{
					int sum = row0[p0 + channel] * w00y0 + row0[p1 + channel] * w01y0
						+ row1[p0 + channel] * w00y1 + row1[p1 + channel] * w01y1;
					// The four weights sum to 65536; adding 32768 before the shift rounds to
					// nearest, and 255·65536 still fits in an int.
					dst[at + channel] = (byte)((sum + (1 << 15)) >> 16);
				}
			}
		});

		return destination;
	}

	// pf99 splat map decode for the active title: zlib-compressed, tiled 8-byte blocks of
	// 4x4 texels, each texel a 4-bit index scaled to 0..255.
	public static bool TryDecodePf99SplatMap(byte[] data, int offset, int available,
		out byte[] indices, out int width, out int height, out string error)
	{
		return TryDecodePf99SplatMap(data, offset, available, Peldelix.Core.Engine_Title.Active,
			out indices, out width, out height, out error);
	}

	public static bool TryDecodePf99SplatMap(byte[] data, int offset, int available, Peldelix.Core.Engine_Title title,
		out byte[] indices, out int width, out int height, out string error)
	{
		indices = Array.Empty<byte>();
		width = 0;
		height = 0;
		error = string.Empty;
		uint w, h, pixelFormat;
		long mipDataPointer;
		// This title reads its header through the shared blob reader; every other title uses the
		// fixed 96-byte big-endian header below.
		if (ReferenceEquals(title, Peldelix.Core.Engine_Title.Fable3))
		{
			if (!Engine_EhfBody.TryReadFable3Blob(data, offset, (long)offset + available, out EhfTexBlob splat, out string blobError))
			{
				error = "splat: " + blobError;
				return false;
			}

			w = (uint)splat.Width;
			h = (uint)splat.Height;
			pixelFormat = (uint)splat.PixelFormat;
			mipDataPointer = splat.Data;
		}
		else
		{
			// Fixed header: magic at +0, width +16, height +20, pixel format +24, mip-data offset
			// +32, all relative to offset.
			if (offset < 0 || available < 96 || offset + 96 > data.Length)
			{
				error = "splat: blob too small";
				return false;
			}
			if (ReadU32(data, offset) != 0xFFFFFFFEu)
			{
				error = "splat: bad magic";
				return false;
			}

			w = ReadU32(data, offset + 16);
			h = ReadU32(data, offset + 20);
			pixelFormat = ReadU32(data, offset + 24);
			uint mipDataOffset = ReadU32(data, offset + 32);
			mipDataPointer = offset + mipDataOffset;
		}

		if (pixelFormat != 99)
		{
			error = $"splat: PixelFormat is {pixelFormat}, expected 99";
			return false;
		}

		if (w == 0 || h == 0 || w > 16384 || h > 16384)
		{
			error = "splat: bad dimensions";
			return false;
		}

		// The mip table holds two big-endian words, uncompressed size then compressed size, and
		// the zlib stream follows right after.
		if (mipDataPointer + 8 > data.Length)
		{
			error = "splat: mip table read failed";
			return false;
		}
		uint mipDataSize = ReadU32(data, (int)mipDataPointer);
		long zlibPointer = mipDataPointer + 8;
		// 0x78 is the first byte of a zlib header with a 32 KiB window.
		if (zlibPointer + 2 > data.Length || data[zlibPointer] != 0x78) // zlib magic
		{
			error = "splat: no zlib magic at mip data offset";
			return false;
		}

		// 8-byte blocks of 4x4 texels, tiled over a block grid padded to multiples of 32.
		uint compressedWidth = (w + 3) / 4;
		uint compressedHeight = (h + 3) / 4;
		// Example: 1000x1000 gives 250 blocks per axis, padded to 256, so rawSize is 256·256·8 =
		// 524288 bytes.
		uint w64 = (compressedWidth + 31) & ~31u;
		uint h64 = (compressedHeight + 31) & ~31u;
		long rawSize = (long)w64 * h64 * 8;

		long bytesLeft = data.Length - zlibPointer;
		uint mipCompressedSize = ReadU32(data, (int)mipDataPointer + 4);
		// The compressed length is capped at the bytes actually left in the buffer.
		int compressedSize = (int)Math.Min(mipCompressedSize, bytesLeft);
		byte[] raw;
		try
		{
			using var compressedStream = new MemoryStream(data, (int)zlibPointer, compressedSize);
			using var zlib = new ZLibStream(compressedStream, CompressionMode.Decompress);
			using var rawStream = new MemoryStream((int)Math.Min(mipDataSize, rawSize));
			byte[] buffer = new byte[81920];
			int read;
			// Reading stops at rawSize, so surplus output is ignored. A stream that ends early is
			// caught by the size check below.
			while (rawStream.Length < rawSize
				&& (read = zlib.Read(buffer, 0, (int)Math.Min(buffer.Length, rawSize - rawStream.Length))) > 0)
			{
				rawStream.Write(buffer, 0, read);
			}
			raw = rawStream.ToArray();
		}
		catch (Exception exception)
		{
			error = "splat: zlib inflate failed: " + exception.Message;
			return false;
		}

		if (raw.Length < rawSize)
		{
			error = $"splat: raw page too small: {raw.Length} < {rawSize}";
			return false;
		}

		// Untile the blocks into row-major order, dropping the padding.
		byte[] a8l8 = new byte[(long)compressedWidth * compressedHeight * 8];
		uint blockCount = w64 * h64;
		for (uint tiled = 0; tiled < blockCount; ++tiled)
		{
			uint blockX = Engine_EhfAtlas.TiledX(tiled, w64, 8u);
			uint blockY = Engine_EhfAtlas.TiledY(tiled, w64, 8u);
			// Blocks placed in the padding are skipped.
			if (blockX >= compressedWidth || blockY >= compressedHeight)
			{
				continue;
			}

			long source = tiled * 8L;
			if (source + 8 <= raw.Length)
			{
				Array.Copy(raw, source, a8l8, ((long)blockY * compressedWidth + blockX) * 8, 8);
			}
		}

		// Byte-swap every 16-bit word.
		for (int i = 0; i + 2 <= a8l8.Length; i += 2)
		{
			(a8l8[i], a8l8[i + 1]) = (a8l8[i + 1], a8l8[i]);
		}

		// Each 16-bit word holds one texel row: four 4-bit indices, scaled by 17.
		indices = new byte[(long)w * h];
		for (uint y = 0; y < compressedHeight; ++y)
		{
			for (uint x = 0; x < compressedWidth; ++x)
			{
				long block = ((long)y * compressedWidth + x) * 8;
				for (int sy = 0; sy < 4; ++sy)
				{
					uint dy = y * 4 + (uint)sy;
					if (dy >= h)
					{
						break; // drop padding rows
					}
					// After the swap the low byte of each word comes first, which is the order
					// assembled here.
					ushort row = (ushort)(a8l8[block + sy * 2] | (a8l8[block + sy * 2 + 1] << 8));
					for (int sx = 0; sx < 4; ++sx)
					{
						uint dx = x * 4 + (uint)sx;
						if (dx >= w)
						{
							break; // drop padding columns
						}
						// Texel sx takes nibble sx, lowest first. The ×17 maps 0..15 onto 0..255,
						// e.g. word 0x3210 gives 0, 17, 34, 51.
						indices[(long)dy * w + dx] = (byte)(((row >> (sx * 4)) & 0xF) * 17);
					}
				}
			}
		}

		width = (int)w;
		height = (int)h;
		return true;
	}

	private static uint ReadU32(byte[] data, int at)
	{
		// Big-endian read. The caller must ensure four bytes exist at at.
		return (uint)(data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3]);
	}
}
