using System;
using Godot;

namespace Peldelix.Lighting
{
    /// <summary>
    /// The light-probe field sampler. It holds one of two datasets: a probe set whose probes are
    /// enclosed by convex plane cells, or a lattice of root cells, each descending a kd-tree
    /// whose leaves blend eight corner values taken from four banks. The probe set takes
    /// precedence when present.
    /// </summary>
    public sealed class LightProbeField
    {
        /// <summary>Denominator floor of the distance kernels.</summary>
        public const float DistanceEpsilon = 0.00001f;

        /// <summary>L0 spherical-harmonic basis constant.</summary>
        public const float ShL0Basis = 0.2820948f;

        /// <summary>Coefficients per probe in the probe-set format.</summary>
        public const int ShCoefficients = 9;

        /// <summary>Lattice origin in world space.</summary>
        public Vector3 Origin { get; set; }

        /// <summary>Lattice bounds extent.</summary>
        public Vector3 BoundsSize { get; set; }

        /// <summary>World extent of one lattice unit per axis; a root cell spans 32 units.</summary>
        public Vector3 CellExtent { get; set; }

        /// <summary>
        /// Root-cell counts per axis; they clamp lattice coordinates and build root keys.
        /// </summary>
        public int DimX { get; set; }
        public int DimY { get; set; }
        public int DimZ { get; set; }
        public int MaxInternalDepth { get; set; }
        public int ShBands { get; set; }

        /// <summary>Probe positions of the probe set.</summary>
        public Vector3[] ProbePositions { get; set; } = Array.Empty<Vector3>();

        /// <summary>Probe count × <see cref="ShCoefficients"/> RGB coefficients.</summary>
        public Vector3[] ProbeCoefficients { get; set; } = Array.Empty<Vector3>();

        /// <summary>Per-cell plane sets: ax + by + cz + w ≥ 0 for every plane is inside the cell.</summary>
        public Vector4[][] CellPlanes { get; set; } = Array.Empty<Vector4[]>();

        /// <summary>Per-cell neighbour indices whose probes are blended with the owning cell's probe.</summary>
        public int[][] CellLinks { get; set; } = Array.Empty<int[]>();
        /// <summary>
        /// Half-open box: a point on the max face is outside and gets a zero sample.
        /// </summary>
        public Vector3 CellBoundsMin { get; set; }
        public Vector3 CellBoundsMax { get; set; }
        /// <summary>
        /// Needs coefficients and at least two plane sets; otherwise sampling falls back to the
        /// lattice.
        /// </summary>
        public bool HasCells => ProbeCoefficients.Length > 0 && CellPlanes.Length > 1;

        /// <summary>True when a sampleable dataset is present.</summary>
        public bool HasData => HasCells || (RootPairKeys.Length > 0 && Banks.Length == 4 && Banks[0].Length > 0 &&
                                            DimX > 0 && DimY > 0 && DimZ > 0);

        /// <summary>Root index → first slot in <see cref="LevelOffsets"/>.</summary>
        public uint[] RootLevelStart { get; set; } = Array.Empty<uint>();

        /// <summary>Per-level node offset into <see cref="NodeDescriptors"/>.</summary>
        public uint[] LevelOffsets { get; set; } = Array.Empty<uint>();

        /// <summary>Root index → first node descriptor index.</summary>
        public uint[] RootNodeStart { get; set; } = Array.Empty<uint>();

        /// <summary>int16 node descriptors: N ≥ 0 = first-child offset within the next level;
        /// N &lt; 0 = leaf -N-1 past the root's first leaf.</summary>
        public short[] NodeDescriptors { get; set; } = Array.Empty<short>();

        /// <summary>Root index → first leaf index.</summary>
        public uint[] RootLeafStart { get; set; } = Array.Empty<uint>();

        /// <summary>32 bytes per leaf: four bank-index bytes for each of eight corners.</summary>
        public byte[] Leaves { get; set; } = Array.Empty<byte>();

        /// <summary>Four banks of decoded Vector3 values, one per band.</summary>
        public Vector3[][] Banks { get; set; } = { Array.Empty<Vector3>(), Array.Empty<Vector3>(), Array.Empty<Vector3>(), Array.Empty<Vector3>() };

        /// <summary>Root cell keys (ix + DimX·iy + DimX·DimY·iz), sorted for binary search.</summary>
        public int[] RootPairKeys { get; set; } = Array.Empty<int>();

        /// <summary>Root index matching each key.</summary>
        public int[] RootPairIds { get; set; } = Array.Empty<int>();

        /// <summary>World position → blended sample (four coefficients per colour channel),
        /// from the probe-set cells when present, otherwise from the lattice.</summary>
        public ProbeSample Sample(Vector3 world)
        {
            var result = default(ProbeSample);
            if (!HasData) return result;
            if (HasCells) return SampleCells(world);
            // A root cell spans 32 lattice units. Example: extent 0.5 gives 16 world units per
            // root cell.
            float cellX = CellExtent.X * 32f;
            float cellY = CellExtent.Y * 32f;
            float cellZ = CellExtent.Z * 32f;
            // Guards the divisions below against zero or negative extents.
            if (cellX <= 0 || cellY <= 0 || cellZ <= 0) return result;
            // Points outside the lattice snap to the edge root cell. Example: origin 0, cell 16, X
            // 40 gives 2, clamped to 1 when DimX is 2.
            int ix = Clamp((int)MathF.Floor((world.X - Origin.X) / cellX), DimX);
            int iy = Clamp((int)MathF.Floor((world.Y - Origin.Y) / cellY), DimY);
            int iz = Clamp((int)MathF.Floor((world.Z - Origin.Z) / cellZ), DimZ);
            // Example: DimX 4, DimY 3, ix 1, iy 2, iz 1 gives 1 + 8 + 12 = 21.
            int key = ix + DimX * iy + DimX * DimY * iz;
            int root = FindRoot(key);
            if (root < 0) return result;
            var mins = new int[3];
            // Descent starts with the whole root cell, 0..32 lattice units per axis.
            var maxs = new[] { 32, 32, 32 };
            Descend(world, ix, iy, iz, root, 0, mins, maxs, 0, ref result);
            return result;
        }

        /// <summary>Returns the normalised colour of the L0 term and its energy (L0·basis,
        /// capped at 16); black with zero energy when there is no light.</summary>
        public Color AmbientAt(Vector3 world, out float energy)
        {
            ProbeSample sample = Sample(world);
            // Negative L0 energy is clamped to zero per channel.
            float er = MathF.Max(sample.R.X * ShL0Basis, 0.0f);
            float eg = MathF.Max(sample.G.X * ShL0Basis, 0.0f);
            float eb = MathF.Max(sample.B.X * ShL0Basis, 0.0f);
            float m = MathF.Max(MathF.Max(er, eg), eb);
            // Below this threshold the colour would be unstable, so black with zero energy is
            // returned.
            if (m <= 0.0001f) { energy = 0.0f; return new Color(0.0f, 0.0f, 0.0f, 1.0f); }
            // The colour is each channel over the largest, so the brightest channel is 1. Example:
            // L0 red 2, green 1, blue 0 gives colour (1, 0.5, 0) and energy about 0.564.
            energy = MathF.Min(m, 16.0f);
            return new Color(Math.Clamp(er / m, 0.0f, 1.0f), Math.Clamp(eg / m, 0.0f, 1.0f), Math.Clamp(eb / m, 0.0f, 1.0f), 1.0f);
        }

        /// <summary>Recurses the kd-tree from the root: a non-negative descriptor splits the
        /// current bounds at their centre and continues into the child on the point's side; a
        /// negative descriptor indexes a leaf whose eight corners are blended.</summary>
        private void Descend(Vector3 p, int cx, int cy, int cz, int root, int depth, int[] mins, int[] maxs,
                             int selector, ref ProbeSample sample)
        {
            // The selector is a node index relative to the root's first node; out-of-range slots
            // leave the sample at zero.
            long nodeSlot = RootNodeStart[root] + selector;
            if (nodeSlot < 0 || nodeSlot >= NodeDescriptors.Length) return;
            short descriptor = NodeDescriptors[nodeSlot];
            if (descriptor >= 0)
            {
                Vector3 boundMin = CornerWorld(cx, cy, cz, mins[0], mins[1], mins[2]);
                Vector3 halfSize = (CornerWorld(cx, cy, cz, maxs[0], maxs[1], maxs[2]) - boundMin) * 0.5f;
                Vector3 center = boundMin + halfSize;
                // Octant bits are X 1, Y 2, Z 4. A point exactly on the centre goes to the upper
                // half.
                int bits = (p.X >= center.X ? 1 : 0) | (p.Y >= center.Y ? 2 : 0) | (p.Z >= center.Z ? 4 : 0);
                var cmins = new[] { mins[0], mins[1], mins[2] };
                var cmaxs = new[] { maxs[0], maxs[1], maxs[2] };
                // Widths halve in whole lattice units: from 32 the halves are 16, 8, 4, 2, 1.
                int half0 = (maxs[0] - mins[0]) >> 1, half1 = (maxs[1] - mins[1]) >> 1,
                    half2 = (maxs[2] - mins[2]) >> 1;
                if ((bits & 1) != 0) cmins[0] += half0; else cmaxs[0] = mins[0] + half0;
                if ((bits & 2) != 0) cmins[1] += half1; else cmaxs[1] = mins[1] + half1;
                if ((bits & 4) != 0) cmins[2] += half2; else cmaxs[2] = mins[2] + half2;
                long levelSlot = RootLevelStart[root] + depth;
                if (levelSlot < 0 || levelSlot >= LevelOffsets.Length) return;
                // The eight children of a node are consecutive, ordered by octant bits.
                int child = (int)LevelOffsets[levelSlot] + descriptor + bits;
                Descend(p, cx, cy, cz, root, depth + 1, cmins, cmaxs, child, ref sample);
                return;
            }
            // Leaf: blend the eight corner values.
            long leafIndex = RootLeafStart[root] - descriptor - 1;
            long leafBase = leafIndex * 32L;
            if (leafIndex < 0 || leafBase + 32 > Leaves.Length) return;
            var sums = new[] { new float[4], new float[4], new float[4] };
            var summed = 0f;
            for (int corner = 0; corner < 8; corner++)
            {
                // Corner bits use the same X 1, Y 2, Z 4 encoding as the split.
                int px = (corner & 1) != 0 ? maxs[0] : mins[0];
                int py = (corner & 2) != 0 ? maxs[1] : mins[1];
                int pz = (corner & 4) != 0 ? maxs[2] : mins[2];
                Vector3 d = CornerWorld(cx, cy, cz, px, py, pz) - p;
                // Weight falls off with the fourth power of the corner distance.
                float distanceSquared = d.X * d.X + d.Y * d.Y + d.Z * d.Z;
                // Example: a corner 2 units away has distance squared 4 and weight 1/16. At a
                // corner the weight is capped at 1/epsilon.
                float weight = 1.0f / MathF.Max(DistanceEpsilon, distanceSquared * distanceSquared);
                for (int band = 0; band < 4; band++)
                {
                    byte bankIndex = Leaves[leafBase + corner * 4 + band];
                    var bank = Banks[band];
                    // An out-of-range bank index drops that band's value, but the corner's weight
                    // still counts in the total.
                    if (bankIndex >= bank.Length) continue;
                    Vector3 value = bank[bankIndex];
                    sums[0][band] += weight * value.X;
                    sums[1][band] += weight * value.Y;
                    sums[2][band] += weight * value.Z;
                }
                summed += weight;
            }
            if (summed <= 0f) return;
            float inv = 1.0f / summed;
            // Vector components follow band order: X is band 0 through W band 3.
            sample.R = new Vector4(sums[0][0] * inv, sums[0][1] * inv, sums[0][2] * inv, sums[0][3] * inv);
            sample.G = new Vector4(sums[1][0] * inv, sums[1][1] * inv, sums[1][2] * inv, sums[1][3] * inv);
            sample.B = new Vector4(sums[2][0] * inv, sums[2][1] * inv, sums[2][2] * inv, sums[2][3] * inv);
        }

        /// <summary>Probe-set sampling: locates the first cell whose planes contain the point,
        /// blends its probe and its linked neighbours' probes inverse-squared, and normalises.</summary>
        private ProbeSample SampleCells(Vector3 p)
        {
            var result = default(ProbeSample);
            if (p.X < CellBoundsMin.X || p.X >= CellBoundsMax.X ||
                p.Y < CellBoundsMin.Y || p.Y >= CellBoundsMax.Y ||
                p.Z < CellBoundsMin.Z || p.Z >= CellBoundsMax.Z) return result;
            int owner = -1;
            // Cells are tested in index order and the first containing one wins. Plane-less cells
            // are skipped because they would contain every point.
            for (int c = 0; c < CellPlanes.Length; c++)
            {
                var planes = CellPlanes[c];
                if (planes.Length == 0) continue;
                bool inside = true;
                foreach (var q in planes)
                    if (q.X * p.X + q.Y * p.Y + q.Z * p.Z + q.W < 0) { inside = false; break; }
                if (inside) { owner = c; break; }
            }
            if (owner < 0) return result;
            // Blend the owner's probe with each linked neighbour's probe, then normalise.
            var accR = Vector4.Zero; var accG = Vector4.Zero; var accB = Vector4.Zero;
            float summed = 0f;
            // The cell index doubles as the probe index: cell c owns probe c.
            AccumulateProbe(owner, p, ref accR, ref accG, ref accB, ref summed);
            if (owner < CellLinks.Length)
                foreach (int other in CellLinks[owner])
                    if (other >= 0 && other != owner)
                        AccumulateProbe(other, p, ref accR, ref accG, ref accB, ref summed);
            if (summed <= 0f) return result;
            float invSum = 1.0f / summed;
            result.R = accR * invSum;
            result.G = accG * invSum;
            result.B = accB * invSum;
            return result;
        }

        private void AccumulateProbe(int probe, Vector3 p, ref Vector4 r, ref Vector4 g, ref Vector4 b, ref float summed)
        {
            // Only the first four of the nine coefficients per probe are blended.
            int baseIndex = probe * ShCoefficients;
            if (probe < 0 || probe >= ProbePositions.Length || baseIndex + 3 >= ProbeCoefficients.Length) return;
            Vector3 d = ProbePositions[probe] - p;
            // Inverse-square weight. Example: a probe 2 units away weighs 0.25.
            float weight = 1.0f / MathF.Max(d.X * d.X + d.Y * d.Y + d.Z * d.Z, DistanceEpsilon);
            var l0 = ProbeCoefficients[baseIndex];
            var l1a = ProbeCoefficients[baseIndex + 1];
            var l1b = ProbeCoefficients[baseIndex + 2];
            var l1c = ProbeCoefficients[baseIndex + 3];
            r += new Vector4(l0.X, l1a.X, l1b.X, l1c.X) * weight;
            g += new Vector4(l0.Y, l1a.Y, l1b.Y, l1c.Y) * weight;
            b += new Vector4(l0.Z, l1a.Z, l1b.Z, l1c.Z) * weight;
            summed += weight;
        }

        /// <summary>
        /// Example: origin 0, extent 1, root x 1 and local x 16 gives X = 48.
        /// </summary>
        private Vector3 CornerWorld(int cx, int cy, int cz, int lx, int ly, int lz) =>
            new Vector3(Origin.X + CellExtent.X * (32 * cx + lx),
                        Origin.Y + CellExtent.Y * (32 * cy + ly),
                        Origin.Z + CellExtent.Z * (32 * cz + lz));

        /// <summary>
        /// Lower-bound binary search; it requires RootPairKeys sorted ascending.
        /// </summary>
        private int FindRoot(int key)
        {
            int lo = 0, hi = RootPairKeys.Length;
            while (lo < hi)
            {
                int mid = lo + (hi - lo) / 2;
                if (RootPairKeys[mid] < key) lo = mid + 1; else hi = mid;
            }
            if (lo >= RootPairKeys.Length || RootPairKeys[lo] != key) return -1;
            int root = RootPairIds[lo];
            // Root ids outside RootNodeStart are treated as missing.
            return root >= 0 && root < RootNodeStart.Length ? root : -1;
        }

        /// <summary>
        /// Maps into 0..dim-1; dim is at least 1 whenever HasData holds.
        /// </summary>
        private static int Clamp(int value, int dim) => value < 0 ? 0 : (value < dim ? value : dim - 1);
    }
}
