using System;
using Godot;
using Peldelix.Core;
using Peldelix.Textures;

namespace Peldelix.Models;

/// The per-vertex bake rows: one RGBA8 data texture that the meshes'
/// per-vertex colours are packed into, bound as a global shader parameter
/// and addressed through a per-mesh texel base.
public static class Engine_ClassicVertexBakes
{
	/// <summary>
	/// Each row holds 2048 texels. Rows grow in steps of 64 so the texture is rarely recreated.
	/// </summary>
	private const int Width = 2048;
	private const int RowStep = 64;
	public static readonly StringName BaseUniform = "xr_bake_base";
	public static readonly StringName SurfaceUniform = "xr_bake_surface";
	private static readonly StringName Global = "xr_vertex_bakes";
	private static byte[] _bytes = [];
	private static int _rows;
	private static int _used;
	private static bool _dirty;
	private static ImageTexture _texture;
	private static bool _registered;

	public static int Used => _used;

	/// Packs one mesh's per-surface, per-vertex colours (RGBA8) and returns
	/// the texel base of the first packed vertex.
	public static int Add(Color[][] surfaces)
	{
		int vertices = 0;
		foreach (var colors in surfaces)
			vertices += colors.Length;
		// A mesh's surfaces are packed back to back from this base, one texel per vertex.
		int texels = _used;
		Grow(texels + vertices);
		int write = texels * 4;
		foreach (var colors in surfaces)
			foreach (var color in colors)
			{
				_bytes[write] = (byte)Math.Clamp((int)MathF.Round(color.R * 255.0f), 0, 255);
				_bytes[write + 1] = (byte)Math.Clamp((int)MathF.Round(color.G * 255.0f), 0, 255);
				_bytes[write + 2] = (byte)Math.Clamp((int)MathF.Round(color.B * 255.0f), 0, 255);
				_bytes[write + 3] = (byte)Math.Clamp((int)MathF.Round(color.A * 255.0f), 0, 255);
				write += 4;
			}
		_used = texels + vertices;
		_dirty = true;
		return texels;
	}

	/// Uploads pending changes: updates the texture in place while its size
	/// holds, otherwise recreates it and rebinds the global parameter.
	public static void Flush()
	{
		// Nothing uploads before the first Add allocates rows.
		if (!_dirty || _rows == 0)
			return;
		_dirty = false;
		// Growth changes the height, which needs a new texture and a rebind of the global
		// parameter.
		if (_texture != null && _texture.GetHeight() == _rows)
			Engine_TextureUpload.UpdateFromData(_texture, Width, _rows, false, Image.Format.Rgba8, _bytes);
		else
		{
			_texture = Engine_TextureUpload.CreateTexture(
				Image.CreateFromData(Width, _rows, false, Image.Format.Rgba8, _bytes), false);
			if (!_registered)
			{
				_registered = true;
				bool present = false;
				// The global is added only when no parameter of that name is already declared.
				foreach (var name in Engine_ServerSyncs.GlobalParameters())
					present |= name == Global;
				if (!present)
					RenderingServer.GlobalShaderParameterAdd(Global, RenderingServer.GlobalShaderParameterType.Sampler2D, _texture);
			}
			RenderingServer.GlobalShaderParameterSet(Global, _texture);
		}
	}

	public static void Clear()
	{
		_used = 0;
		Array.Clear(_bytes);
		// Rows and buffer size are kept, so the texture updates in place.
		_dirty = _rows != 0;
	}

	private static void Grow(int texels)
	{
		// For example, 5000 texels need 3 rows, rounded up to 64, which is 524288 bytes.
		int rows = (texels + Width - 1) / Width;
		if (rows <= _rows)
			return;
		int wanted = (rows + RowStep - 1) / RowStep * RowStep;
		// Resize keeps existing bytes, so texel bases already handed out stay valid.
		Array.Resize(ref _bytes, Width * wanted * 4);
		_rows = wanted;
	}
}
