/*
 * Holds fixed 32-bit hash values used as field and type keys, two lookup tables over them, and a
 * 32-bit FNV-1 string hash. IsAppearanceLink accepts everything IsModelField accepts, plus the
 * appearance table.
 */
namespace Peldelix.Animations;

public static class Engine_AnimGdbHashes
{
    public const uint Animation = 0x8f32748d;
    public const uint AnimationList = 0x63565e85;
    public const uint Animations = 0xf96d7984;
    public const uint AnimationSet = 0xe227399f;
    public const uint AnimationManagerComponent = 0x7c63cddf;
    public const uint AnimationName = 0x78b1f79c;
    public const uint AnimName = 0x49bd6fc7;

    public const uint SkeletonFile = 0xc3d06e3a;
    public const uint RetargetSkeletonFile = 0x64234af2;

    public const uint GraphicAppearanceComponent = 0xa7b6ef56;
    public const uint GraphicAppearanceAnimatedMeshComponent = 0x21d312ca;
    public const uint GraphicAppearanceMorphComponent = 0x0d4ada1a;
    public const uint CompositeModelRecord = 0x7cff5ee2;

    public const uint Model = 0x90347e14;
    public const uint ModelFile = 0x0c17db4e;
    public const uint ModelFile1 = 0x578e3bfb;
    public const uint ModelFile2 = 0x578e3bf8;

    /// <summary>
    /// These are the 32-bit FNV offset basis and prime, used by Fnv1.
    /// </summary>
    public const uint FnvOffsetBasis = 0x811c9dc5;
    public const uint FnvPrime = 0x01000193;

    /// <summary>
    /// Linear scan over the 18 entries of ModelFields.
    /// </summary>
    public static bool IsModelField(uint hash)
    {
        foreach (uint field in ModelFields)
            if (field == hash)
                return true;
        return false;
    }

    public static bool IsAppearanceLink(uint hash)
    {
        if (IsModelField(hash))
            return true;
        foreach (uint field in AppearanceLinks)
            if (field == hash)
                return true;
        return false;
    }

    /// <summary>
    /// FNV-1 multiplies first and then XORs in each char. Each char is cast to byte, so only its
    /// low 8 bits count and chars that differ only above them hash alike. The empty string returns
    /// FnvOffsetBasis.
    /// </summary>
    public static uint Fnv1(string text)
    {
        uint h = FnvOffsetBasis;
        // unchecked lets the product wrap modulo 2^32 even when overflow checking is on.
        foreach (char c in text)
            h = unchecked(h * FnvPrime ^ (byte)c);
        return h;
    }

    private static readonly uint[] ModelFields =
    {
        Model, ModelFile, ModelFile1, ModelFile2,
        0x1372d766, 0x05294b89, 0x547dda3e, 0xd622e5ad,
        0x139adc04, 0x8d09f54f, 0x8d09f551, 0x8d09f56e,
        0xa0cfec37, 0x017cdc23, 0x017cdc24, 0x017cdc25,
        0x017cdc26, 0x017cdc27,
    };

    /// <summary>
    /// IsAppearanceLink checks this table only after ModelFields.
    /// </summary>
    private static readonly uint[] AppearanceLinks =
    {
        GraphicAppearanceComponent,
        GraphicAppearanceAnimatedMeshComponent,
        GraphicAppearanceMorphComponent,
        CompositeModelRecord,
        0x29cf50d1,
        0xce642a15,
        0x77679b84,
        0x3c06a4e4,
        0x31ff8fcf,
        0x515a75da,
    };
}
