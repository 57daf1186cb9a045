/*
 * Packs two light distances into one 32-bit word made of two IEEE half floats, and stores that
 * word in the fourth float of a four-float light entry. The switch is decided once per process and
 * cached by Chosen. It is on only on Android, only with lite shaders and no static shadows, and
 * only when the config key is not set to false.
 */
using System;
using System.Collections.Generic;
using Peldelix.Core;
using Peldelix.Models;

namespace Peldelix.AndroidRuntime;

public static class AndroidLightTablePacking
{
    public const string Key = "android_light_table_packed";

    public const string Define = "FABLE_LITE_ONE_ROW_LIGHT";

    public const int Row = 2;

    /// <summary>
    /// This is the largest finite half; clamping to it keeps large ranges from converting to
    /// infinity.
    /// </summary>
    private const float HalfMax = 65504.0f;

    /// <summary>
    /// This is the smallest positive normal half; used as the floor, it keeps a tiny positive
    /// distance from becoming zero or subnormal.
    /// </summary>
    private const float HalfMinNormal = 6.1035156e-05f;

    private static readonly Lazy<bool> Chosen = new(Choose, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

    public static bool On => Chosen.Value;

    public static bool Wanted(IReadOnlyDictionary<string, string>? values) =>
        Engine_PeldelixConfig.Bool(values, Key, true);

    public static bool Decide(bool liteShaders, bool noStaticShadow, bool wanted) =>
        liteShaders && noStaticShadow && wanted;

    private static bool Choose()
    {
        if (!Engine_Platform.IsAndroid) return false;
        // Any exception while reading shader variants or config leaves packing off instead of
        // failing the lazy initializer.
        try { return Decide(Engine_ShaderVariant.Lite, Engine_ShaderVariant.NoStaticShadowsOn, Wanted(Engine_PeldelixConfig.Read(out _))); }
        catch (Exception) { return false; }
    }

    private static ushort HalfBits(float value, float floor)
    {
        Half half = (Half)Math.Clamp(value, floor, HalfMax);
        return BitConverter.HalfToUInt16Bits(half);
    }

    public static uint Pack(float range, float stated)
    {
        // Zero, negative and NaN ranges all give word 0, because NaN > 0 is false.
        if (!(range > 0f)) return 0u;
        // Example: Pack(10, 0) stores 10 in both halves, because a non-positive stated value falls
        // back to range.
        float statedClamp = stated > 0f ? stated : range;
        return HalfBits(range, HalfMinNormal) | ((uint)HalfBits(statedClamp, HalfMinNormal) << 16);
    }

    public static (float Range, float Stated) Unpack(uint word) =>
        ((float)BitConverter.UInt16BitsToHalf((ushort)(word & 0xFFFFu)), (float)BitConverter.UInt16BitsToHalf((ushort)(word >> 16)));

    public static bool Write(float[] data, int index, float x, float y, float z, float range, float stated)
    {
        uint word = Pack(range, stated);
        // The packed word is compared by raw bits, so an unchanged entry returns false and nothing
        // is written.
        if (data[index] == x && data[index + 1] == y && data[index + 2] == z
            && BitConverter.SingleToUInt32Bits(data[index + 3]) == word) return false;
        data[index] = x; data[index + 1] = y; data[index + 2] = z;
        data[index + 3] = BitConverter.UInt32BitsToSingle(word);
        return true;
    }
}
