using System.Runtime.CompilerServices;
using Godot;
using SysVec4 = System.Numerics.Vector4;

namespace Peldelix.Physics;

/// <summary>
/// A per-lane comparison result. Each mask lane is set from its own lane only.
/// </summary>
public struct PhysMask
{
    public bool X, Y, Z, W;
    public bool Any => X || Y || Z || W;
}

/// <summary>
/// Four float lanes over System.Numerics.Vector4, with the lane-wise operations the cloth
/// and matrix code use.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
public struct PhysVec4
{
    /// <summary>
    /// This is the only field, so a PhysVec4 has the size and lane order of a Vector4.
    /// </summary>
    public SysVec4 V;

    public PhysVec4(float x, float y, float z, float w) => V = new SysVec4(x, y, z, w);

    public PhysVec4(SysVec4 v) => V = v;

    public float X
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)] get => V.X;
        [MethodImpl(MethodImplOptions.AggressiveInlining)] set => V.X = value;
    }

    public float Y
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)] get => V.Y;
        [MethodImpl(MethodImplOptions.AggressiveInlining)] set => V.Y = value;
    }

    public float Z
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)] get => V.Z;
        [MethodImpl(MethodImplOptions.AggressiveInlining)] set => V.Z = value;
    }

    public float W
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)] get => V.W;
        [MethodImpl(MethodImplOptions.AggressiveInlining)] set => V.W = value;
    }

    /// <summary>
    /// Puts the same value in all four lanes, so one factor can scale a whole row.
    /// </summary>
    public static PhysVec4 Splat(float s) => new PhysVec4(new SysVec4(s));

    public static PhysVec4 Zero => new PhysVec4(SysVec4.Zero);
    public static PhysVec4 One => new PhysVec4(SysVec4.One);

    public static PhysVec4 Add(in PhysVec4 a, in PhysVec4 b) => new PhysVec4(a.V + b.V);

    public static PhysVec4 Sub(in PhysVec4 a, in PhysVec4 b) => new PhysVec4(a.V - b.V);

    public static PhysVec4 Mul(in PhysVec4 a, in PhysVec4 b) => new PhysVec4(a.V * b.V);

    /// <summary>a * c + b, per lane.</summary>
    public static PhysVec4 MAdd(in PhysVec4 a, in PhysVec4 b, in PhysVec4 c)
        => new PhysVec4(a.V * c.V + b.V);

    /// <summary>b - a * c, per lane.</summary>
    public static PhysVec4 NMSub(in PhysVec4 a, in PhysVec4 b, in PhysVec4 c)
        => new PhysVec4(b.V - a.V * c.V);

    /// <summary>The dot product of a's xyz with b, in every lane.</summary>
    public static PhysVec4 MSum3(in PhysVec4 a, in PhysVec4 b)
    {
        // The mask zeroes a's w, so b's w never contributes to the sum.
        return new PhysVec4(new SysVec4(SysVec4.Dot(a.V * XyzMask, b.V)));
    }

    /// <summary>The four-lane dot product, in every lane.</summary>
    public static PhysVec4 MSum4(in PhysVec4 a, in PhysVec4 b)
    {
        return new PhysVec4(new SysVec4(SysVec4.Dot(a.V, b.V)));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float Dot3(in SysVec4 a, in SysVec4 b)
    {
        return SysVec4.Dot(a * XyzMask, b);
    }

    public static PhysVec4 Abs(in PhysVec4 a) => new PhysVec4(SysVec4.Abs(a.V));

    public static PhysVec4 Max(in PhysVec4 a, in PhysVec4 b) => new PhysVec4(SysVec4.Max(a.V, b.V));

    public static PhysVec4 Min(in PhysVec4 a, in PhysVec4 b) => new PhysVec4(SysVec4.Min(a.V, b.V));

    /// <summary>
    /// Any comparison with a NaN lane is false, so CmpEq of a value with itself marks exactly its
    /// non-NaN lanes.
    /// </summary>
    public static PhysMask CmpGe(in PhysVec4 a, in PhysVec4 b) => new PhysMask
        { X = a.V.X >= b.V.X, Y = a.V.Y >= b.V.Y, Z = a.V.Z >= b.V.Z, W = a.V.W >= b.V.W };

    public static PhysMask CmpGt(in PhysVec4 a, in PhysVec4 b) => new PhysMask
        { X = a.V.X > b.V.X, Y = a.V.Y > b.V.Y, Z = a.V.Z > b.V.Z, W = a.V.W > b.V.W };

    public static PhysMask CmpEq(in PhysVec4 a, in PhysVec4 b) => new PhysMask
        { X = a.V.X == b.V.X, Y = a.V.Y == b.V.Y, Z = a.V.Z == b.V.Z, W = a.V.W == b.V.W };

    public static PhysMask And(in PhysMask a, in PhysMask b) =>
        new PhysMask { X = a.X && b.X, Y = a.Y && b.Y, Z = a.Z && b.Z, W = a.W && b.W };

    /// <summary>A set lane selects b's lane, a clear one selects a's.</summary>
    public static PhysVec4 Sel(in PhysVec4 a, in PhysVec4 b, in PhysMask c) => new PhysVec4(
        c.X ? b.V.X : a.V.X, c.Y ? b.V.Y : a.V.Y, c.Z ? b.V.Z : a.V.Z, c.W ? b.V.W : a.V.W);

    /// <summary>A nonzero lane of c selects b's lane, a zero lane (either sign) selects a's.</summary>
    public static PhysVec4 Sel(in PhysVec4 a, in PhysVec4 b, in PhysVec4 c)
    {
        // NaN compares unequal to zero, so a NaN lane of c selects b, while -0 equals 0 and
        // selects a.
        var m = new PhysMask { X = c.V.X != 0f, Y = c.V.Y != 0f, Z = c.V.Z != 0f, W = c.V.W != 0f };
        return Sel(a, b, m);
    }

    /// <summary>a's xyz with b's x as w.</summary>
    public static PhysVec4 KeepXyzTakeW(in PhysVec4 a, in PhysVec4 b)
        => new PhysVec4(a.V.X, a.V.Y, a.V.Z, b.V.X);

    /// <summary>a with its x replaced by b's x.</summary>
    public static PhysVec4 ReplaceX(in PhysVec4 a, in PhysVec4 b) => new PhysVec4(b.V.X, a.V.Y, a.V.Z, a.V.W);

    /// <summary>a with its y replaced by b's x.</summary>
    public static PhysVec4 ReplaceY(in PhysVec4 a, in PhysVec4 b) => new PhysVec4(a.V.X, b.V.X, a.V.Z, a.V.W);

    /// <summary>a with its z replaced by b's x.</summary>
    public static PhysVec4 ReplaceZ(in PhysVec4 a, in PhysVec4 b) => new PhysVec4(a.V.X, a.V.Y, b.V.X, a.V.W);

    /// <summary>Forces .w to zero.</summary>
    public static PhysVec4 MaskXyz(in PhysVec4 a) => new PhysVec4(a.V * XyzMask);

    /// <summary>The cross product of the xyz lanes, w zero.</summary>
    public static PhysVec4 Cross3(in PhysVec4 a, in PhysVec4 b)
    {
        // For (1,0,0) and (0,1,0) this gives (0,0,1). Swapping a and b flips the sign.
        var x = a.V.Y * b.V.Z - a.V.Z * b.V.Y;
        var y = a.V.Z * b.V.X - a.V.X * b.V.Z;
        var z = a.V.X * b.V.Y - a.V.Y * b.V.X;
        return new PhysVec4(x, y, z, 0f);
    }

    /// <summary>1 / sqrt(a), per lane.</summary>
    public static PhysVec4 RSqrtE(in PhysVec4 a) => new PhysVec4(SysVec4.One / SysVec4.SquareRoot(a.V));

    /// <summary>1 / a, per lane.</summary>
    public static PhysVec4 RecipE(in PhysVec4 a) => new PhysVec4(new SysVec4(1f) / a.V);

    /// <summary>
    /// Two Newton steps x' = x*(2 - d*x) on a reciprocal estimate; lanes where the first
    /// step gives NaN keep the estimate.
    /// </summary>
    public static PhysVec4 RefineReciprocal(in PhysVec4 denom, in PhysVec4 est)
    {
        // With denom 4 and estimate 0.2, the first step gives 0.24 and the second 0.2496, closing
        // on 0.25.
        var one = One;
        var t = NMSub(denom, one, est);      // per-lane: 1 - dx
        var next = MAdd(est, est, t);        // per-lane: 2x - dx²
        var t2 = NMSub(denom, one, next);    // per-lane: 1 - dx'
        // Only the first step is tested for NaN, and the second step's result is returned as it
        // is.
        var fp = CmpEq(next, next);          // per-lane: NaN detect
        var second = MAdd(next, next, t2);   // per-lane: 2x' - dx'²
        var mixed = Sel(est, second, fp);    // per-lane: keep est where NaN
        return mixed;
    }

    /// <summary>The xyz lanes as a Godot vector.</summary>
    public Vector3 ToVector3() => new Vector3(V.X, V.Y, V.Z);

    public static PhysVec4 FromVector3(Vector3 v, float w) => new PhysVec4(v.X, v.Y, v.Z, w);

    /// <summary>
    /// Multiplying by this zeroes w for finite values, which MSum3, Dot3 and MaskXyz rely on.
    /// </summary>
    public static readonly SysVec4 XyzMask = new SysVec4(1f, 1f, 1f, 0f);
}
