namespace Peldelix.Level;

/// <summary>Finite world surface from level heightfields. These values are the authoritative ground.</summary>
public sealed class Engine_LandscapeGround
{
    private readonly List<GhfHeights> _grids = new();

    public int GridCount => _grids.Count;

    /// <summary>
    /// Grids without at least one cell, or with non-positive spacing, are dropped, so TryHeight
    /// never divides by zero or indexes past a row.
    /// </summary>
    public void Add(GhfHeights grid)
    {
        if (grid.Width > 1 && grid.Height > 1 && grid.Spacing > 0) _grids.Add(grid);
    }

    /// <summary>Bilinear world height at X/Z (cell centred, GHF convention), with no collider state and no guess.</summary>
    public bool TryHeight(float x, float z, out float height)
    {
        // The first grid that covers the point wins, so the order of Add decides priority where
        // grids overlap.
        foreach (var grid in _grids)
        {
            var fx = (x - grid.OriginX) / grid.Spacing;
            var fz = (z - grid.OriginZ) / grid.Spacing;
            if (fx < 0 || fz < 0 || fx > grid.Width - 1 || fz > grid.Height - 1) continue;

            // On the far edge fx equals Width - 1, and clamping ix to Width - 2 gives tx = 1, so
            // the last column is still reached. Example: Width 4 and fx 3 give ix 2 and tx 1.
            var ix = Math.Min((int)fx, grid.Width - 2);
            var iz = Math.Min((int)fz, grid.Height - 2);
            var tx = fx - ix;
            var tz = fz - iz;
            var v = grid.Values;
            var row0 = iz * grid.Width;
            var row1 = row0 + grid.Width;
            var along0 = v[row0 + ix] + (v[row0 + ix + 1] - v[row0 + ix]) * tx;
            var along1 = v[row1 + ix] + (v[row1 + ix + 1] - v[row1 + ix]) * tx;
            height = along0 + (along1 - along0) * tz;
            return true;
        }

        height = 0;
        return false;
    }

    /// <summary>
    /// Count enabled water cells whose world ground is absent or below the water table.
    /// <paramref name="firstOnly"/> stops at the first defect.
    /// </summary>
    public int OpenCells(WaterBody body, bool firstOnly, out int waterCells)
    {
        var open = 0;
        waterCells = 0;
        foreach (var tile in body.Tiles)
        {
            // Tiles whose mask is shorter than their cell count are skipped and add nothing to
            // waterCells.
            if (tile.CellsX <= 0 || tile.CellsZ <= 0 || tile.Mask.Length < tile.CellsX * tile.CellsZ)
                continue;

            var stepX = tile.ExtentX / tile.CellsX;
            var stepZ = tile.ExtentZ / tile.CellsZ;
            var minX = tile.CentreX - tile.ExtentX * 0.5f;
            var minZ = tile.CentreZ - tile.ExtentZ * 0.5f;
            for (var cz = 0; cz < tile.CellsZ; cz++)
            {
                for (var cx = 0; cx < tile.CellsX; cx++)
                {
                    if (tile.Mask[cz * tile.CellsX + cx] == 0) continue;
                    waterCells++;
                    // Samples each water cell at its centre.
                    var wx = minX + (cx + 0.5f) * stepX;
                    var wz = minZ + (cz + 0.5f) * stepZ;
                    // A cell is open when no ground covers it as well as when the ground lies
                    // below the water base.
                    if (!TryHeight(wx, wz, out var ground) || ground < body.BaseHeight)
                    {
                        open++;
                        if (firstOnly) return open;
                    }
                }
            }
        }
        return open;
    }
}
