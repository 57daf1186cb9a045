using System.Collections.Generic;
using Godot;

namespace Peldelix.Textures;

/// <summary>
/// Upload totals for one kind of upload from one source format to one prepared format. Bytes are
/// cumulative payload, replacements included.
/// </summary>
public sealed record TextureUploadTotals(
    TextureUploadKind Kind,
    Image.Format SourceFormat,
    Image.Format PreparedFormat,
    long Count,
    long SourceBytes,
    long PreparedBytes,
    int MaxWidth,
    int MaxHeight);

/// <summary>
/// Counts texture uploads by kind and by source and prepared format. Record may be called from
/// any thread.
/// </summary>
public sealed class Engine_TextureUploadCensus
{
    private readonly object _gate = new();
    private readonly Dictionary<(TextureUploadKind, Image.Format, Image.Format), TextureUploadTotals> _totals = new();

    public void Record(TextureUploadKind kind, Image.Format source, Image.Format prepared,
        long sourceBytes, long preparedBytes, int width, int height)
    {
        var key = (kind, source, prepared);
        lock (_gate)
        {
            _totals[key] = _totals.TryGetValue(key, out var known)
                ? known with
                {
                    Count = known.Count + 1,
                    SourceBytes = known.SourceBytes + sourceBytes,
                    PreparedBytes = known.PreparedBytes + preparedBytes,
                    MaxWidth = System.Math.Max(known.MaxWidth, width),
                    MaxHeight = System.Math.Max(known.MaxHeight, height),
                }
                : new TextureUploadTotals(kind, source, prepared, 1, sourceBytes, preparedBytes, width, height);
        }
    }

    public TextureUploadTotals[] Snapshot()
    {
        lock (_gate)
        {
            var copy = new TextureUploadTotals[_totals.Count];
            _totals.Values.CopyTo(copy, 0);
            return copy;
        }
    }
}
