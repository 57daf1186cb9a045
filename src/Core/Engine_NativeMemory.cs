using System.Buffers;

namespace Peldelix.Core;

/// <summary>
/// A block of native memory handed over by the host, seen as <see cref="Memory{T}"/> so managed
/// readers can fill it in place. The block stays the host's: nothing is freed here, and it must
/// not be used after the call that lent it returns.
/// </summary>
public sealed unsafe class Engine_NativeMemory : MemoryManager<byte>
{
    private readonly IntPtr _pointer;
    private readonly int _length;

    public Engine_NativeMemory(IntPtr pointer, int length)
    {
        _pointer = pointer;
        _length = length;
    }

    public override Span<byte> GetSpan() => new((void*)_pointer, _length);

    /// <summary>Native memory never moves, so pinning only hands out its address.</summary>
    public override MemoryHandle Pin(int elementIndex = 0) => new((byte*)_pointer + elementIndex);

    public override void Unpin() { }

    protected override void Dispose(bool disposing) { }
}
