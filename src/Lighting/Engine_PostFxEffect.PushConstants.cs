/*
 * Fills reusable push-constant byte buffers for compute passes. The method picks the buffer by
 * pass type: `_pushWide` for size-plus-vector or depth data, `_pushGauss` for blur data. Each call
 * overwrites that buffer and returns the same array, so a caller must use the bytes before the
 * next call to that method reuses them. Every block starts with the integer width and height.
 */
using System;
using Godot;

namespace Peldelix.Lighting;

public partial class Engine_PostFxEffect : CompositorEffect
{
	private byte[] PushSizeVector(Vector2I size, Vector2 v)
	{
		var push = _pushWide;
		BitConverter.TryWriteBytes(push.AsSpan(0), size.X); BitConverter.TryWriteBytes(push.AsSpan(4), size.Y);
		// Padding floats keep the payload aligned at its offset.
		BitConverter.TryWriteBytes(push.AsSpan(8), 0f); BitConverter.TryWriteBytes(push.AsSpan(12), 0f);
		BitConverter.TryWriteBytes(push.AsSpan(SmallPushBytes), v.X); BitConverter.TryWriteBytes(push.AsSpan(20), v.Y);
		BitConverter.TryWriteBytes(push.AsSpan(24), 0f); BitConverter.TryWriteBytes(push.AsSpan(28), 0f);
		return push;
	}
	private byte[] PushSizeDepth(Vector2I size, Projection inverse)
	{
		var push = _pushWide;
		BitConverter.TryWriteBytes(push.AsSpan(0), size.X); BitConverter.TryWriteBytes(push.AsSpan(4), size.Y);
		BitConverter.TryWriteBytes(push.AsSpan(8), 0f); BitConverter.TryWriteBytes(push.AsSpan(12), 0f);
		// Writes the Z and W components of the inverse projection's Z and W columns.
		BitConverter.TryWriteBytes(push.AsSpan(SmallPushBytes), inverse.Z.Z); BitConverter.TryWriteBytes(push.AsSpan(20), inverse.W.Z);
		BitConverter.TryWriteBytes(push.AsSpan(24), inverse.Z.W); BitConverter.TryWriteBytes(push.AsSpan(28), inverse.W.W);
		return push;
	}
	private byte[] PushGauss(Vector2I size, Vector2I direction, float[] weights)
	{
		var push = _pushGauss;
		BitConverter.TryWriteBytes(push.AsSpan(0), size.X); BitConverter.TryWriteBytes(push.AsSpan(4), size.Y);
		BitConverter.TryWriteBytes(push.AsSpan(8), direction.X); BitConverter.TryWriteBytes(push.AsSpan(12), direction.Y);
		// Writes exactly seven weights, so the array needs at least seven entries or indexing
		// throws.
		for (int i = 0; i < 7; i++) BitConverter.TryWriteBytes(push.AsSpan(SmallPushBytes + i * 4), weights[i]);
		// Zeroes the trailing float after the weights.
		BitConverter.TryWriteBytes(push.AsSpan(44), 0f);
		return push;
	}
}
