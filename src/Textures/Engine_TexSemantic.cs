namespace Peldelix.Textures;

/// <summary>
/// The upscaling policy for one texture semantic: the filter class, the
/// edge limits and the factor.
/// </summary>
public sealed class TexPolicy
{
    public required TexFilterClass Filter { get; init; }

    /// <summary>
    /// Sources whose longer edge is at or above this are skipped, and the
    /// upscaled result never exceeds it.
    /// </summary>
    public required int MaxEdge { get; init; }

    /// <summary>Factor override; 0 means "pick from size" (4x up to 128,
    /// 2x above).</summary>
    public int Factor { get; init; }

    /// <summary>
    /// Sources whose longer edge is below this are skipped.
    /// </summary>
    public required int MinEdge { get; init; }
}

/// <summary>
/// Decides how an image is to be upscaled, and whether it is.
/// Decision-first: no image is read here.
/// </summary>
public static class Engine_TexSemantic
{
    public const int PolicyVersion = 3;

    /// <summary>
    /// The skip edge for the colour, normal and scalar classes.
    /// </summary>
    private const int EnhancedEdgeCap = 1024;

    /// <summary>
    /// The UI ceiling: 2048, raised to 4096 above 1440p.
    /// </summary>
    public static int UiMaxEdge { get; private set; } = 2048;

    /// <summary>
    /// Sets the UI ceiling for the resolution the game will render at:
    /// 4096 above 2560x1440, 2048 otherwise.
    /// </summary>
    public static void UpdateUiMaxEdgeForResolution(int width, int height)
    {
        // Strictly above: exactly 2560x1440 keeps the 2048 ceiling.
        UiMaxEdge = width > 2560 || height > 1440 ? 4096 : 2048;
    }

    private static readonly TexPolicy ColourPolicy = new()
    {
        Filter = TexFilterClass.Perceptual,
        MaxEdge = EnhancedEdgeCap,
        MinEdge = 128,
    };

    private static readonly TexPolicy UiPolicy2048 = new()
    {
        Filter = TexFilterClass.Perceptual,
        Factor = 4,
        MaxEdge = 2048,
        MinEdge = 16,
    };

    /// <summary>The 1440p/4K UI ceiling.</summary>
    private static readonly TexPolicy UiPolicy4096 = new()
    {
        Filter = TexFilterClass.Perceptual,
        Factor = 4,
        MaxEdge = 4096,
        MinEdge = 16,
    };

    private static readonly TexPolicy NormalPolicy = new()
    {
        Filter = TexFilterClass.NormalAware,
        MaxEdge = EnhancedEdgeCap,
        MinEdge = 128,
    };

    private static readonly TexPolicy ScalarPolicy = new()
    {
        Filter = TexFilterClass.Scalar,
        MaxEdge = EnhancedEdgeCap,
        MinEdge = 128,
    };

    /// <summary>Specular maps are resampled as scalars, with a lower ceiling.</summary>
    private static readonly TexPolicy SpecularPolicy = new()
    {
        Filter = TexFilterClass.Scalar,
        MaxEdge = 512,
        MinEdge = 128,
    };

    /// <summary>
    /// MinEdge int.MaxValue fails the edge test for every size, even without the Filter check.
    /// </summary>
    private static readonly TexPolicy NoPolicy = new()
    {
        Filter = TexFilterClass.None,
        MaxEdge = 0,
        MinEdge = int.MaxValue,
    };

    public static TexPolicy For(TexSemantic semantic)
    {
        // UiMaxEdge is read on every call, so a resolution update takes effect on the next lookup.
        return semantic switch
        {
            TexSemantic.Albedo => ColourPolicy,
            TexSemantic.SelfIllumination => ColourPolicy,
            TexSemantic.Ui => UiMaxEdge >= 4096 ? UiPolicy4096 : UiPolicy2048,
            TexSemantic.Normal => NormalPolicy,
            TexSemantic.Specular => SpecularPolicy,
            TexSemantic.Orm => ScalarPolicy,
            TexSemantic.EnvironmentMap => NoPolicy,
            _ => NoPolicy,
        };
    }

    /// <summary>
    /// The factor to use for a source of this size under this policy, or 1
    /// for "do not upscale". The factor is halved until the upscaled edge
    /// fits under the policy's ceiling.
    /// </summary>
    public static int TargetScale(int width, int height, TexPolicy policy)
    {
        if (policy.Filter == TexFilterClass.None)
        {
            return 1;
        }

        // Only the longer edge counts; a 64x512 source is judged as 512.
        var edge = Math.Max(width, height);
        // MaxEdge is exclusive here: a 1024 source under a 1024 cap is skipped.
        if (edge < policy.MinEdge || edge >= policy.MaxEdge)
        {
            return 1;
        }

        // Examples: 128 takes 4x to 512; 256 takes 2x to 512; 600 under the 1024 cap halves 2x to
        // 1, so no upscale. A UI 600 at 4x (2400) halves to 2x (1200).
        var factor = policy.Factor > 0 ? policy.Factor : edge <= 128 ? 4 : 2;
        while (factor > 1 && edge * factor > policy.MaxEdge)
        {
            factor /= 2;
        }

        return factor;
    }
}
