// Engine_ImageBytes.cs
// Copies Godot Image pixel data into managed memory.

using System;
using System.Linq;
using Godot;
using Peldelix.Core;

namespace Peldelix.Textures;

/// Replaces Image.GetData: the bytes are read directly from the native packed
/// byte array instead of being marshalled into a managed array first.
public ref struct Engine_ImageBytes
{
	/// <summary>
	/// Native packed array owned by this struct and freed by Dispose.
	/// </summary>
	private Godot.NativeInterop.godot_packed_byte_array _array;

	public unsafe Engine_ImageBytes(Image image)
	{
		using Variant data = image.Call(Image.MethodName.GetData);
		// The copied variant is destroyed right after the array is taken from it. The array is
		// released separately in Dispose.
		Godot.NativeInterop.godot_variant value = data.CopyNativeVariant();
		_array = Godot.NativeInterop.NativeFuncs.godotsharp_variant_as_packed_byte_array(ref value);
		Godot.NativeInterop.NativeFuncs.godotsharp_variant_destroy(ref value);
	}

	/// <summary>
	/// Valid only until Dispose.
	/// </summary>
	public readonly unsafe ReadOnlySpan<byte> Span => new(_array.Buffer, _array.Size);

	public void Dispose() => _array.Dispose();
}
