/*
 * Rasterises a WaterBody's tiles into one R8 texture covering the union of their rectangles, with
 * 1 meaning land and 0 water. TryBuild sizes the grid from the smallest cell edge and fills it
 * with land. It then stamps each tile in list order, so later tiles overwrite overlapping texels.
 * By default the whole grid is blurred afterwards; with perTile, each tile's own cell grid is
 * blurred and then bilinearly resampled instead. The result is null when there is no usable tile,
 * no texel reads as water, or the image cannot be created.
 */
using System;
using System.Collections.Generic;

using Godot;

using Peldelix.Textures;

namespace Peldelix.Level;

/// <summary>
/// Turns a body's tile masks into one single-channel texture over the body's bounds: water reads 0,
/// land 1, softened by a small Gaussian blur.
/// </summary>
public static class Engine_WaterMask
{
    /// <summary>
    /// Both modes run three passes of the 13-tap Blur.
    /// </summary>
    private const int BlurPasses = 3;
    /// <summary>
    /// Sigma per texel of width: a 64-wide grid gets sigma 5, and a 4-wide one gets 0.3125.
    /// </summary>
    private const float SigmaPerTexel = 0.078125f;
    private const float Land = 1f;

    /// <summary>The mask texture and its bounds as (minX, minZ, 1/sizeX, 1/sizeZ).</summary>
    public readonly record struct Mask(ImageTexture Texture, Vector4 Bounds);

    public static Mask? TryBuild(WaterBody body, bool perTile = false)
    {
        if (body.Tiles.Count == 0)
        {
            return null;
        }

        float minX = float.PositiveInfinity;
        float minZ = float.PositiveInfinity;
        float maxX = float.NegativeInfinity;
        float maxZ = float.NegativeInfinity;
        // Smallest cell edge over all usable tiles; it sets the texel size so the finest tile gets
        // about one texel per cell, up to the 1024 cap.
        float cell = float.PositiveInfinity;
        foreach (WaterTile tile in body.Tiles)
        {
            // Tiles with no cells are left out of the bounds, and both stamp methods skip them
            // too.
            if (tile.CellsX > 0 && tile.CellsZ > 0)
            {
                minX = MathF.Min(minX, tile.CentreX - tile.ExtentX * 0.5f);
                maxX = MathF.Max(maxX, tile.CentreX + tile.ExtentX * 0.5f);
                minZ = MathF.Min(minZ, tile.CentreZ - tile.ExtentZ * 0.5f);
                maxZ = MathF.Max(maxZ, tile.CentreZ + tile.ExtentZ * 0.5f);
                cell = MathF.Min(cell, MathF.Min(tile.ExtentX / tile.CellsX, tile.ExtentZ / tile.CellsZ));
            }
        }

        // No usable tile, or a zero or negative extent giving a non-positive cell, yields no mask.
        if (!float.IsFinite(minX) || !float.IsFinite(cell) || cell <= 0f)
        {
            return null;
        }

        // Each side is at least one cell, so a zero-width span still divides safely below.
        float sizeX = MathF.Max(maxX - minX, cell);
        float sizeZ = MathF.Max(maxZ - minZ, cell);
        // A 100-unit span with cell 2 gives 50 texels; a 3-unit span gives 2, which is raised to
        // 4; spans needing more than 1024 are capped, making texels coarser than a cell.
        int width = Math.Clamp((int)MathF.Ceiling(sizeX / cell), 4, 1024);
        int height = Math.Clamp((int)MathF.Ceiling(sizeZ / cell), 4, 1024);
        float[] texels = new float[width * height];
        // Texels that no tile covers stay land.
        Array.Fill(texels, Land);
        foreach (WaterTile tile in body.Tiles)
        {
            if (perTile)
            {
                StampBlurred(tile, texels, width, height, minX, minZ, sizeX, sizeZ);
            }
            else
            {
                Stamp(tile, texels, width, height, minX, minZ, sizeX, sizeZ);
            }
        }

        // Counted before blurring, so water means a texel that was stamped below 0.5.
        int water = 0;
        foreach (float texel in texels)
        {
            if (texel < 0.5f)
            {
                water++;
            }
        }

        if (water == 0)
        {
            GD.Print($"[water] mask built {width}x{height} from {body.Tiles.Count} tile(s) but no cell " +
                     "reads as water — keeping the surface opaque rather than erasing it");
            return null;
        }

        if (!perTile)
        {
            // Only the whole-grid mode blurs here, since per-tile mode has already blurred each
            // tile's cells.
            float sigma = MathF.Max(width * SigmaPerTexel, 0.001f);
            for (int pass = 0; pass < BlurPasses; pass++)
            {
                texels = Blur(texels, width, height, sigma);
            }
        }

        byte[] bytes = new byte[texels.Length];
        for (int index = 0; index < texels.Length; index++)
        {
            // Maps 0..1 to 0..255 with rounding; 0.5 becomes 127.5, which rounds to 128.
            bytes[index] = (byte)Math.Clamp((int)MathF.Round(texels[index] * 255f), 0, 255);
        }

        Image image = Image.CreateFromData(width, height, false, Image.Format.R8, bytes);
        if (image.IsEmpty())
        {
            return null;
        }

        ImageTexture texture = Engine_TextureUpload.CreateTexture(image, false);
        GD.Print($"[water] mask {width}x{height} cell={cell:0.##} " +
                 $"coverage={100f * water / (width * height):0.#}% " +
                 $"from {body.Tiles.Count} tile(s)");
        // Storing inverse sizes lets a world point map to texture space as (x - minX) × (1/sizeX),
        // giving 0 at the min edge and 1 at the max edge.
        return new Mask(texture, new Vector4(minX, minZ, 1f / sizeX, 1f / sizeZ));
    }

    private static void Stamp(WaterTile tile, float[] texels, int width, int height, float minX, float minZ, float sizeX, float sizeZ)
    {
        // A tile whose mask is shorter than its cell count is skipped, leaving its texels as they
        // were.
        if (tile.CellsX <= 0 || tile.CellsZ <= 0 || tile.Mask.Length < tile.CellsX * tile.CellsZ)
        {
            return;
        }

        float left = tile.CentreX - tile.ExtentX * 0.5f;
        float top = tile.CentreZ - tile.ExtentZ * 0.5f;
        for (int row = 0; row < tile.CellsZ; row++)
        {
            for (int column = 0; column < tile.CellsX; column++)
            {
                // A mask byte of 0 is land (1); any other value is water (0).
                float value = tile.Mask[row * tile.CellsX + column] == 0 ? Land : 0f;
                float cellX = tile.ExtentX / tile.CellsX;
                float cellZ = tile.ExtentZ / tile.CellsZ;
                float x = left + column * cellX;
                float z = top + row * cellZ;
                // Each cell covers texels from the floor of its start to the ceiling of its end:
                // with minX 0, sizeX 100 and width 50, a cell spanning x 0 to 2 fills column 0
                // only.
                int x0 = (int)MathF.Floor((x - minX) / sizeX * width);
                int z0 = (int)MathF.Floor((z - minZ) / sizeZ * height);
                int x1 = (int)MathF.Ceiling((x + cellX - minX) / sizeX * width);
                int z1 = (int)MathF.Ceiling((z + cellZ - minZ) / sizeZ * height);
                x0 = Math.Clamp(x0, 0, width - 1);
                z0 = Math.Clamp(z0, 0, height - 1);
                // Every cell fills at least one texel, even one smaller than a texel after the
                // 1024 cap.
                x1 = Math.Clamp(Math.Max(x1, x0 + 1), 1, width);
                z1 = Math.Clamp(Math.Max(z1, z0 + 1), 1, height);
                for (int texelZ = z0; texelZ < z1; texelZ++)
                {
                    for (int texelX = x0; texelX < x1; texelX++)
                    {
                        texels[texelZ * width + texelX] = value;
                    }
                }
            }
        }
    }

    private static void StampBlurred(WaterTile tile, float[] texels, int width, int height, float minX, float minZ, float sizeX, float sizeZ)
    {
        int cellsX = tile.CellsX;
        int cellsZ = tile.CellsZ;
        if (cellsX <= 0 || cellsZ <= 0 || tile.Mask.Length < cellsX * cellsZ)
        {
            return;
        }

        // The tile's cells are converted and blurred on their own grid, with sigma scaled by the
        // tile's column count.
        float[] cells = new float[cellsX * cellsZ];
        for (int index = 0; index < cells.Length; index++)
        {
            cells[index] = tile.Mask[index] == 0 ? Land : 0f;
        }

        float sigma = MathF.Max(cellsX * SigmaPerTexel, 0.001f);
        for (int pass = 0; pass < BlurPasses; pass++)
        {
            cells = Blur(cells, cellsX, cellsZ, sigma);
        }

        float left = tile.CentreX - tile.ExtentX * 0.5f;
        float top = tile.CentreZ - tile.ExtentZ * 0.5f;
        // The tile's texel rectangle, at least one texel each way.
        int x0 = Math.Clamp((int)MathF.Floor((left - minX) / sizeX * width), 0, width - 1);
        int z0 = Math.Clamp((int)MathF.Floor((top - minZ) / sizeZ * height), 0, height - 1);
        int x1 = Math.Clamp((int)MathF.Ceiling((left + tile.ExtentX - minX) / sizeX * width), x0 + 1, width);
        int z1 = Math.Clamp((int)MathF.Ceiling((top + tile.ExtentZ - minZ) / sizeZ * height), z0 + 1, height);
        for (int texelZ = z0; texelZ < z1; texelZ++)
        {
            // Maps the texel centre into cell space, shifted by half a cell so an integer v lands
            // on a cell centre; clamping holds border texels to the outer cells.
            float v = Math.Clamp((minZ + (texelZ + 0.5f) / height * sizeZ - top) / tile.ExtentZ * cellsZ - 0.5f, 0f, cellsZ - 1f);
            int row0 = Math.Min((int)v, cellsZ - 1);
            int row1 = Math.Min(row0 + 1, cellsZ - 1);
            float fz = v - row0;
            for (int texelX = x0; texelX < x1; texelX++)
            {
                float u = Math.Clamp((minX + (texelX + 0.5f) / width * sizeX - left) / tile.ExtentX * cellsX - 0.5f, 0f, cellsX - 1f);
                int column0 = Math.Min((int)u, cellsX - 1);
                int column1 = Math.Min(column0 + 1, cellsX - 1);
                float fx = u - column0;
                // Bilinear blend of the four nearest blurred cells: fx 0.25 takes 75% of column0
                // and 25% of column1.
                float near = cells[row0 * cellsX + column0] + (cells[row0 * cellsX + column1] - cells[row0 * cellsX + column0]) * fx;
                float far = cells[row1 * cellsX + column0] + (cells[row1 * cellsX + column1] - cells[row1 * cellsX + column0]) * fx;
                texels[texelZ * width + texelX] = near + (far - near) * fz;
            }
        }
    }

    /// <summary>One pass of a 13-tap diamond Gaussian with clamped edges.</summary>
    private static float[] Blur(float[] source, int width, int height, float sigma)
    {
        // Taps with |dx|+|dy| ≤ 2 come to 1+3+5+3+1 = 13.
        var taps = new List<(int Dx, int Dy, float Weight)>(13);
        float total = 0f;
        float twoSigmaSquared = 2f * sigma * sigma;
        for (int dy = -2; dy <= 2; dy++)
        {
            for (int dx = -2; dx <= 2; dx++)
            {
                if (Math.Abs(dx) + Math.Abs(dy) <= 2)
                {
                    // The centre weight is always exp(0) = 1; at the minimum sigma of 0.001 the
                    // others underflow to 0, so a pass returns its input unchanged.
                    float weight = MathF.Exp(-(dx * dx + dy * dy) / twoSigmaSquared);
                    taps.Add((dx, dy, weight));
                    total += weight;
                }
            }
        }

        float[] result = new float[source.Length];
        // Normalising the weights to sum 1 keeps a uniform area at its value.
        float normalise = total > 1e-8f ? 1f / total : 1f;
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                float sum = 0f;
                foreach ((int dx, int dy, float weight) in taps)
                {
                    // Samples past an edge repeat the edge texel.
                    int sampleX = Math.Clamp(x + dx, 0, width - 1);
                    int sampleY = Math.Clamp(y + dy, 0, height - 1);
                    sum += source[sampleY * width + sampleX] * weight;
                }

                result[y * width + x] = sum * normalise;
            }
        }

        return result;
    }
}
