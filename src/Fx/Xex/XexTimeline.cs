using System.Collections.Generic;

namespace Peldelix.Fx.Xex;

/// <summary>
/// Scalar timeline over a 10-entry sample grid.
/// Eval(frame) = lerp(Samples[clamp(a)], Samples[clamp(a+1)], d - clamp(a))
/// where d = (frame - StartSecs) * InvStep10, a = Fctiwz(d) and clamp
/// limits to 0..9; without samples it returns DefVal.
/// </summary>
public sealed class XexScalarTimeline
{
    public bool  Present;
    public List<XexScalarKey> Keys = new();

    /// <summary>Uniform sample grid (see class summary).</summary>
    public float   InvStep10;
    public float   StartSecs = -1;    // -1 = no grid
    public float[] Samples   = System.Array.Empty<float>();

    public uint MarkerVersion;
    public bool HadMarker;
    public bool HasSamples;
    public float DefVal;

    public float Eval(int frame)
    {
        // Without samples, StartSecs and InvStep10 are never read.
        if (!HasSamples) return DefVal;
        float d = (frame - StartSecs) * InvStep10;
        int a = XexConst.Fctiwz(d);
        // Once HasSamples is set, Samples needs at least 10 entries, because the indices run from
        // 0 to 9.
        a = System.Math.Max(a, 0);
        a = System.Math.Min(a, 9);
        int b = XexConst.Fctiwz(d) + 1;              // hi from the same Fctiwz result
        b = System.Math.Max(b, 0);
        b = System.Math.Min(b, 9);
        // frac comes from the clamped a. Past the end, both a and b become 9, so their difference
        // is zero and the result holds at Samples[9]. If Fctiwz gives 3 for d = 3.25, the result
        // is Samples[3] + 0.25 * (Samples[4] - Samples[3]).
        float frac = d - a;
        return (Samples[b] - Samples[a]) * frac + Samples[a];
    }

    /// <summary>Seconds-based lookup at 30 frames per second.</summary>
    public float EvalSecs(float secs) => Eval((int)(secs * 30));
}

/// <summary>
/// Vec4 timeline, sampled identically per lane on a float4 x 10 grid;
/// Eval(frame, out[4]) lerps like the scalar timeline, else copies DefVal.
/// </summary>
public sealed class XexVecTimeline
{
    public bool  Present;
    public List<XexVecKey> Keys = new();
    public float   InvStep10;
    public float   StartSecs = -1;
    public float[][] Samples = System.Array.Empty<float[]>(); // float4x10 when grid

    public uint MarkerVersion;
    public bool HadMarker;
    public bool HasSamples;
    public float[] DefVal = new float[4];

    /// <summary>
    /// Ten zeroed rows of four lanes. Each row is a separate array, so writing one row never
    /// changes another.
    /// </summary>
    internal static float[][] MakeSamples()
    {
        // float4x10 grid default fill.
        var s = new float[10][];
        for (int i = 0; i < 10; i++) s[i] = new float[4];
        return s;
    }

    /// <summary>
    /// o must hold at least four floats, and each sample row needs four lanes.
    /// </summary>
    public void Eval(int frame, float[] o)
    {
        if (!HasSamples)
        {
            // Copies the values, so later writes to o leave DefVal unchanged.
            for (int k = 0; k < 4; k++) o[k] = DefVal[k];
            return;
        }
        float d = (frame - StartSecs) * InvStep10;
        int a = XexConst.Fctiwz(d);
        a = System.Math.Max(a, 0);
        a = System.Math.Min(a, 9);
        int b = XexConst.Fctiwz(d) + 1;              // hi from the same Fctiwz result
        b = System.Math.Max(b, 0);
        b = System.Math.Min(b, 9);
        float f = d - a;
        for (int k = 0; k < 4; k++)
            o[k] = (Samples[b][k] - Samples[a][k]) * f + Samples[a][k];
    }
}
