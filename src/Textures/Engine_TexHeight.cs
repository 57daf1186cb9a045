using System;
using System.Buffers;
using Godot;

namespace Peldelix.Textures;

/// Relief derived from a normal map, for textures that carry no height of
/// their own. The normal's slopes give a gradient field; the height is
/// recovered by solving Poisson's equation with a fixed number of Jacobi
/// passes on a periodic grid.
public static class Engine_TexHeight
{
    private const int Passes = 24;
    private const float MinZ = 0.2f;

    /// Height at the given size, 128-centred, or null when the size is too
    /// small, the map carries too little relief, or the solution is flat.
    public static byte[]? TrySolve(Image normal, int width, int height)
    {
        // Below 4x4 the solver is not run.
        if (width < 4 || height < 4)
        {
            return null;
        }
        // Works on a copy so that the caller's image keeps its mipmaps, compression and size.
        var image = (Image)normal.Duplicate(false);
        image.ClearMipmaps();
        if (image.IsCompressed())
        {
            image.Decompress();
        }
        image.Convert(Image.Format.Rgba8);
        if (image.GetWidth() != width || image.GetHeight() != height)
        {
            // Resample to the requested size.
            image.Resize(width, height, Image.Interpolation.Bilinear);
        }
        byte[] source = image.GetData();
        int count = width * height;
        if (source.Length < count * 4)
        {
            return null;
        }

        ArrayPool<float> pool = ArrayPool<float>.Shared;
        // Rented arrays may be longer than count, and only the first count entries are used. All
        // five go back in the finally on every path, including the null returns.
        float[] gx = pool.Rent(count);
        float[] gy = pool.Rent(count);
        float[] divergence = pool.Rent(count);
        float[] phi = pool.Rent(count);
        float[] next = pool.Rent(count);
        try
        {
            // Slopes from the normal: -n_x/n_z and -n_y/n_z, with n_z rebuilt
            // from x and y and kept off the grazing floor. Count the texels
            // with noticeable slope.
            int relief = 0;
            for (int p = 0; p < count; p++)
            {
                float nx = source[p * 4] / 255f * 2f - 1f;
                float ny = source[p * 4 + 1] / 255f * 2f - 1f;
                // n_z never drops below 0.2, so each slope is at most 5 in size. Example: n_x = 1
                // and n_y = 0 give n_z = 0.2 and a slope of -5.
                float nz = MathF.Sqrt(Math.Max(1f - nx * nx - ny * ny, MinZ * MinZ));
                gx[p] = -nx / nz;
                gy[p] = -ny / nz;
                if (MathF.Sqrt(gx[p] * gx[p] + gy[p] * gy[p]) >= 0.02f)
                {
                    relief++;
                }
            }
            // Fewer than one texel in 50 with a slope of at least 0.02 gives null. Example: a
            // 64x64 map needs at least 82 such texels.
            if (relief * 50 < count)
            {
                return null;
            }

            // Divergence of the gradient, central differences, periodic.
            for (int y = 0; y < height; y++)
            {
                // Indices wrap, so the result tiles without a seam.
                int yDown = ((y - 1 + height) % height) * width;
                int yUp = ((y + 1) % height) * width;
                int row = y * width;
                for (int x = 0; x < width; x++)
                {
                    int xLeft = (x - 1 + width) % width;
                    int xRight = (x + 1) % width;
                    divergence[row + x] = (gx[row + xRight] - gx[row + xLeft]) * 0.5f
                        + (gy[yUp + x] - gy[yDown + x]) * 0.5f;
                }
            }

            // Jacobi passes: phi <- (sum of the four neighbours - div) / 4.
            Array.Clear(phi, 0, count);
            for (int pass = 0; pass < Passes; pass++)
            {
                for (int y = 0; y < height; y++)
                {
                    int yDown = ((y - 1 + height) % height) * width;
                    int yUp = ((y + 1) % height) * width;
                    int row = y * width;
                    for (int x = 0; x < width; x++)
                    {
                        int xLeft = (x - 1 + width) % width;
                        int xRight = (x + 1) % width;
                        next[row + x] =
                            0.25f * (phi[row + xLeft] + phi[row + xRight] + phi[yDown + x] + phi[yUp + x]
                                     - divergence[row + x]);
                    }
                }
                (phi, next) = (next, phi);
            }

            // Range and mean of the solution.
            float minimum = float.MaxValue, maximum = float.MinValue, sum = 0f;
            for (int p = 0; p < count; p++)
            {
                float v = phi[p];
                minimum = MathF.Min(minimum, v);
                maximum = MathF.Max(maximum, v);
                sum += v;
            }
            if (maximum - minimum <= 1e-6f)
            {
                return null;
            }
            float mean = sum / count;
            // Centre on the mean and scale the larger side to fill 127.
            float half = MathF.Max(maximum - mean, mean - minimum);
            float scale = 127f / half;
            var result = new byte[count];
            for (int p = 0; p < count; p++)
            {
                result[p] = (byte)Math.Clamp(MathF.Round(128f + (phi[p] - mean) * scale), 0f, 255f);
            }
            return result;
        }
        finally
        {
            pool.Return(gx);
            pool.Return(gy);
            pool.Return(divergence);
            pool.Return(phi);
            pool.Return(next);
        }
    }
}
