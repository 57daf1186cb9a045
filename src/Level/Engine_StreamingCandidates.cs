using System;
using Godot;
using System.Collections.Generic;
using Peldelix.Gdb;

namespace Peldelix.Level;
/// <summary>One streaming model candidate: its hint path, the model path it resolves to
/// and the compact keys used for layout matching.</summary>
public sealed class StreamingModelCandidate
{
    /// <summary>Hint path with <c>.gmd</c> stripped, or an <c>.hkx</c> hint rewritten to <c>.mdl</c>.</summary>
    public string HintPath { get; set; } = string.Empty;
    /// <summary>Path resolved through <see cref="Engine_PropModelIndex"/>, or empty.</summary>
    public string ResolvedPath { get; set; } = string.Empty;
    /// <summary><see cref="Engine_GmdLayout.CompactKey"/> of the model's name.</summary>
    public string Key { get; set; } = string.Empty;
    /// <summary>CompactKey(HintPath + " " + ResolvedPath) — path-token matches.</summary>
    public string PathKey { get; set; } = string.Empty;
    /// <summary>True when a <c>.mdl.gmd</c> hint named this model.</summary>
    public bool FromGmd { get; set; } = false;
    /// <summary>True when the hint resolved to a known model path.</summary>
    public bool HasEntry => ResolvedPath.Length != 0;
}
/// <summary>Streaming-model candidate pool for layout assignment, built from the
/// registered hint source and cached until <see cref="Invalidate"/>.</summary>
public static class Engine_StreamingCandidates
{
    private static Func<IEnumerable<string>>? _hints;
    private static List<StreamingModelCandidate>? _candidates;

    /// <summary>Register the hint source and drop any memoised set.</summary>
    public static void SetHintSource(Func<IEnumerable<string>>? source)
    {
        _hints = source;
        _candidates = null;
    }

    public static void Invalidate() => _candidates = null;

    /// <summary>The streaming candidates from <c>.mdl.gmd</c> and <c>.hkx</c> hints,
    /// one per normalised path; the first hint for a path wins.</summary>
    public static IReadOnlyList<StreamingModelCandidate> Candidates
    {
        // Without a hint source, each access returns a fresh empty list and nothing is cached.
        get { Build(); return _candidates ?? new List<StreamingModelCandidate>(); }
    }

    private static void Build()
    {
        if (_candidates is not null || _hints is null) return;

        // Built once and cached until Invalidate.
        List<StreamingModelCandidate> candidates = new();
        Dictionary<string, StreamingModelCandidate> seen
            = new(StringComparer.OrdinalIgnoreCase);
        foreach (string hint in _hints())
        {
            // Lowered only for the suffix test. The path is sliced from the original hint and
            // keeps its casing.
            string raw = hint.Replace('\\', '/').ToLowerInvariant();
            string path;
            bool hintIsGmd;
            if (raw.EndsWith(".mdl.gmd", StringComparison.Ordinal))
            { path = hint[..^".gmd".Length]; hintIsGmd = true; }
            else if (raw.EndsWith(".hkx", StringComparison.Ordinal))
            { path = hint[..^4] + ".mdl"; hintIsGmd = false; }
            else continue;

            // One candidate per normalised path; the first row's hint is kept as-is and
            // a later .gmd row only marks it as named by a .gmd hint.
            string normalised = path.Replace('\\', '/').ToLowerInvariant();
            if (seen.TryGetValue(normalised, out var earlier))
            { if (hintIsGmd) earlier.FromGmd = true; continue; }

            string nameOf = NameOf(path);
            StreamingModelCandidate candidate = new()
            {
                HintPath = path,
                Key = Engine_GmdLayout.CompactKey(nameOf),
                FromGmd = hintIsGmd,
                ResolvedPath = Engine_PropModelIndex.ResolveByPath(path) ?? string.Empty,
            };
            // Both paths go into one key, separated by a space.
            candidate.PathKey = Engine_GmdLayout.CompactKey(candidate.HintPath + " " + candidate.ResolvedPath);
            seen[normalised] = candidate;
            candidates.Add(candidate);
        }
        _candidates = candidates;
        GD.Print($"[props] streaming candidates: {candidates.Count}");
    }

    private static string NameOf(string path)
    {
        string normalised = path.Replace('\\', '/');
        int sep = normalised.LastIndexOf('/');
        string name = sep < 0 ? normalised : normalised[(sep + 1)..];
        int dot = name.LastIndexOf('.');
        return dot > 0 ? name[..dot] : name;
    }
}
