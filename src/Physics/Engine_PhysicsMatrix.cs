using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using SysVec4 = System.Numerics.Vector4;

namespace Peldelix.Physics;

/// <summary>
/// 4x4 float matrix with row-vector convention. R0..R3 are rows; transforms
/// apply on the left: v' = v * M, with translation in R3.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct PhysMat4
{
    /// <summary>
    /// With sequential layout the sixteen floats sit row by row, R0 first.
    /// </summary>
    public PhysVec4 R0;
    public PhysVec4 R1;
    public PhysVec4 R2;
    public PhysVec4 R3;

    public PhysVec4 this[int row]
    {
        // Any row other than 0, 1 or 2, negatives included, reads or writes R3.
        get => row switch { 0 => R0, 1 => R1, 2 => R2, _ => R3 };
        set { switch (row) { case 0: R0 = value; break; case 1: R1 = value; break; case 2: R2 = value; break; default: R3 = value; break; } }
    }
}

/// <summary>
/// Matrix helpers for PhysMat4: identity, transpose, affine inverse, products, blending,
/// column extraction and point and direction transforms.
/// </summary>
public static class Engine_PhysicsMatrix
{
    public static PhysMat4 Identity()
    {
        var m = new PhysMat4();
        LoadIdentity(ref m);
        return m;
    }

    public static void LoadIdentity(ref PhysMat4 m)
    {
        m.R0 = new PhysVec4(1, 0, 0, 0);
        m.R1 = new PhysVec4(0, 1, 0, 0);
        m.R2 = new PhysVec4(0, 0, 1, 0);
        m.R3 = new PhysVec4(0, 0, 0, 1);
    }

    /// <summary>Identity with the translation's xyz in R3 and w = 1.</summary>
    public static void LoadIdentityTranslation(ref PhysMat4 m, in PhysVec4 translation)
    {
        LoadIdentity(ref m);
        // The translation's own w is discarded, so R3.w is always 1.
        m.R3 = PhysVec4.KeepXyzTakeW(translation, PhysVec4.One);
    }

    public static void Transpose(ref PhysMat4 outMatrix,
        in PhysVec4 a, in PhysVec4 b, in PhysVec4 c, in PhysVec4 d)
    {
        // a to d become columns, so passing a matrix's rows transposes it.
        outMatrix.R0 = new PhysVec4(a.X, b.X, c.X, d.X);
        outMatrix.R1 = new PhysVec4(a.Y, b.Y, c.Y, d.Y);
        outMatrix.R2 = new PhysVec4(a.Z, b.Z, c.Z, d.Z);
        outMatrix.R3 = new PhysVec4(a.W, b.W, c.W, d.W);
    }

    /// <summary>
    /// Inverse of an affine transform whose rotation rows are orthogonal: each row is
    /// divided by its squared length, the translation is carried into the w lanes, and the
    /// result transposed.
    /// </summary>
    public static void AffineInverse(ref PhysMat4 outMatrix, in PhysMat4 src)
    {
        // Dividing by the squared length inverts the row's scale, so a row (2,0,0) becomes
        // (0.5,0,0). A zero-length row gives infinite lanes.
        PhysVec4 a = PhysVec4.Mul(src.R0, PhysVec4.RecipE(PhysVec4.MSum3(src.R0, src.R0)));
        PhysVec4 b = PhysVec4.Mul(src.R1, PhysVec4.RecipE(PhysVec4.MSum3(src.R1, src.R1)));
        PhysVec4 c = PhysVec4.Mul(src.R2, PhysVec4.RecipE(PhysVec4.MSum3(src.R2, src.R2)));
        PhysVec4 d = new PhysVec4(0f, 0f, 0f, 1f);

        // Each w lane is minus the translation dotted with that scaled row. With R0 (2,0,0) and R3
        // (4,0,0), t is 2 and a.W is -2, so after the transpose x maps to 0.5x - 2, undoing x' =
        // 2x + 4.
        PhysVec4 t = PhysVec4.MSum3(src.R3, a); a.W = -t.X;
        t = PhysVec4.MSum3(src.R3, b); b.W = -t.X;
        t = PhysVec4.MSum3(src.R3, c); c.W = -t.X;

        // Every source row has been read by this point, before outMatrix is written.
        Transpose(ref outMatrix, a, b, c, d);
    }

    /// <summary>In-place AffineInverse; the copy keeps the source intact while m is written.</summary>
    public static void FastAffineInverse(ref PhysMat4 m)
    {
        var src = m;
        AffineInverse(ref m, src);
    }

    public static void Columns(in PhysMat4 m, out PhysVec4 c0, out PhysVec4 c1, out PhysVec4 c2, out PhysVec4 c3)
    {
        c0 = new PhysVec4(m.R0.X, m.R1.X, m.R2.X, m.R3.X);
        c1 = new PhysVec4(m.R0.Y, m.R1.Y, m.R2.Y, m.R3.Y);
        c2 = new PhysVec4(m.R0.Z, m.R1.Z, m.R2.Z, m.R3.Z);
        c3 = new PhysVec4(m.R0.W, m.R1.W, m.R2.W, m.R3.W);
    }

    /// <summary>outMatrix = a * b: each row of a dotted with b's columns.</summary>
    public static void Multiply(ref PhysMat4 outMatrix, in PhysMat4 a, in PhysMat4 b)
    {
        // b's columns are copied before any write, and row i of a is read before row i is written.
        // This lets outMatrix be the same matrix as a or b.
        Columns(b, out var c0, out var c1, out var c2, out var c3);

        for (int i = 0; i < 4; i++)
        {
            var row = a[i];
            outMatrix[i] = new PhysVec4(
                PhysVec4.MSum4(row, c0).X,
                PhysVec4.MSum4(row, c1).X,
                PhysVec4.MSum4(row, c2).X,
                PhysVec4.MSum4(row, c3).X);
        }
    }

    /// <summary>Row-wise a + (b - a) * t.</summary>
    public static void Lerp(ref PhysMat4 outMatrix, in PhysMat4 a, in PhysMat4 b, float t)
    {
        var weight = PhysVec4.Splat(t);
        for (int i = 0; i < 4; i++)
        {
            var bi = b[i];
            var ai = a[i];
            var diff = PhysVec4.Sub(bi, ai);
            // This computes diff * t + ai. A t outside 0..1 extrapolates rather than clamps.
            outMatrix[i] = PhysVec4.MAdd(diff, ai, weight);
        }
    }

    /// <summary>p with w = 1, multiplied by m; all four result lanes are kept.</summary>
    public static void TransformHomogeneous(ref PhysVec4 p, in PhysMat4 m)
    {
        // w is forced to 1 so that R3's translation is added to the point.
        var point = PhysVec4.KeepXyzTakeW(p, PhysVec4.One);
        Columns(m, out var c0, out var c1, out var c2, out var c3);
        p = new PhysVec4(
            PhysVec4.MSum4(point, c0).X,
            PhysVec4.MSum4(point, c1).X,
            PhysVec4.MSum4(point, c2).X,
            PhysVec4.MSum4(point, c3).X);
    }

    /// <summary>The point moved by m, w cleared.</summary>
    public static PhysVec4 TransformPoint(in PhysMat4 m, in PhysVec4 localPoint)
    {
        var point = localPoint;
        TransformHomogeneous(ref point, m);
        return PhysVec4.MaskXyz(point);
    }

    /// <summary>The direction turned by m's rotation rows, without translation, w cleared.</summary>
    public static PhysVec4 TransformDirection(in PhysMat4 m, in PhysVec4 localDir)
    {
        // R3 is never read, so translation does not apply and the result is x*R0 + y*R1 + z*R2.
        var z = PhysVec4.Mul(m.R2, PhysVec4.Splat(localDir.Z));
        var yz = PhysVec4.MAdd(PhysVec4.Splat(localDir.Y), z, m.R1);
        var xyz = PhysVec4.MAdd(PhysVec4.Splat(localDir.X), yz, m.R0);
        return PhysVec4.MaskXyz(xyz);
    }

    /// <summary>A Godot transform as rows: the basis axes in R0..R2, the origin in R3.</summary>
    public static PhysMat4 FromTransform3D(Godot.Transform3D transform)
    {
        // Each basis axis becomes a row, so v * M applies them under the row-vector convention.
        Godot.Basis basis = transform.Basis;
        Godot.Vector3 origin = transform.Origin;
        return new PhysMat4
        {
            R0 = new PhysVec4(basis.X.X, basis.X.Y, basis.X.Z, 0f),
            R1 = new PhysVec4(basis.Y.X, basis.Y.Y, basis.Y.Z, 0f),
            R2 = new PhysVec4(basis.Z.X, basis.Z.Y, basis.Z.Z, 0f),
            R3 = new PhysVec4(origin.X, origin.Y, origin.Z, 1f),
        };
    }

    /// <summary>The first three columns of m.</summary>
    public static void SkinRows(in PhysMat4 m, out PhysVec4 row0, out PhysVec4 row1, out PhysVec4 row2)
        => Columns(m, out row0, out row1, out row2, out _);

    /// <summary>
    /// A 3x4 block of twelve floats, three rows of rotation with the translation in each
    /// row's fourth float, turned into the row-vector convention.
    /// </summary>
    public static PhysMat4 FromFile3x4(System.ReadOnlySpan<float> f) => new()
    {
        R0 = new PhysVec4(f[0], f[4], f[8],  0f),
        R1 = new PhysVec4(f[1], f[5], f[9],  0f),
        R2 = new PhysVec4(f[2], f[6], f[10], 0f),
        R3 = new PhysVec4(f[3], f[7], f[11], 1f),
    };
}
