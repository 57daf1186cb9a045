using System.Collections.Generic;

namespace Peldelix.Level
{
    /// <summary>
    /// Meshes one <see cref="WaterBody"/> (its authored tiles) into quads.
    /// </summary>
    public static class Engine_WaterMesh
    {
        /// <summary>
        /// A tile whose vertex grid would exceed this count is skipped rather than meshed.
        /// </summary>
        private const long MaxVerticesPerTile = 1_200_000;

        /// <summary>
        /// Builds one body's quads at its base height. Water is flat: every vertex is
        /// at the body's base height, with an upward normal.
        ///
        /// <para>The UVs are the vertex's own world XZ.</para>
        ///
        /// <para><paramref name="fullPatches"/> fills every cell of each tile, ignoring the
        /// tile's mask, on a grid coarsened to at most one cell per 5 units of extent.
        /// Returns null when no quad was produced.</para>
        /// </summary>
        public static TerrainMesh BuildBody(WaterBody body, bool fullPatches = false)
        {
            List<float> pos = new List<float>();
            List<float> nrm = new List<float>();
            List<float> uvs = new List<float>();
            List<int> idx = new List<int>();
            // A non-finite base height falls back to 0, so every vertex, MinHeight and MaxHeight
            // stay finite.
            float surface = float.IsFinite(body.BaseHeight) ? body.BaseHeight : 0f;

            foreach (WaterTile tile in body.Tiles)
            {
                // At least one cell per axis, so the divisions by cx and cz below never divide by
                // zero.
                int cx = System.Math.Max(tile.CellsX, 1);
                int cz = System.Math.Max(tile.CellsZ, 1);
                if (fullPatches)
                {
                    // Example: CellsX 64 and ExtentX 100 give min(64, 20) = 20, then 19 cells. An
                    // extent under 10 gives 2 − 1 = 1 cell. The result is always at least 1.
                    cx = System.Math.Max(2, System.Math.Min(cx, (int)(System.Math.Abs(tile.ExtentX) * 0.2f))) - 1;
                    cz = System.Math.Max(2, System.Math.Min(cz, (int)(System.Math.Abs(tile.ExtentZ) * 0.2f))) - 1;
                }
                // `long` arithmetic keeps the vertex count from overflowing before the cap is checked.
                if ((long)(cx + 1) * (cz + 1) > MaxVerticesPerTile)
                {
                    continue;
                }

                float halfW = System.Math.Abs(tile.ExtentX) * 0.5f;
                float halfH = System.Math.Abs(tile.ExtentZ) * 0.5f;
                float minX = tile.CentreX - halfW, maxX = tile.CentreX + halfW;
                float minZ = tile.CentreZ - halfH, maxZ = tile.CentreZ + halfH;

                // This tile's first vertex index (three floats per vertex). Tiles share one
                // buffer, so every index is offset by it.
                int baseVert = pos.Count / 3;
                for (int vz = 0; vz <= cz; vz++)
                {
                    float tz = (float)vz / cz;
                    float z = minZ + (maxZ - minZ) * tz;
                    for (int vx = 0; vx <= cx; vx++)
                    {
                        float tx = (float)vx / cx;
                        float x = minX + (maxX - minX) * tx;
                        pos.Add(x); pos.Add(surface); pos.Add(z);
                        nrm.Add(0f); nrm.Add(1f); nrm.Add(0f);
                        // UVs are world XZ rather than 0..1, so a texture lines up across
                        // neighbouring tiles.
                        uvs.Add(x); uvs.Add(z);
                    }
                }

                int w = cx + 1;
                for (int mz = 0; mz < cz; mz++)
                {
                    for (int mx = 0; mx < cx; mx++)
                    {
                        // The mask is indexed with the cell count from before any coarsening.
                        // fullPatches skips the mask, so the coarsened grid never reaches it.
                        if (!fullPatches && !IsActive(tile, cx, mx, mz)) continue;
                        int v00 = baseVert + mz * w + mx;
                        int v10 = v00 + 1;
                        int v01 = baseVert + (mz + 1) * w + mx;
                        int v11 = v01 + 1;
                        // Both triangles share the v00–v11 diagonal and use the same winding. Keep
                        // them consistent so the whole quad faces one way.
                        idx.Add(v00); idx.Add(v11); idx.Add(v10);
                        idx.Add(v00); idx.Add(v01); idx.Add(v11);
                    }
                }
            }

            // Tiles whose cells were all masked out still add vertices, but with no indices the
            // body yields null.
            if (idx.Count == 0) return null;

            // Width and Height are 0 because the mesh is a list of tiles rather than one grid.
            return new TerrainMesh
            {
                Width = 0,
                Height = 0,
                Positions = pos.ToArray(),
                Normals = nrm.ToArray(),
                Uvs = uvs.ToArray(),
                Indices = idx.ToArray(),
                MinHeight = surface,
                MaxHeight = surface,
            };
        }

        private static bool IsActive(WaterTile tile, int cellsX, int mx, int mz)
        {
            // An empty mask means every cell is active.
            if (tile.Mask.Length == 0) return true;
            // One byte per cell, row-major with stride cellsX: cellsX 10, mx 3, mz 2 reads byte
            // 23. A byte past the end counts as inactive.
            long byteIndex = (long)mz * cellsX + mx;
            return byteIndex < tile.Mask.Length && tile.Mask[byteIndex] != 0;
        }
    }
}
