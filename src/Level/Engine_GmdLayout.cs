using System;
using System.Collections.Generic;
using System.Text;
using Godot;
using Peldelix.Core;

namespace Peldelix.Level;

// Layout children of a building model.
//
// A building model holds a block of layout entries. Each entry is a
// NUL-terminated string starting at "Prop.Layout.Instance.",
// "Light.Layout.Instance." or "Environment.Layout.Instance." that carries the
// game path (backslashes) of the child model to instance. The bytes after the
// terminator hold big-endian floats: a rotation quaternion followed by a
// translation.
public static class Engine_GmdLayout
{
    public const int PayloadWindow = 160;     // bytes probed after the string terminator
    public const float MaxTranslation = 512f; // building-local child positions, engine units

    static readonly string[] Markers =
    {
        "Prop.Layout.Instance.",
        "Light.Layout.Instance.",
        "Environment.Layout.Instance."
    };

    static readonly string[] EmitNeedles =
    {
        "door", "window", "win_", "_win", "sign", "lamp", "lantern", "candle", "light"
    };

    // ── shell vs layout-children ─────────────────────────────────────────
    // Exterior and interior building models are shell parents, as is any
    // model the active title game declares as a shell.
    public static bool IsShellParent(string modelPath)
    {
        string path = modelPath.Replace('\\', '/').ToLowerInvariant();
        return path.Contains("/exterior.mdl", StringComparison.Ordinal) ||
               path.Contains("/interior.mdl", StringComparison.Ordinal) ||
               Engine_TitleGame.Active.Props.IsShellParent(path);
    }

    // Emit allowlist: only entries whose key or resolved path contains one of
    // the facade words (doors, windows, signs, lights).
    public static bool ShouldEmit(string assetKey, string resolvedPath)
    {
        // The space keeps a needle from matching across the end of the key and the start of the
        // path.
        string haystack = (assetKey + " " + resolvedPath.Replace('\\', '/')).ToLowerInvariant();
        foreach (string needle in EmitNeedles)
            if (haystack.Contains(needle, StringComparison.Ordinal)) return true;
        return false;
    }

    public static List<GmdLayoutChild> Parse(byte[] bytes)
    {
        List<GmdLayoutChild> children = new();
        if (bytes == null || bytes.Length == 0) return children;

        int search = 0;
        while (search < bytes.Length)
        {
            int hit = -1;
            foreach (string marker in Markers)
            {
                int found = IndexOf(bytes, marker, search);
                // Takes the earliest hit across all markers, so entries come out in file order
                // whatever their kind.
                if (found >= 0 && (hit < 0 || found < hit)) hit = found;
            }
            if (hit < 0) break;

            int nul = hit;
            while (nul < bytes.Length && bytes[nul] != 0) nul++;
            // A string with no terminator before the end of the data ends parsing.
            if (nul >= bytes.Length) break;

            string rawPath = Encoding.ASCII.GetString(bytes, hit, nul - hit);

            int payloadStart = nul + 1;
            int payloadEnd = Math.Min(bytes.Length, payloadStart + PayloadWindow);
            // Cap at the 4 x FF terminator index.
            for (int run = payloadStart; run + 4 <= payloadEnd; run++)
                if (bytes[run] == 0xFF && bytes[run + 1] == 0xFF &&
                    bytes[run + 2] == 0xFF && bytes[run + 3] == 0xFF)
                { payloadEnd = run; break; }

            string assetKey = AssetKeyFromRawPath(rawPath);
            // Entries whose key compacts to nothing, or whose payload holds no plausible
            // transform, are skipped.
            if (assetKey.Length > 0 &&
                TryParseTransform(bytes, payloadStart, payloadEnd, out Transform3D local))
            {
                children.Add(new GmdLayoutChild { RawPath = rawPath, AssetKey = assetKey, Local = local });
            }

            // Resumes after the terminator, so the payload bytes are searched for the next marker
            // as well.
            search = nul + 1;
        }
        return children;
    }

    // Game path → file stem with the layout-instance prefix, folders and
    // model/asset suffixes stripped, then compacted.
    public static string AssetKeyFromRawPath(string rawPath)
    {
        string path = rawPath.Replace('\\', '/').ToLowerInvariant();
        int layoutInstance = path.IndexOf("layout.instance.", StringComparison.Ordinal);
        if (layoutInstance >= 0) path = path.Substring(layoutInstance + "layout.instance.".Length);
        int artRoot = path.IndexOf("art/", StringComparison.Ordinal);
        if (artRoot >= 0) path = path.Substring(artRoot);
        int lastSlash = path.LastIndexOf('/');
        string file = lastSlash < 0 ? path : path.Substring(lastSlash + 1);
        // Each suffix is stripped at most once and in this order. Example: "door_asset.mdl"
        // becomes "door_asset", then "door".
        foreach (string suffix in new[] { ".emdl", ".mdl", "_asset", "asset" })
            if (file.Length >= suffix.Length && file.EndsWith(suffix, StringComparison.Ordinal))
                file = file[..^suffix.Length];
        return CompactKey(file);
    }

    // Keeps only letters and digits, lower-cased, so differently spelled
    // names compare equal.
    public static string CompactKey(string value)
    {
        StringBuilder sb = new(value.Length);
        foreach (char c in value)
            if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
        return sb.ToString();
    }

    static bool TryParseTransform(byte[] bytes, int payloadStart, int payloadEnd, out Transform3D local)
    {
        local = Transform3D.Identity;
        float bestScore = float.PositiveInfinity;
        float bestQx = 0f, bestQy = 0f, bestQz = 0f, bestQw = 1f;
        float bestTx = 0f, bestTy = 0f, bestTz = 0f;
        for (int offset = 0; offset < 4; offset++)
        {
            // Try every byte alignment; the unit-norm + finite-translation
            // test picks the best candidate set.
            List<float> floats = new();
            // With offset 0..3, each of the four byte alignments is read as its own float stream.
            for (int at = payloadStart + offset; at + 4 <= payloadEnd; at += 4)
                floats.Add(ReadBeF32(bytes, at));
            // A candidate needs 7 floats (28 bytes): four for the quaternion, then three for the
            // translation.
            if (floats.Count < 7) continue;
            for (int i = 0; i + 7 <= floats.Count; i++)
            {
                float qx = floats[i], qy = floats[i + 1], qz = floats[i + 2], qw = floats[i + 3];
                float tx = floats[i + 4], ty = floats[i + 5], tz = floats[i + 6];
                if (!float.IsFinite(qx) || !float.IsFinite(qy) || !float.IsFinite(qz) ||
                    !float.IsFinite(qw) || !float.IsFinite(tx) || !float.IsFinite(ty) ||
                    !float.IsFinite(tz)) continue;
                if (Math.Abs(tx) > MaxTranslation || Math.Abs(ty) > MaxTranslation ||
                    Math.Abs(tz) > MaxTranslation) continue;
                float norm = MathF.Sqrt(qx * qx + qy * qy + qz * qz + qw * qw);
                // A norm outside 0.6..1.4 means these four floats are not a rotation at all, so
                // the window is rejected rather than scored.
                if (!float.IsFinite(norm) || norm < 0.6f || norm > 1.4f) continue;
                float translationLen = MathF.Sqrt(tx * tx + ty * ty + tz * tz);
                // Lower is better. Quaternion norm error dominates at 100 per unit, and a zero
                // translation costs 20. Index and alignment only break ties. Example: norm 1.02 at
                // i=3, offset 1 scores 2 + 0.03 + 0.001 = 2.031.
                float score = Math.Abs(norm - 1f) * 100f +
                              (translationLen < 0.0001f ? 20f : 0f) + i * 0.01f + offset * 0.001f;
                if (score < bestScore)
                {
                    bestScore = score;
                    bestQx = qx; bestQy = qy; bestQz = qz; bestQw = qw;
                    bestTx = tx; bestTy = ty; bestTz = tz;
                }
            }
        }
        // The score stays infinite only when no window at any alignment passed the filters. The
        // entry is then dropped and local stays identity.
        if (!float.IsFinite(bestScore)) return false;
        // Engine space is Y/Z swapped relative to Godot: conjugate the
        // rotation and swap the translation's Y and Z.
        local = new Transform3D(SwapAxes(FromQuaternion(bestQx, bestQy, bestQz, bestQw)),
                                new Vector3(bestTx, bestTz, bestTy));
        return true;
    }

    static float[] FromQuaternion(float qx, float qy, float qz, float qw)
    {
        float length = MathF.Sqrt(qx * qx + qy * qy + qz * qz + qw * qw);
        if (!float.IsFinite(length) || length < 1e-6f)
            return new float[9] { 1, 0, 0, 0, 1, 0, 0, 0, 1 };
        qx /= length; qy /= length; qz /= length; qw /= length;
        return new float[9]
        {
            1 - 2 * (qy * qy + qz * qz), 2 * (qx * qy - qw * qz), 2 * (qx * qz + qw * qy),
            2 * (qx * qy + qw * qz), 1 - 2 * (qx * qx + qz * qz), 2 * (qy * qz - qw * qx),
            2 * (qx * qz - qw * qy), 2 * (qy * qz + qw * qx), 1 - 2 * (qx * qx + qy * qy)
        };
    }

    // Godot basis from a game-space (Y/Z swapped) 3x3.
    static Basis SwapAxes(float[] game)
    {
        int[] swap = { 0, 2, 1 };
        float[] r = new float[9];
        for (int i = 0; i < 3; i++)
            for (int j = 0; j < 3; j++)
                r[i * 3 + j] = game[swap[i] * 3 + swap[j]];
        // Basis takes column vectors, so each Vector3 gathers one column of r.
        return new Basis(
            new Vector3(r[0], r[3], r[6]),
            new Vector3(r[1], r[4], r[7]),
            new Vector3(r[2], r[5], r[8]));
    }

    static float ReadBeF32(byte[] bytes, int at)
    {
        // Big-endian: the first byte is the most significant. The uint cast keeps the bit pattern
        // when the top byte is 0x80 or above.
        uint bits = (uint)((bytes[at] << 24) | (bytes[at + 1] << 16) | (bytes[at + 2] << 8) | bytes[at + 3]);
        return BitConverter.Int32BitsToSingle((int)bits);
    }

    static int IndexOf(byte[] haystack, string needle, int from)
    {
        // When the needle is longer than the haystack, limit is negative and nothing matches.
        int limit = haystack.Length - needle.Length;
        for (int at = Math.Max(from, 0); at <= limit; at++)
        {
            int i = 0;
            while (i < needle.Length && haystack[at + i] == (byte)needle[i]) i++;
            if (i == needle.Length) return at;
        }
        return -1;
    }
}
