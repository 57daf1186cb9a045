/*
 * Packs each PRT's constants into one shared float texture, one row of twelve RGBA float texels
 * per PRT, and publishes it as a global shader sampler. Callers lease rows with Acquire, fill them
 * with Write and return them with Release, which zeros them and keeps them for reuse. Changes only
 * mark the data dirty, and Flush does the upload. Clear bumps Generation, so releases of leases
 * made before it are ignored.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Godot;
using Peldelix.Core;
using Peldelix.Textures;
using Vector4 = Godot.Vector4;

namespace Peldelix.Models;

/// <summary>
/// One constant image for all PRTs, twelve registers a row, with leased rows.
/// </summary>
public static class Engine_ClassicPrtRows
{
    public const int Registers = 12;
    private const int RowStep = 256;
    public static readonly StringName RowUniform = "xr_prt_row";
    private static readonly StringName Global = "xr_prt_constants";

    private static int _rows;
    private static float[] _values = Array.Empty<float>();
    private static byte[] _bytes = Array.Empty<byte>();
    private static int _next = 1; // Row zero stays all-zero for legacy and missing PRTs.
    private static bool _dirty;
    private static ImageTexture _texture;
    private static bool _registered;
    private static readonly Dictionary<int, Stack<int>> _free = new();
    public static int Generation { get; private set; }

    public static int Acquire(int count = 1)
    {
        // Free stacks are keyed by exact range length, so a freed two-row range serves only
        // another two-row request; otherwise the range starts at the high-water mark _next.
        int row = _free.TryGetValue(count, out Stack<int> stack) && stack.Count > 0
            ? stack.Pop()
            : _next;
        if (row == _next)
        {
            _next += count;
        }

        // A reused row never grows the image; only a new row's shortfall can.
        Grow(row + count);
        return row;
    }

    public static void Release(int row, int count, int generation)
    {
        // A generation mismatch means Clear has run since this lease, so its rows may already be
        // leased again; row zero and ranges past _next were never handed out.
        if (generation != Generation || row <= 0 || row + count > _next)
        {
            return;
        }

        // Each row holds 48 floats, twelve registers of four components.
        Array.Clear(_values, row * Registers * 4, 48 * count);
        if (!_free.TryGetValue(count, out Stack<int> stack))
        {
            _free[count] = stack = new Stack<int>();
        }

        stack.Push(row);
        _dirty = true;
    }

    public static void Write(int row, IList<Vector4> constants)
    {
        if (row <= 0 || row >= _rows)
        {
            return;
        }

        int offset = row * Registers * 4;
        // With fewer than twelve constants, the rest of the row is zeroed; constants past twelve
        // are dropped.
        int count = Math.Min(constants.Count, Registers);
        for (int index = 0; index < Registers; index++)
        {
            Vector4 value = index < count ? constants[index] : Vector4.Zero;
            _values[offset++] = value.X;
            _values[offset++] = value.Y;
            _values[offset++] = value.Z;
            _values[offset++] = value.W;
        }

        _dirty = true;
    }

    public static void Flush()
    {
        if (!_dirty || _rows == 0)
        {
            return;
        }

        _dirty = false;
        // BlockCopy copies raw float bits, so the byte buffer is four times the float count,
        // matching the Rgbaf layout.
        if (_bytes.Length != _values.Length * 4)
        {
            _bytes = new byte[_values.Length * 4];
        }

        Buffer.BlockCopy(_values, 0, _bytes, 0, _bytes.Length);
        if (_texture != null && _texture.GetHeight() == _rows)
        {
            // Same size: replace the image data inside the live texture.
            Engine_TextureUpload.UpdateFromData(_texture, Registers, _rows, false, Image.Format.Rgbaf, _bytes);
            return;
        }

        // After growth the height differs, so a new texture is built and then rebound to the
        // global parameter below.
        _texture = Engine_TextureUpload.CreateTexture(
            Image.CreateFromData(Registers, _rows, false, Image.Format.Rgbaf, _bytes));
        if (!_registered)
        {
            _registered = true;
            bool global = false;
            foreach (StringName name in Engine_ServerSyncs.GlobalParameters())
            {
                global |= name == Global;
            }

            // Declare the parameter only if it is not declared already.
            if (!global)
            {
                RenderingServer.GlobalShaderParameterAdd(
                    Global, RenderingServer.GlobalShaderParameterType.Sampler2D, _texture);
            }
        }

        RenderingServer.GlobalShaderParameterSet(Global, _texture);
    }

    public static void Clear()
    {
        Generation++;
        Array.Clear(_values);
        _free.Clear();
        _next = 1;
        // The image keeps its height; only its contents are zeroed, and they upload at the next
        // Flush.
        _dirty = _rows != 0;
    }

    private static void Grow(int rows)
    {
        if (rows <= _rows)
        {
            return;
        }

        // Height rounds up to a multiple of RowStep, so 257 rows gives 512 and the texture is
        // rebuilt rarely.
        int height = (rows + RowStep - 1) / RowStep * RowStep;
        Array.Resize(ref _values, height * Registers * 4);
        _rows = height;
        _dirty = true;
    }
}
