using System;
using Godot;
using Peldelix.Models;
using Peldelix.Textures;

namespace Peldelix.Level;

/// <summary>
/// The roofs around the camera, written to a global shader texture so the slab they roof can be
/// cut back and the interior below seen from above.
/// </summary>
public static class Engine_RoofCut
{
    private static readonly StringName RoofsName = "fable_roofs";
    private static readonly StringName CountName = "fable_roof_count";

    /// <summary>The cap on roofs taken from one reference.</summary>
    private const int Slots = 32;

    /// <summary>Both lists together.</summary>
    private const int MaxSlots = 64;

    /// <summary>Half the side of the box searched around a reference.</summary>
    private const float Reach = 60f;

    private static ImageTexture _texture;
    /// <summary>
    /// Twelve floats, three RGBA texels, per roof: C0 and C1 in the first texel, C2 and C3 in the
    /// second, the top in the third's red, the rest zero. 64 roofs make a 192 × 1 texture.
    /// </summary>
    private static readonly float[] _texels = new float[12 * MaxSlots];

    /// <summary>
    /// _held mirrors the last upload so the per-frame skip can compare floats.
    /// </summary>
    private static readonly float[] _held = new float[12 * MaxSlots];

    private static readonly byte[] _bytes = new byte[12 * MaxSlots * sizeof(float)];

    /// <summary>
    /// The roofs the first reference listed, so the second list does not repeat them.
    /// </summary>
    private static readonly System.Collections.Generic.List<Engine_ClassicRoofs.Roof> _first = new(Slots);
    private static Vector3 _lastSecondGodot = new(float.NaN, float.NaN, float.NaN);
    /// <summary>
    /// -1 makes the first upload always set the count.
    /// </summary>
    private static int _count = -1;
    private static Vector3 _lastEyeGodot = new(float.NaN, float.NaN, float.NaN);
    private static int _lastVersion = -1;

    /// <summary>
    /// The one reference.
    /// </summary>
    public static void Pump(Vector3 eyeGodot)
        => Pump(eyeGodot, default);

    /// <summary>
    /// Rebuilds the roof list around the eye, and around the second reference when there is one,
    /// skipping the work while neither has moved and the roofs have not changed.
    /// </summary>
    public static void Pump(Vector3 eyeGodot, System.Nullable<Vector3> secondGodot)
    {
        Vector3 second = secondGodot ?? new Vector3(float.NaN, float.NaN, float.NaN);
        // With no second reference the cache holds only if the last call had none either. NaN
        // distances compare false, so a NaN last position always rebuilds.
        bool sameSecond = secondGodot.HasValue
            ? second.DistanceSquaredTo(_lastSecondGodot) < 0.04f
            : float.IsNaN(_lastSecondGodot.X);

        // Moves under 0.2 units (0.04 squared) do not rebuild.
        if (_texture is not null && _lastVersion == Engine_ClassicRoofs.Version
            && eyeGodot.DistanceSquaredTo(_lastEyeGodot) < 0.04f && sameSecond)
        {
            return;
        }

        _lastEyeGodot = eyeGodot;
        _lastSecondGodot = second;

        // A stale row would keep a roof the frame no longer has.
        System.Array.Clear(_texels);

        int count = Around(eyeGodot, 0);

        // The second list skips the roofs the first already holds.
        if (secondGodot is { } toward)
        {
            // The first list is copied out of Roofs before the second Build runs.
            _first.Clear();

            for (int i = 0; i < count; i++)
            {
                _first.Add(Engine_ClassicRoofs.Roofs[i]);
            }

            count = Around(toward, count);
        }

        _lastVersion = Engine_ClassicRoofs.Version;

        // The upload is skipped when the rebuilt rows match the last upload exactly.
        if (_texture is not null && count == _count && _texels.AsSpan().SequenceEqual(_held))
        {
            return;
        }

        System.Array.Copy(_texels, _held, _texels.Length);
        System.Buffer.BlockCopy(_texels, 0, _bytes, 0, _bytes.Length);

        if (_texture is null)
        {
            _texture = Engine_TextureUpload.CreateTexture(Image.CreateFromData(3 * MaxSlots, 1, false, Image.Format.Rgbaf, _bytes), false);
            // The global is bound once; later uploads go through UpdateFromData on the same
            // texture.
            RenderingServer.GlobalShaderParameterSet(RoofsName, _texture);
        }
        else
        {
            Engine_TextureUpload.UpdateFromData(_texture, 3 * MaxSlots, 1, false, Image.Format.Rgbaf, _bytes);
        }

        if (count != _count)
        {
            _count = count;
            RenderingServer.GlobalShaderParameterSet(CountName, count);
        }
    }

    /// <summary>
    /// Walks the roofs around this eye, starting at <paramref name="from"/>, and returns the
    /// total slot count. Zero means nothing, and the shader's test stays out entirely.
    /// </summary>
    private static int Around(Vector3 eyeGodot, int from)
    {
        // Godot to classic axes: x negated, y and z swapped.
        Vector3 eye = new(-eyeGodot.X, eyeGodot.Z, eyeGodot.Y);
        // The search box is 120 units on a side, centred on the eye.
        Vector3 half = new(Reach, Reach, Reach);

        Engine_ClassicRoofs.Build(eye - half, eye + half, eye);

        int written = from;
        int added = 0;

        foreach (Engine_ClassicRoofs.Roof roof in Engine_ClassicRoofs.Roofs)
        {
            // Each reference adds at most 32 roofs; skipped repeats do not count against that.
            if (added >= Slots)
            {
                // The reference's own cap.
                break;
            }

            if (written >= MaxSlots)
            {
                break;
            }

            if (from > 0 && Listed(roof))
            {
                continue;
            }

            _texels[written * 12 + 0] = roof.C0.X;
            _texels[written * 12 + 1] = roof.C0.Y;
            _texels[written * 12 + 2] = roof.C1.X;
            _texels[written * 12 + 3] = roof.C1.Y;
            _texels[written * 12 + 4] = roof.C2.X;
            _texels[written * 12 + 5] = roof.C2.Y;
            _texels[written * 12 + 6] = roof.C3.X;
            _texels[written * 12 + 7] = roof.C3.Y;
            _texels[written * 12 + 8] = roof.Top;
            written++;
            added++;
        }

        return written;
    }

    private static bool Listed(in Engine_ClassicRoofs.Roof roof)
    {
        foreach (Engine_ClassicRoofs.Roof first in _first)
        {
            // Two opposite corners and the top identify a roof.
            if (first.C0 == roof.C0 && first.C2 == roof.C2 && first.Top == roof.Top)
            {
                return true;
            }
        }

        return false;
    }
}
