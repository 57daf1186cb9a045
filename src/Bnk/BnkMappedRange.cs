using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using FileAccess = System.IO.FileAccess;

namespace Peldelix.Bnk;

/// <summary>
/// A read-only view of a byte range of a lazily loaded BNK. The mapping moves
/// page-cache backed reads from per-entry FileStream calls into cheap span copies.
/// </summary>
public sealed class BnkMappedRange : IDisposable
{
    /// <summary>
    /// Only a range made by TryMapFile owns the file and view. Slices leave these null, so
    /// disposing a slice releases nothing.
    /// </summary>
    private readonly MemoryMappedFile? _file;
    private readonly MemoryMappedViewAccessor? _view;
    private readonly SafeBuffer _buffer;

    private BnkMappedRange(
        MemoryMappedFile? file,
        MemoryMappedViewAccessor? view,
        SafeBuffer buffer,
        long offset,
        long length)
    {
        _file = file;
        _view = view;
        _buffer = buffer;
        Offset = offset;
        Length = length;
    }

    public long Offset { get; }
    public long Length { get; }

    /// <summary>Maps an entire file. Empty files cannot be mapped by Windows.</summary>
    public static bool TryMapFile(FileStream stream, out BnkMappedRange? range)
    {
        range = null;
        long length = stream.Length;
        if (length <= 0)
        {
            return false;
        }

        MemoryMappedFile? file = null;
        MemoryMappedViewAccessor? view = null;
        try
        {
            // leaveOpen keeps the caller's stream open. The caller still owns it, and disposing
            // this range does not close it.
            file = MemoryMappedFile.CreateFromFile(
                stream,
                mapName: null,
                capacity: length,
                access: MemoryMappedFileAccess.Read,
                HandleInheritability.None,
                leaveOpen: true);
            view = file.CreateViewAccessor(0, length, MemoryMappedFileAccess.Read);
            // The view starts at file offset 0, so Offset is a plain file position for this range
            // and every slice of it.
            range = new BnkMappedRange(file, view, view.SafeMemoryMappedViewHandle, 0, length);
            return true;
        }
        catch (Exception)
        {
            // If mapping fails partway, whatever was created is released and the stream is left
            // untouched.
            view?.Dispose();
            file?.Dispose();
            return false;
        }
    }

    /// <summary>A nested range sharing the owner's mapping; the owner outlives it.</summary>
    public BnkMappedRange Slice(long offset, long length)
    {
        Check(offset, length);
        // Offsets accumulate: a slice at 20 inside a slice at 100 reads from file position 120.
        return new BnkMappedRange(null, null, _buffer, Offset + offset, length);
    }

    /// <summary>
    /// A read-only stream over the mapped bytes; the range's owner must stay open
    /// while the stream is read.
    /// </summary>
    public UnmanagedMemoryStream OpenStream(long offset, long length)
    {
        Check(offset, length);
        return new UnmanagedMemoryStream(_buffer, Offset + offset, length, FileAccess.Read);
    }

    public UnmanagedMemoryStream OpenStream() => OpenStream(0, Length);

    public void CopyTo(long offset, Span<byte> destination)
    {
        Check(offset, destination.Length);
        _buffer.ReadSpan(checked((ulong)(Offset + offset)), destination);
    }

    private void Check(long offset, long length)
    {
        // Comparing against Length - length avoids the overflow of offset + length. With Length
        // 100, offset 90 and length 20, 90 > 80 and the call throws.
        if (offset < 0 || length < 0 || offset > Length - length)
        {
            throw new ArgumentOutOfRangeException(nameof(offset), $"range [{offset}, {offset + length}) exceeds the mapped {Length} bytes");
        }
    }

    public void Dispose()
    {
        // The view is released before the mapping it was created from.
        _view?.Dispose();
        _file?.Dispose();
    }
}
