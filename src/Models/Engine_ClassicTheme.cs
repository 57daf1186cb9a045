using System;
using Godot;
using Peldelix.Host;

namespace Peldelix.Models;

/// The theme the source streams: its parameter registers, the sun and the
/// moon, and each texture slot's entries
public static partial class Engine_ClassicTheme
{
    /// the parameter registers' count
    public const int Parameters = 194;

    /// the values the packet carries: the parameter registers, then the
    /// sun's colour at 776 and direction at 780, the moon's direction at
    /// 784 and its phase at 788
    private const int Floats = 789;

    /// <summary>
    /// 194 registers × 4 lanes = 776 floats, then the sun and moon up to 788: 789 floats in all.
    /// </summary>
    private static readonly float[] _values = new float[Floats];

    /// the texture slots, in the order the stream carries them
    public const int SlotToneMappingOverlay = 0;
    public const int SlotSkyOverlay = 1;
    public const int SlotSunBeams = 2;
    public const int SlotSunDisc = 3;
    public const int SlotStreaks = 4;
    public const int SlotSunGlare = 5;
    public const int SlotMoon = 6;
    public const int SlotMoonGlare = 7;
    public const int SlotCloudDensity0 = 8;
    public const int SlotWaterNormal = 12;
    public const int SlotWaterDetail = 13;
    public const int SlotWaterHeight = 14;
    private const int Slots = 15;

    /// <summary>
    /// 15 slots × 17 words = 255 words. Element reads entry i's weight at at + 1 + 2i and hash at
    /// at + 2 + 2i, so one word leads and eight pairs follow.
    /// </summary>
    private static readonly uint[] _words = new uint[Slots * SlotWords];
    private const int SlotWords = 17;

    /// whether the values hold what the source last sent
    public static bool Live { get; private set; }

    /// Pumps the latest packet, when one with the source's data has arrived
    public static void Pump()
    {
        // Values are live only when the returned count reaches all 789 floats. Textures are never
        // live without them.
        Live = HostBridge.GetClassicTheme(_values) >= (uint) Floats;
        TexturesLive = Live && HostBridge.GetClassicThemeTextures(_words) >= (uint) _words.Length;

        // A source without its theme transport still carried the captured
        // frame's constants and the sky's sun direction
        if (!Live && Engine_ClassicEditorFrame.HasTheme)
        {
            // The clear makes whatever the captured constants do not cover read zero, rather than
            // an older packet's values.
            Array.Clear(_values);
            Engine_ClassicEditorFrame.Theme.CopyTo(_values);
            ReadOnlySpan<float> overlay = Engine_ClassicEditorFrame.SkySun;
            // Only the sun's direction is overlaid. TexturesLive stays false, since it was decided
            // above.
            _values[780] = overlay[0];
            _values[781] = overlay[1];
            _values[782] = overlay[2];
            Live = true;
        }
    }

    /// whether the source streams its slots' textures
    public static bool TexturesLive { get; private set; }

    /// A slot's profile hash, or 0
    public static uint TopHash(int slot)
    {
        Span<(float Weight, uint Hash)> window = stackalloc (float, uint)[1];
        // Only the window's first element is read.
        Pick(slot, window);
        return window[0].Hash;
    }

    /// A slot's heaviest entries, heaviest first, as many as the window holds; the rest read
    /// (0, 0). Entries without a hash or a positive weight are skipped.
    public static void Pick(int slot, Span<(float Weight, uint Hash)> window)
    {
        window.Clear();
        if ((uint) slot >= Slots) return;
        int at = slot * SlotWords;
        for (int i = 0; i < (SlotWords - 1) / 2; i++)
        {
            var entry = Element(at, i);
            if (entry.Hash == 0 || !(entry.Weight > 0f)) continue;
            for (int k = 0; k < window.Length; k++)
            {
                if (entry.Weight <= window[k].Weight) continue;
                for (int m = window.Length - 1; m > k; m--) window[m] = window[m - 1];
                window[k] = entry;
                break;
            }
        }
    }

    /// one of a slot's entries: its weight and its hash
    private static (float Weight, uint Hash) Element(int at, int i) =>
            (BitConverter.UInt32BitsToSingle(_words[at + 1 + i * 2]),
             _words[at + 2 + i * 2]);

    /// one lane of a parameter register
    public static float Param(int index, int lane = 0) =>
            _values[index * 4 + lane];

    /// the sun's colour and direction
    public static Vector3 SunColour =>
            new(_values[776], _values[777], _values[778]);
    public static Vector3 SunDirection =>
            new(_values[780], _values[781], _values[782]);

    /// The moon: its direction and the phase the source sent
    public static Vector3 MoonDirection =>
            new(_values[784], _values[785], _values[786]);

    /// <summary>
    /// The cast truncates toward zero.
    /// </summary>
    public static int MoonPhase => (int) _values[788];
}
